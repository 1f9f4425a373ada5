using System.Collections.Generic;
using Digger.Modules.Core.Sources;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UIElements;

namespace Host
{
    /// <summary>
    /// The plain level, built from the game's stand-in classes: flat ground from the cave mouth
    /// (x = -2) past the wall (x = 35) to x = 58, z from -25 to 25; the King, Forge, crafter,
    /// campfire, chest dwarf and player spawn between cave and wall; a block of diggable rock west
    /// of x = -2.5 with a tunnel (x = -1 to -12) into a room (x = -18 to -12), two closed air
    /// pockets and ore; the managers; one local player with a pickaxe. On the server its networked
    /// objects are spawned at once; a remote client builds the same level as its own scene.
    /// </summary>
    public sealed class Level
    {
        public static readonly Vector3 CaveStart = new Vector3(-4f, 0.25f, 0f);
        public static readonly Vector3 Spawn = new Vector3(6f, 0f, 0f);
        public const float WallX = 35f;

        public readonly Catalogue Catalogue;
        public readonly LevelManager Manager;
        public readonly EnemyManager Enemies;
        public readonly DiggingManager Digging;
        public FirstPersonController Player { get; private set; }
        public Camera Camera { get; private set; }

        private readonly GameObject _prefabs;
        private readonly List<GameObject> _networked = new List<GameObject>();

        public Level(string playerName = "Host")
        {
            // Templates live under an inactive root: they never run, clones of them do.
            _prefabs = new GameObject("Prefabs");
            _prefabs.SetActive(false);
            Catalogue = new Catalogue(_prefabs.transform);

            var ground = new GameObject("Ground");
            // 60 x 50 m: small enough that a gnome's cave search (24000 cells of 0.5 m) covers it.
            Box(ground, new Vector3(28f, -0.5f, 0f), new Vector3(60f, 1f, 50f), "Default");
            NavMesh.AddNavMeshData(new NavMeshData(new Bounds(new Vector3(28f, 0f, 0f), new Vector3(60f, 0f, 50f))));

            var managers = new GameObject("GameManagers");
            var game = managers.AddComponent<GameManager>();
            managers.AddComponent<InputManager>();
            managers.AddComponent<CrackOverlayManager>();
            managers.AddComponent<CompassManager>();
            managers.AddComponent<CameraManager>();
            var craftMenu = new GameObject("CraftMenu").AddComponent<BaseMenu>();
            craftMenu.toggleKey = KeyCode.C;
            craftMenu.InputState = InputManager.InputState.CursorMenu;
            managers.AddComponent<CraftManager>().craftMenu = craftMenu;
            managers.AddComponent<UpgradeManager>().Database = Catalogue.Forge;
            managers.AddComponent<ProjectileManager>().projectiles.AddRange(Catalogue.Projectiles);
            var audio = managers.AddComponent<AudioManager>();
            audio.uiAudioDataSo = Catalogue.Sounds("UI_BUTTON_SELECTION", "UPGRADE_UI_SHOW", "UPGRADE_UI_VALIDATION");
            var vfx = managers.AddComponent<VFXPoolManager>();
            foreach (string id in new[] { "MAGICAL_HEAL_FEEDBACK", "HEAL" })
                vfx.vfxPools[id] = new VFXPoolManager.VFXPool { prefab = Prefab(id).AddComponent<ParticleSystem>() };
            var hud = new GameObject("Hud").AddComponent<Hud>();
            hud.HudCompass.compassSO = ScriptableObject.CreateInstance<CompassSO>();
            // The HUD's layout (the game's UI asset): the currency row at the top right, icon then count.
            VisualElement root = hud.hudDocument.rootVisualElement;
            IStyle currencies = root.Q<VisualElement>("Currencies").style;
            currencies.right = 40f;
            currencies.top = 20f;
            currencies.width = 260f;
            foreach (string row in new[] { "Currencies", "MetaCurrency", "MetaCurrencyContainer", "Icon", "Count" })
                root.Q<VisualElement>(row).style.height = 60f;
            root.Q<VisualElement>("Icon").style.width = 60f;
            root.Q<VisualElement>("Count").style.left = 70f;

            var net = Networked("NetworkManagers", Vector3.zero);
            net.AddComponent<NetworkHelper>();
            net.AddComponent<DifficultyManager>();
            net.AddComponent<RogueLikeUpgradeManager>().rogueLikeDatabase = Catalogue.Forge;
            net.AddComponent<ItemManager>().itemDataBase = Catalogue.Items;
            Enemies = net.AddComponent<EnemyManager>();
            Enemies.enemies.AddRange(Catalogue.Enemies);

            Manager = new GameObject("LevelManager").AddComponent<LevelManager>();
            Manager.EnemyManager = Enemies;
            Manager.playerSpawn = new GameObject("PlayerSpawn").transform;
            Manager.playerSpawn.position = Spawn;
            BuildStructures();
            Digging = BuildCave(managers);

            // The dwarf stands in front of his table; chests are put down before him.
            var dwarf = Networked("ChestDwarf", new Vector3(10f, 0f, -12f));
            Box(dwarf, new Vector3(0f, 0.45f, -2f), new Vector3(2f, 0.9f, 1f), "Default");
            dwarf.AddComponent<TreasureChestNPC>();

            if (NetworkServer.active)
                foreach (GameObject go in _networked) NetworkServer.Spawn(go);
            Player = BuildPlayer("Player", playerName);
            Camera = Player.fpsCameraTarget.GetComponent<Camera>();
            Camera.tag = "MainCamera";
            CameraManager.Instance.MainCamera = Camera;
            if (NetworkServer.active) NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, Player.gameObject);
            game.SceneType = GameSceneType.LEVEL;
            game.IsInitialized = true;
            // Play starts in gameplay: the cursor hides.
            InputManager.Instance.SetState(InputManager.InputState.Gameplay, true);
        }

