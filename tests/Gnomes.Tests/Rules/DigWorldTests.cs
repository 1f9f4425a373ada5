/*
 * Tests DigWorld.CheckDigCell, which says whether a gnome may dig a cell and, if not, gives a
 * reason string. It also tests how DigWorld records who knows about air in the cave. BuildCave
 * wires up a DiggingManager, a DiggerSystem with one air pocket and two matter blobs, a flat
 * terrain, a King and an undiscovered room with its compass entry, then generates the cave level.
 * Check turns each answer into "ok", the reason, or the reason prefixed with "~" when the refusal
 * is temporary. Dig runs the server dig command with DigWorld.GnomeScope set, so the opened air is
 * tagged as a gnome's or a player's. The single test runs its checks in order, because each later
 * check needs the earlier refusals lifted.
 */
using Digger.Modules.Core.Sources;
using Gnomes.Server;
using Mirror;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Rules
{
    /// <summary>Where a gnome may dig (DigWorld.CheckDigCell) and what the players know of the cave's air.</summary>
    public class DigWorldTests : RulesTest
    {
        /// <summary>
        /// Set by BuildCave and used by Dig, so BuildCave must run before any Dig.
        /// </summary>
        private DiggingManager _dm;

        private static DigMatterProfileSO Profile(string id, ETerrainMaterialType type)
        {
            // Each profile pairs the id stored in the voxel data with a terrain type. BuildCave
            // fills with 0 (ROCK) and places blobs of 2 (ORE) and 3 (BEDROCK).
            var p = ScriptableObject.CreateInstance<DigMatterProfileSO>();
            p.ID = id;
            p.terrainType = type;
            return p;
        }

        /// <summary>A cave of rock (1 m cells, 0.5 m voxels) under flat ground at y 0, entered at the origin, with an
        /// air pocket at x -15, ore at x -25, bedrock at x -30, an undiscovered room at z -10 and the King at z 30.</summary>
        private void BuildCave()
        {
            var settings = ScriptableObject.CreateInstance<DiggingSettingsSO>();
            settings.digMatterProfiles = new[]
            {
                Profile("0", ETerrainMaterialType.ROCK), Profile("2", ETerrainMaterialType.ORE),
                Profile("3", ETerrainMaterialType.BEDROCK), Profile("15", ETerrainMaterialType.REGOLITH)
            };
            var gen = ScriptableObject.CreateInstance<CaveLevelGenerationSO>();
            // This generation box is the base for the "caixa da geração + 40 m" bound checked
            // later at x -100.
            gen.BoundsOffset = V(-20f, -10f, 0f);
            gen.BoundsSize = V(40f, 20f, 40f);
            var go = new GameObject("Digging");
            _dm = go.AddComponent<DiggingManager>();
            _dm.DiggingSettingsSO = settings;
            _dm.CaveLevelGenerator = go.AddComponent<CaveLevelGenerator>();
            _dm.CaveLevelGenerator.caveLevelGenerationSO = gen;
            _dm.diggerSystem = New<DiggerSystem>();
            // Builds voxels over the cave box at 0.5 m size, filled with profile 0. It adds one 1
            // m air bound at x -15, and 2 m blobs of profile 2 at x -25 and profile 3 at x -30.
            _dm.diggerSystem.Build(new Bounds(V(-20f, -10f, 0f), V(30f, 16f, 30f)), 0.5f, 0,
                new[] { new Bounds(V(-15f, -10f, 0f), Vector3.one) },
                new[] { (new Bounds(V(-25f, -10f, 0f), 2f * Vector3.one), 2), (new Bounds(V(-30f, -10f, 0f), 2f * Vector3.one), 3) });
            var ground = New<Terrain>();
            ground.transform.position = V(-500f, 0f, -500f);
            ground.terrainData = new TerrainData();
            var level = New<LevelManager>();
            level.DiggerSystem = _dm.diggerSystem;
            level.Terrain = ground;
            level.King = New<King>();
            level.King.transform.position = V(-20f, -10f, 30f);

            var room = New<DiggingPattern>();
            room.Id = "ROOM";
            room.transform.position = V(-20f, -10f, -10f);
            var point = New<DiggingPoint>();
            point.transform.position = room.transform.position;
            point.size = 2f * Vector3.one;
            room.DiggingPoints.Add(point);
            // The ROOM_0 compass entry keeps the room counted as undiscovered. Clearing the pool
            // later makes its space known air.
            New<CompassManager>().syncCompassEntriesPool["ROOM_0"] = room.transform.position;
            // Generation runs last, once the level, King, room and compass entry all exist.
            _dm.CaveLevelGenerator.Generate(_dm);
        }

        private static string Check(int x, int y, int z, bool trapped = false, bool escape = false)
        {
            bool ok = DigWorld.CheckDigCell(new Vector3Int(x, y, z), null, trapped, escape, out string why, out bool temporary);
            // Every answer must keep the contract: ok exactly when there is no reason, and the
            // temporary flag set only on a refusal.
            True(ok == (why == null) && (!temporary || !ok));
            return ok ? "ok" : (temporary ? "~" : "") + why;
        }

        private void Dig(Vector3 at, bool gnome)
        {
            // GnomeScope is on only for this one dig, so the hit OnHitAdded records is tagged as a
            // gnome's. It is turned off afterwards, so a dig with gnome false counts as the
            // player's.
            DigWorld.GnomeScope = gnome;
            _dm.UserCode_CmdDigGround__Vector3__BrushType__ActionType__Int32__Single__float3__Boolean__Boolean__Boolean__FirstPersonController(
                at, BrushType.Sphere, ActionType.Dig, 0, 1f, new float3(1f, 1f, 1f), false, false, true, null);
            DigWorld.OnHitAdded(_dm);
            DigWorld.GnomeScope = false;
        }

        [Fact]
        public void ACellIsRefusedUntilEveryCheckPasses()
        {
            // Before any host starts, every cell is refused with "sem partida".
            Equal("sem partida", Check(-20, -10, 0));
            StartHost();
            BuildCave();
            var chest = new GameObject("Chest");
            chest.AddComponent<NetworkIdentity>();
            chest.AddComponent<TreasureChest>();
            chest.transform.position = V(-20f, -10f, 5f);
            NetworkServer.Spawn(chest);

            // Until DigWorld.Tick has run, the cave's rooms count as unmapped and every cell is
            // refused.
            Equal("salas da caverna ainda não mapeadas", Check(-20, -10, 0));
            DigWorld.Tick();
            Equal("fora do lado da caverna", Check(-2, -10, 0));
            Equal("fora dos limites da caverna (caixa da geração + 40 m)", Check(-100, -10, 0));
            Equal("perto da entrada da caverna", Check(-4, -1, 0));
            Equal("perto de rei", Check(-20, -10, 20));
            Equal("perto da superfície", Check(-20, -1, 0));
            Equal("perto de sala não descoberta", Check(-20, -10, -7));
            // The unseen chest at z 5 is 5 m from this cell, inside the 6 m margin, so the cell is
            // refused.
            Equal("perto de baú que nenhum jogador viu (menos de 6 m)", Check(-20, -10, 0));
            // A trapped gnome only keeps 2 m from unseen chests.
            Equal("sem a picareta dos jogadores", Check(-20, -10, 0, trapped: true));
            // A trapped gnome clears the chest rule but needs the players' pickaxe in the
            // catalogue. Zeroing the pickaxe's ORE hits sets up the ORE refusal at x -25.
            var pickaxe = Item<DiggingToolDataSO>("PickaxeTool");
            pickaxe.hitsPerTerrain[ETerrainMaterialType.ORE] = 0f;
            Catalogue(pickaxe);
            Equal("ok", Check(-20, -10, 0, trapped: true));
            ChestScanner.MarkDiscovered(chest.GetComponent<TreasureChest>());
            // Marking the chest discovered lifts the 6 m rule for an untrapped gnome too.
            Equal("ok", Check(-20, -10, 0));
            Equal("a picareta dos jogadores não quebra ORE", Check(-25, -10, 0));
            Equal("rocha-mãe (BEDROCK)", Check(-30, -10, 0));

            // Found rooms are known air.
            CompassManager.Instance.syncCompassEntriesPool.Clear();
            // With the compass pool empty, the room at z -10 is found. Cell z -7 then passes, and
            // the room's air counts as the players' knowledge.
            Equal("ok", Check(-20, -10, -7));
            Equal(AirKnowledge.Player, DigWorld.Knowledge(V(-20f, -10f, -10f)));

            // Air nobody knows stops a dig unless escaping; air a gnome opened does not, but is no player's evidence.
            var pocket = V(-15f, -10f, 0f);
            Equal(AirKnowledge.Unknown, DigWorld.Knowledge(pocket));
            // Cell x -16 is 1 m from the pocket at x -15, whose air nobody knows yet.
            Equal("ar desconhecido perto (sala fechada, superfície ou outro buraco)", Check(-16, -10, 0));
            Equal("ok", Check(-16, -10, 0, escape: true));
            Dig(pocket, gnome: true);
            Equal(AirKnowledge.Gnome, DigWorld.Knowledge(pocket));
            // After a gnome has opened the pocket, it no longer blocks the neighbouring cell.
            Equal("ok", Check(-16, -10, 0));

            // A player's swing is known air, and gnomes keep off it for a moment.
            Engine.Step(1f);
            Dig(pocket, gnome: false);
            Equal(AirKnowledge.Player, DigWorld.Knowledge(pocket));
            False(DigWorld.IsEvidenceCell(DigWorld.CellOf(pocket)));
            // Right after the player's swing, the refusal carries the "~" temporary mark.
            Equal("~jogador cavou perto agora", Check(-16, -10, 0));
            // 2.5 s later the hold has lapsed and the same cell passes.
            Engine.Step(2.5f);
            Equal("ok", Check(-16, -10, 0));
            // A player standing half a metre from the cell brings back a temporary refusal.
            Player(V(-16f, -10.5f, 0.5f));
            Equal("~jogador perto do bloco", Check(-16, -10, 0));
        }
    }
}
