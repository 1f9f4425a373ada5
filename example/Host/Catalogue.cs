/*
 * Builds every item, chest, Forge value, dig profile, enemy and projectile the level uses, as
 * ScriptableObject instances held in the public fields. Add registers each item in Items, and
 * later steps find items again by id through Item. Ores, weapons and tomes must therefore be added
 * before the chest pools and dig profiles that name them. Models, chest bodies and the tome pickup
 * are GameObjects made under the prefabs transform passed to the constructor. After construction,
 * ReadTome applies a tome's stat modifier to a player and Sounds makes short audio clips for given
 * sound ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The level's data assets: items (ores of five rarities, weapons of seven families and
    /// rarities, a shield, potions, tomes, tools), item and tome chests, the Forge's values and
    /// levels, the dig profiles, the enemies and the projectiles.
    /// </summary>
    public sealed class Catalogue
    {
        /// <summary>
        /// The index in this array is the rarity. Ore r is added with (Rarity)r, Forge value 3^r,
        /// and it drops from CHEST_(r+1). OreNamesPt and OreNamesEn must stay in the same order.
        /// </summary>
        public static readonly string[] Ores = { "STONE", "IRON", "GOLD", "EMERALD", "DIAMOND" };
        private static readonly string[] OreNamesPt = { "Pedra", "Ferro", "Ouro", "Esmeralda", "Diamante" };
        private static readonly string[] OreNamesEn = { "Stone", "Iron", "Gold", "Emerald", "Diamond" };
        /// <summary>
        /// Only the first five families, SWORD to STAFF, are used in the chest pools. MACE and
        /// CROSSBOW get weapons but appear in no chest.
        /// </summary>
        private static readonly (string id, string pt, string en)[] Families =
        {
            ("SWORD", "Espada", "Sword"), ("AXE", "Machado", "Axe"), ("DAGGER", "Adaga", "Dagger"),
            ("BOW", "Arco", "Bow"), ("STAFF", "Cajado", "Staff"), ("MACE", "Maça", "Mace"), ("CROSSBOW", "Besta", "Crossbow"),
        };
        // Tome item → upgrade id (the source of its stat modifier), stat and modifier.
        private static readonly (string item, string source, Func<PlayerStats, CharacterStat> stat, float value, StatModType type)[] TomeTable =
        {
            ("TOME_ATTACK", "TEAM_ATTACK", s => s.AttackPower, 0.4f, StatModType.PercentAdd),
            ("TOME_HP", "TEAM_HP", s => s.MaxHealth, 40f, StatModType.Flat),
            ("TOME_REGEN", "PLAYER_REGEN_LIFE", s => s.HealthRegen, 0.02f, StatModType.Flat),
            ("TOME_PROJECTILE", "PROJECTILE_BONUS", s => s.ProjectileBonusChance, 0.5f, StatModType.Flat),
        };

        /// <summary>
        /// Items collects every item through Add and every chest through AddChest.
        /// </summary>
        public readonly ItemDataBaseSO Items = ScriptableObject.CreateInstance<ItemDataBaseSO>();
        public readonly RogueLikeDatabaseSO Forge = ScriptableObject.CreateInstance<RogueLikeDatabaseSO>();
        public readonly DiggingSettingsSO Digging = ScriptableObject.CreateInstance<DiggingSettingsSO>();
        public readonly List<EnemyDataSO> Enemies = new List<EnemyDataSO>();
        public readonly List<Projectile> Projectiles = new List<Projectile>();

        private readonly Transform _prefabs;

        public Catalogue(Transform prefabs)
        {
            _prefabs = prefabs;
            var forgeValues = new List<RogueLikeDatabaseSO.SResourcesValue>();
            // Forge values triple with each rarity: STONE 1, IRON 3, GOLD 9, EMERALD 27, DIAMOND
            // 81.
            for (int r = 0; r < Ores.Length; r++)
                forgeValues.Add(new RogueLikeDatabaseSO.SResourcesValue { item = Add<ItemDataSO>(Ores[r], OreNamesPt[r], (Rarity)r, OreNamesEn[r]), value = (int)Mathf.Pow(3f, r) });
            Forge.ResourcesValues = forgeValues.ToArray();
            // Sixty levels whose charge rises by 5 per level: index 0 needs 5, index 1 needs 10,
            // and index 59 needs 300.
            Forge.chargeNeededPerLevel = new int[60];
            for (int i = 0; i < 60; i++) Forge.chargeNeededPerLevel[i] = 5 + 5 * i;

            Add<ItemDataSO>("WOODENPLANK", "Tábua", Rarity.Common, "Plank");
            Add<ItemDataSO>("ARROW", "Flecha", Rarity.Common, "Arrow");
            // Potions stack to 10. The other stackable items keep the class's default stack size.
            Add<DrinkDataSO>("POTION", "Poção de vida", Rarity.Uncommon, "Health potion").maxStackSize = 10;
            Add<ParchmentDataSO>("FIREBALL_PARCHMENT", "Pergaminho de fogo", Rarity.Rare, "Fireball parchment");
            var pickaxe = Add<DiggingToolDataSO>("PickaxeTool", "Picareta", Rarity.Common, "Pickaxe");
            pickaxe.WType = WeaponDataSO.WeaponType.Pick;
            pickaxe.visualItemPrefabs.Add(Model("Pickaxe_Model", new Vector3(0.5f, 0.8f, 0.06f)));
            var horn = Add<ItemDataSO>("HORN", "Corneta", Rarity.Common, "Horn");
            // Add made the horn stackable because it is not a weapon, and this line turns that
            // off.
            horn.isStackable = false;
            horn.visualItemPrefabs.Add(Model("Horn_Model", new Vector3(0.12f, 0.4f, 0.12f)));
            // The shield is a WeaponDataSO, so Add leaves it unstackable. It gets no model.
            Add<WeaponDataSO>("SHIELD_1", "Escudo", Rarity.Rare, "Shield").WType = WeaponDataSO.WeaponType.Shield;

            // The projectile templates come first, because the bow and staff tools below refer to
            // them by these ids.
            Projectiles.Add(Template<Projectile>("ARROW_PROJECTILE", new Vector3(0.05f, 0.05f, 0.6f)));
            Projectiles.Add(Template<Projectile>("FIREBALL_PROJECTILE", new Vector3(0.3f, 0.3f, 0.3f)));
            foreach ((string family, string pt, string en) in Families)
            {
                // BOW and CROSSBOW share the ranged setup: a taller box model, a BowTool firing
                // ARROW_PROJECTILE, and the Ranged type and category.
                bool bow = family == "BOW" || family == "CROSSBOW";
                GameObject model = Model(family + "_Model", bow ? new Vector3(0.1f, 1.1f, 0.2f) : new Vector3(0.12f, 0.9f, 0.05f));
                if (bow) model.AddComponent<BowTool>().arrowID = "ARROW_PROJECTILE";
                if (family == "STAFF")
                    model.AddComponent<StaffTool>().projectileData.Add(new StaffTool.MagicProjectileData
                        { projectileID = "FIREBALL_PROJECTILE", playerClass = PlayerClass.Magic });
                // One model and one EquippedItem lookup serve all five tiers of a family, so
                // anything changed on the model shows on every tier.
                var equipped = model.GetComponent<EquippedItem>();
                for (int r = 0; r < 5; r++)
                {
                    // Tiers run from 1 to 5 with rarity r. SWORD_1 is rarity 0 with 10 damage, and
                    // SWORD_5 is rarity 4 with 50 damage.
                    var weapon = Add<WeaponDataSO>(family + "_" + (r + 1), pt + " " + (r + 1), (Rarity)r, en + " " + (r + 1));
                    weapon.BaseDamage = 10f * (r + 1);
                    // STAFF gets the Ranged type but the Magic category instead of the Ranged
                    // category.
                    weapon.WType = bow || family == "STAFF" ? WeaponDataSO.WeaponType.Ranged : WeaponDataSO.WeaponType.Melee;
                    if (bow) weapon.weaponCategories.Add(WeaponDataSO.WeaponCategory.Ranged);
                    if (family == "STAFF") weapon.weaponCategories.Add(WeaponDataSO.WeaponCategory.Magic);
                    weapon.visualItemPrefabs.Add(model);
                    weapon.equippedItemPrefab = equipped;
                }
            }

            // Tomes are picked up as upgrades; each one has its upgrade in the Forge's database.
            var tomePickup = Prefab("TomePickup");
            // One pickup GameObject and its PickableUpgrade are shared by every tome item.
            tomePickup.AddComponent<Mirror.NetworkIdentity>();
            tomePickup.AddComponent<SphereCollider>().isTrigger = true;
            var upgradePickup = tomePickup.AddComponent<PickableUpgrade>();
            var tomes = new List<RogueLikeUpgradeSO>();
            // Only the item and upgrade ids are used here. The stat and modifier are applied
            // later, by ReadTome.
            foreach ((string item, string source, _, _, _) in TomeTable)
            {
                // Display names carry the upgrade id, so TOME_HP is named "Tome TEAM_HP" in
                // English.
                Add<PickupUpgradeItemDataSO>(item, "Tomo " + source, Rarity.Rare, "Tome " + source).pickableItemPrefab = upgradePickup;
                // The upgrade and its effect both take the tome's source id, which is also the
                // source ReadTome puts on its modifier.
                var upgrade = ScriptableObject.CreateInstance<RogueLikeUpgradeSO>();
                upgrade.ID = source;
                upgrade.Effect = ScriptableObject.CreateInstance<RogueLikeEffect>();
                upgrade.Effect.ID = source;
                tomes.Add(upgrade);
            }
            Forge.PickupUpgrades = tomes.ToArray();

            for (int r = 0; r < 5; r++)
            {
                // Chest r+1 drops ore r, a potion and tier r+1 of two neighbouring families.
                // CHEST_1 gives STONE, POTION, SWORD_1 and AXE_1. CHEST_5 gives DIAMOND, POTION,
                // STAFF_5 and SWORD_5, because (4+1)%5 wraps to 0.
                var pool = Pool(Ores[r], "POTION", Families[r].id + "_" + (r + 1), Families[(r + 1) % 5].id + "_" + (r + 1));
                AddChest("CHEST_" + (r + 1), (Rarity)r, pool);
            }
            // TOME_PROJECTILE is in no chest pool.
            AddChest("CHEST_UPGRADE", Rarity.Rare, Pool("TOME_ATTACK", "TOME_HP", "TOME_REGEN"));

            var profiles = new List<DigMatterProfileSO>();
            for (int t = 1; t <= 5; t++)
            {
                // Textures 1-4 are ore veins; the last profile (0) is plain rock.
                var profile = ScriptableObject.CreateInstance<DigMatterProfileSO>();
                // t%5 gives ids 1 to 4 for IRON to DIAMOND and id 0 for STONE, so the array is
                // ordered 1, 2, 3, 4, 0.
                profile.ID = (t % 5).ToString();
                profile.terrainType = t < 5 ? ETerrainMaterialType.ORE : ETerrainMaterialType.ROCK;
                // Ore veins start at a 0.6 chance and yield up to 2 ores. Rock starts at 0.25 and
                // yields 1 stone. Both gain 0.2 per failed dig.
                profile.baseChance = t < 5 ? 0.6f : 0.25f;
                profile.increasePerFail = 0.2f;
                profile.resources.Add(new DigMatterProfileSO.DigResource { item = Item(Ores[t % 5]), maxAmount = t < 5 ? 2 : 1 });
                profiles.Add(profile);
            }
            Digging.digMatterProfiles = profiles.ToArray();

            AddEnemy("GOBLIN", EnemyDataSO.BehaviourKind.Melee, 50f, 10f, 1.8f);
            AddEnemy("ARCHER", EnemyDataSO.BehaviourKind.LineOfSight, 40f, 8f, 10f);
            AddEnemy("SHOOTER", EnemyDataSO.BehaviourKind.MovingShooter, 40f, 8f, 12f);
            AddEnemy("BOMBER", EnemyDataSO.BehaviourKind.Explode, 30f, 40f, 1.5f);
            AddEnemy("OGRE", EnemyDataSO.BehaviourKind.Melee, 250f, 25f, 2.2f);
        }

        /// <summary>
        /// Returns the first item with the id, or null when there is none. Pools and dig profiles
        /// resolve their items through this linear search.
        /// </summary>
        public ItemDataSO Item(string id) => Items.items.Find(i => i.itemID == id);

        /// <summary>Reading a tome: its modifier goes onto the player's stat under the upgrade's id. False for other items.</summary>
        public static bool ReadTome(PlayerStats stats, string itemId)
        {
            foreach ((string item, string source, Func<PlayerStats, CharacterStat> stat, float value, StatModType type) in TomeTable)
            {
                if (item != itemId) continue;
                // Each successful call adds a new modifier whose source is the upgrade id. For
                // example, TOME_ATTACK adds a 0.4 PercentAdd on AttackPower.
                stat(stats).AddModifier(new StatModifier(value, type, source));
                return true;
            }
            // Ids that are not tomes walk every row and return false.
            return false;
        }

        /// <summary>
        /// Makes one NetworkedAudioDataSo holding one SoundData per id, in the order given.
        /// Duplicate ids give duplicate entries.
        /// </summary>
        public NetworkedAudioDataSo Sounds(params string[] ids)
        {
            var data = ScriptableObject.CreateInstance<NetworkedAudioDataSo>();
            var sounds = new List<SoundData>();
            foreach (string id in ids)
                sounds.Add(new SoundData { soundID = id, clips = new[] { AudioClip.Create(id, 4410, 1, 44100, false) } });
            data.sounds = sounds.ToArray();
            return data;
        }

        /// <summary>
        /// Every item goes through here. Its Unity object name and itemID are the id, and the
        /// English name falls back to the Portuguese one. The item joins Items before it is
        /// returned to the caller for further setup.
        /// </summary>
        private T Add<T>(string id, string pt, Rarity rarity, string en = null) where T : ItemDataSO
        {
            var item = ScriptableObject.CreateInstance<T>();
            item.name = id;
            item.itemID = id;
            item.namePt = pt;
            item.nameEn = en ?? pt;
            item.Rarity = rarity;
            // Weapons never stack. Every other item starts stackable.
            item.isStackable = !(item is WeaponDataSO);
            // The icon's texture carries the id, so the screen record names what a tile shows.
            item.itemIcon = Sprite.Create(new Texture2D(8, 8) { name = "Item." + id }, new Rect(0f, 0f, 8f, 8f), new Vector2(4f, 4f));
            Items.items.Add(item);
            return item;
        }

        private ItemDropPoolSO Pool(params string[] ids)
        {
            var pool = ScriptableObject.CreateInstance<ItemDropPoolSO>();
            // An id that is not found gives an entry with a null Item, so a pool must be built
            // after its items are added.
            foreach (string id in ids) pool.DropEntries.Add(new ItemDropPoolSO.DropEntry { Item = Item(id) });
            return pool;
        }

        private void AddChest(string id, Rarity rarity, ItemDropPoolSO pool)
        {
            // A chest body (box collider and model) that ItemManager clones.
            GameObject body = Prefab(id + "_Prefab");
            // The body holds the network identity, the Level.Box collider and the model as a
            // child. The TreasureChest added to it becomes the chest's carriable prefab.
            body.AddComponent<Mirror.NetworkIdentity>();
            Level.Box(body, Vector3.up * 0.4f, new Vector3(1f, 0.8f, 0.7f), "Interactable");
            Model(id + "_Model", new Vector3(1f, 0.8f, 0.7f)).transform.SetParent(body.transform, false);
            var chest = ScriptableObject.CreateInstance<ChestDataSO>();
            chest.CarriableObjectPrefab = body.AddComponent<TreasureChest>();
            chest.name = id;
            chest.Id = id;
            chest.Rarity = rarity;
            // Both drop levels use the same pool.
            chest.level1DropPoolSO = chest.level2DropPoolSO = pool;
            Items.carriables.Add(chest);
        }

        private void AddEnemy(string id, EnemyDataSO.BehaviourKind behaviour, float health, float damage, float range)
        {
            // Enemies get only an id, a behaviour, health, damage and attack range. Every other
            // field is left unset here.
            var enemy = ScriptableObject.CreateInstance<EnemyDataSO>();
            enemy.name = id;
            enemy.ID = id;
            enemy.Behaviour = behaviour;
            enemy.MaxHealth = health;
            enemy.Damage = damage;
            enemy.AttackRange = range;
            Enemies.Add(enemy);
        }

        private T Template<T>(string id, Vector3 size) where T : Projectile
        {
            // The model also serves as the projectile's FX object, and the projectile id equals
            // the prefab's name.
            GameObject model = Model(id, size);
            T projectile = model.AddComponent<T>();
            projectile.projectileID = id;
            projectile.projectileFX = model;
            return projectile;
        }

        private GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, the new object keeps its local transform and so sits
            // at the parent's origin.
            go.transform.SetParent(_prefabs, false);
            return go;
        }

        /// <summary>A box model (mesh and renderer) of the given size, standing on its base.</summary>
        private GameObject Model(string name, Vector3 size)
        {
            GameObject go = Prefab(name);
            var mesh = new Mesh { name = name };
            var v = new Vector3[8];
            // Each vertex takes its corner from its index bits. Bit 0 picks -x/2 or +x/2, bit 1
            // picks height 0 or full height, and bit 2 picks -z/2 or +z/2. For example, vertex 6
            // (binary 110) is (-x/2, height, +z/2).
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3(((i & 1) - 0.5f) * size.x, ((i >> 1) & 1) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
            mesh.vertices = v;
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each model gets its own new material using the Standard shader.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }
    }
}
