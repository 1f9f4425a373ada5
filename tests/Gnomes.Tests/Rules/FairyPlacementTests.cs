/*
 * Tests FairyPlacement.Find, which returns a house position, a rotation and a source label, and
 * reports whether a spot was found. The constructor lays a nav mesh over the area and places the
 * King at (40,0,-15) and the wall at (50,0,0). Cave adds a cave generator, and without one no
 * corridor is searched. Find rounds the house's facing to whole axis steps, so the expected
 * directions compare exactly.
 */
using Gnomes.Server;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Rules
{
    /// <summary>Where the fairy's house goes (FairyPlacement): a map's fixed spot, the best free spot off the
    /// corridor between the cave and the wall, or beside the King.</summary>
    public class FairyPlacementTests : RulesTest
    {
        private readonly LevelManager _level;

        public FairyPlacementTests()
        {
            // The nav mesh covers x -20 to 80 and z -60 to 60 around y 0.
            NavMesh.AddNavMeshData(new NavMeshData(new Bounds(V(30f, 0f, 0f), V(100f, 1f, 120f))));
            _level = New<LevelManager>();
            _level.King = New<King>();
            _level.King.transform.position = V(40f, 0f, -15f);
            _level.Wall = New<Wall>();
            _level.Wall.transform.position = V(50f, 0f, 0f);
        }

        private static void Cave() => New<DiggingManager>().CaveLevelGenerator =
            New<CaveLevelGenerator>();

        private (Vector3 at, Vector3 front, bool found, string source) Find()
        {
            bool found = FairyPlacement.Find(_level, out Vector3 at, out Quaternion rot, out string source);
            // The rotated back vector is taken as the house's front. Rounding its x and z turns it
            // into an axis vector such as (0,0,1).
            Vector3 front = rot * Vector3.back;
            return (at, new Vector3(Mathf.Round(front.x), 0f, Mathf.Round(front.z)), found, source);
        }

        [Fact]
        public void TheHouseTakesTheClosestFreeSpotOffTheCorridorFacingIt()
        {
            Cave();
            var spot = Find();
            // With nothing in the way, the closest free spot is (5,0,-10), facing +z.
            Equal((V(5f, 0f, -10f), Vector3.forward, true, "automático"), spot);

            // Not within 7 m of the Forge, and not over anything solid.
            New<Forge>().transform.position = V(5f, 0f, -14f);
            // A Forge at (5,0,-14) is 4 m from that spot, inside 7 m, so the search moves on to
            // (5,0,11).
            Equal(V(5f, 0f, 11f), Find().at);
            var rock = New<BoxCollider>();
            rock.transform.position = V(5f, 1f, 11f);
            spot = Find();
            // A box collider at (5,1,11) covers that spot, so the house moves 3 m along x to
            // (8,0,11) and turns its front to -z.
            Equal((V(8f, 0f, 11f), Vector3.back), (spot.at, spot.front));
        }

        [Fact]
        public void AMapsFixedSpotWinsAndWithoutAnyFreeSpotTheHouseGoesBesideTheKing()
        {
            // No cave generator: no corridor to search.
            var spot = Find();
            False(spot.found);
            // The fallback is the King's position plus the plugin's home offsets on x and z.
            Equal(_level.King.transform.position + V(Plugin.HomeOffsetX, 0f, Plugin.HomeOffsetZ), spot.at);
            Equal("perto do Rei (nenhum lugar livre encontrado)", spot.source);

            // With the scene named MAP_001 and nav mesh added around (70,2,150), the map's fixed
            // spot (69.4,2,155.8) wins, facing 270 degrees to three decimals.
            SceneManager.ActiveName = "MAP_001";
            Cave();
            NavMesh.AddNavMeshData(new NavMeshData(new Bounds(V(70f, 2f, 150f), V(20f, 1f, 20f))));
            bool found = FairyPlacement.Find(_level, out Vector3 at, out Quaternion rot, out string source);
            True(found);
            Equal(V(69.4f, 2f, 155.8f), at);
            Equal(270f, rot.eulerAngles.y, 3);
            Equal("lugar fixo do MAP_001", source);
        }
    }
}