        private void BuildStructures()
        {
            var king = Networked("King", new Vector3(14f, 0f, -6f));
            var body = king.AddComponent<CapsuleCollider>();
            body.center = Vector3.up * 1.25f;
            body.height = 2.5f;
            body.radius = 0.6f;
            Manager.King = king.AddComponent<King>();

            var forge = Networked("Forge", new Vector3(8f, 0f, 9f));
            Box(forge, Vector3.up, new Vector3(2f, 2f, 2f), "Interactable");
            Manager.Forge = forge.AddComponent<Forge>();
            Manager.Forge.rogueLikeDatabase = Catalogue.Forge;
            Manager.Forge.Target = new GameObject("ForgeTarget").transform;
            Manager.Forge.Target.SetParent(forge.transform, false);
            Manager.Forge.Target.localPosition = Vector3.up * 1.5f;
            foreach (RogueLikeDatabaseSO.SResourcesValue ore in Catalogue.Forge.ResourcesValues)
            {
                var pool = new List<GameObject>();
                for (int i = 0; i < 16; i++)
                {
                    var visual = new GameObject(ore.item.itemID + "_Visual");
                    visual.transform.SetParent(forge.transform, false);
                    visual.SetActive(false);
                    pool.Add(visual);
                }
                Manager.Forge.itemPools[ore.item.itemID] = pool;
            }

            var crafter = new GameObject("Crafter");
            crafter.transform.position = new Vector3(14f, 0f, 10f);
            Box(crafter, Vector3.up * 0.5f, new Vector3(1.5f, 1f, 1f), "Default");
            Manager.Crafter = crafter.AddComponent<Crafter>();
            var fire = new GameObject("CampFire");
            fire.transform.position = new Vector3(18f, 0f, 3f);
            Manager.CampFire = fire.AddComponent<CampFire>();

            // The wall runs across the ground at x = 35 with a 6 m gate in the middle.
            Manager.Wall = new GameObject("Wall").AddComponent<Wall>();
            Manager.Wall.transform.position = new Vector3(WallX, 0f, 0f);
            foreach (float z in new[] { -14f, 14f })
                Box(Manager.Wall.gameObject, new Vector3(0f, 2.5f, z), new Vector3(1f, 5f, 22f), "Default");
            var gate = Networked("Gate", Manager.Wall.transform.position);
            gate.transform.SetParent(Manager.Wall.transform, true);
            var piece = new GameObject("GatePiece");
            piece.transform.SetParent(gate.transform, false);
            var door = Box(piece, new Vector3(0f, 2f, 0f), new Vector3(1f, 4f, 6f), "Default");
            var trigger = new GameObject("GateDoorTrigger");
            trigger.transform.SetParent(gate.transform, false);
            trigger.layer = LayerMask.NameToLayer("DoorTrigger");
            var doorTrigger = trigger.AddComponent<WallDoorTrigger>();
            doorTrigger.collider = Box(trigger, Vector3.up, new Vector3(4f, 2f, 6f), "DoorTrigger");
            doorTrigger.collider.isTrigger = true;
            doorTrigger.door = door;
            var stats = gate.AddComponent<WallStats>();
            stats.gatePieces = new[] { piece };
            stats.WallDoorTriggers = new[] { doorTrigger };
            Manager.Wall.Stats = stats;
        }

        /// <summary>
        /// Rock from x = -34 to -2.5, carved by the cave generator from two patterns. Voxels of 0.25 m
        /// under dig cells of 1 m: a broken cell is air 0.75 m round its centre, so neighbouring cells
        /// make a passage a gnome walks through.
        /// </summary>
        private DiggingManager BuildCave(GameObject managers)
        {
            var diggerGo = new GameObject("Digger");
            diggerGo.layer = LayerMask.NameToLayer("DiggableTerrain");
            var digger = diggerGo.AddComponent<DiggerSystem>();
            var rock = new Bounds();
            rock.SetMinMax(new Vector3(-34f, -6f, -20f), new Vector3(-2.5f, 10f, 20f));
            var pockets = new List<Bounds>
            {
                // Air voxels from y = 0 to 1.25 (floor as the tunnel's) and 2.5 m across, up to the faces
                // of whole dig cells: a broken cell beside one opens into it, and all of its air lies in
                // the cells (y 0 and 1) a player standing inside has seen.
                new Bounds(new Vector3(-22f, 0.6f, 7f), new Vector3(2.6f, 1.4f, 2.6f)),
                new Bounds(new Vector3(-26f, 0.6f, -7f), new Vector3(2.6f, 1.4f, 2.6f)),
            };
            var ores = new List<(Bounds box, int texture)>();
            for (int t = 1; t <= 4; t++)
                ores.Add((new Bounds(new Vector3(-6f - 3f * t, 1f, t % 2 == 0 ? 2f : -2f), new Vector3(1.5f, 2f, 1.5f)), t));
            digger.Build(rock, 0.25f, 0, pockets, ores);
            Manager.DiggerSystem = digger;

            // The ground's height for the digger: the rock's top over the cave, 0 elsewhere.
            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.transform.position = new Vector3(-40f, 0f, -60f);
            terrain.terrainData = new TerrainData { heightmapResolution = 141, size = new Vector3(140f, 20f, 120f) };
            var heights = new float[141, 141];
            for (int z = 0; z < 141; z++)
                for (int x = 0; x < 38; x++) heights[z, x] = 0.5f;
            terrain.terrainData.SetHeights(0, 0, heights);
            Manager.Terrain = terrain;

            // Floors at y = -0.125 (the top of the voxels at -0.25).
            Pattern("CAVE_ENTRANCE", (new Vector3(-3f, 1.15f, 0f), new Vector3(4f, 2.8f, 3f)),
                (new Vector3(-6f, 1.15f, 0f), new Vector3(3f, 2.8f, 3f)), (new Vector3(-8.5f, 1.15f, 0f), new Vector3(3f, 2.8f, 3f)),
                (new Vector3(-11f, 1.15f, 0f), new Vector3(3f, 2.8f, 3f)));
            Pattern("CAVE_ROOM", (new Vector3(-15f, 1.45f, 0f), new Vector3(6f, 3.4f, 6f)));

            var digging = managers.AddComponent<DiggingManager>();
            digging.diggerSystem = digger;
            digging.DiggingSettingsSO = Catalogue.Digging;
            digging.CaveLevelGenerator = managers.AddComponent<CaveLevelGenerator>();
            var generation = ScriptableObject.CreateInstance<CaveLevelGenerationSO>();
            generation.StartingCavePosition = CaveStart;
            generation.BoundsOffset = new Vector3(-14f, 2f, 0f);
            generation.BoundsSize = new Vector3(32f, 16f, 40f);
            digging.CaveLevelGenerator.caveLevelGenerationSO = generation;
            digging.CaveLevelGenerator.Generate(digging);
            // Each room sits on the compass until a player comes near it.
            for (int i = 0; i < digging.syncDiggingPatternIndex.Count; i++)
            {
                DiggingManager.DiggingPatternEntry room = digging.syncDiggingPatternIndex[i];
                CompassManager.Instance.syncCompassEntriesPool[room.id + "_" + i] = room.position;
            }
            return digging;
        }

        private static void Pattern(string id, params (Vector3 center, Vector3 size)[] points)
        {
            var pattern = new GameObject(id).AddComponent<DiggingPattern>();
            pattern.Id = id;
            pattern.transform.position = points[0].center;
            foreach ((Vector3 center, Vector3 size) in points)
            {
                var point = new GameObject("DiggingPoint").AddComponent<DiggingPoint>();
                point.transform.SetParent(pattern.transform, false);
                point.transform.position = center;
                point.size = size;
                pattern.DiggingPoints.Add(point);
            }
        }

        /// <summary>On the server: a remote client's player object, built as the local one.</summary>
        public void AddRemotePlayer(NetworkConnectionToClient conn)
        {
            string name = "Client " + conn.connectionId;
            NetworkServer.AddPlayerForConnection(conn, BuildPlayer(name, name).gameObject);
        }

        private FirstPersonController BuildPlayer(string objectName, string playerName)
        {
            var go = new GameObject(objectName);
            go.layer = LayerMask.NameToLayer("Player");
            go.transform.position = Spawn;
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterController>();
            body.center = Vector3.up * 0.9f;
            body.height = 1.8f;
            body.radius = 0.4f;
            Transform camera = new GameObject("Main Camera").AddComponent<Camera>().transform;
            camera.SetParent(go.transform, false);
            camera.localPosition = Vector3.up * 1.6f;

            var settings = ScriptableObject.CreateInstance<FPSSettingsSO>();
            settings.diggableLayerMask = LayerMask.GetMask("DiggableTerrain");
            settings.interactorLayerMask = Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Player", "PlayerHitbox");
            var player = go.AddComponent<FirstPersonController>();
            player.playerName = playerName;
            player.fpsCameraTarget = camera;
            player.FPSSettingsSO = settings;
            player.PlayerArchetypeSO = ScriptableObject.CreateInstance<PlayerArchetypeSO>();
            go.AddComponent<InventorySystem>();
            go.AddComponent<PlayerStats>();
            go.AddComponent<PlayerEquipment>().SpecialItemDataList.AddRange(new[] { Catalogue.Item("PickaxeTool"), Catalogue.Item("HORN") });
            go.AddComponent<PlayerFX>();
            go.AddComponent<FPSAudioPlayer>().networkedAudioDataSo = Catalogue.Sounds("PICKAXE_HIT_ORE", "PICKAXE_HIT_GEM",
                "SWORD_HIT", "SWORD_USE_01", "SWORD_USE_02", "SWORD_USE_03", "BOW_SHOOT", "BOW_LOADING", "HORN_USE", "PICKUP_ITEM", "DRINK");
            var interaction = go.AddComponent<PlayerInteraction>();
            interaction.raycastSource = camera;
            interaction.fpsSettingsSO = settings;
            return player;
        }

        /// <summary>Turns the player towards a point (yaw) and its camera onto it.</summary>
        public void Look(Vector3 point)
        {
            Vector3 flat = point - Player.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 1e-4f) Player.transform.rotation = Quaternion.LookRotation(flat);
            Vector3 aim = point - Camera.transform.position;
            if (aim.sqrMagnitude > 1e-4f) Camera.transform.rotation = Quaternion.LookRotation(aim);
        }

        private GameObject Networked(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<NetworkIdentity>();
            _networked.Add(go);
            return go;
        }

        private GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            return go;
        }

        internal static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, string layer)
        {
            go.layer = LayerMask.NameToLayer(layer);
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }
    }
}
