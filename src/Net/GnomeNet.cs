/*
 * Defines the mod's network layer on top of Mirror: a version handshake, hand-written binary
 * serializers for every message type, and handler registration on client and server.
 * RegisterSerializers installs Writer/Reader pairs whose field order must match exactly. Every
 * reader goes through SafeRead, so a message that fails to parse becomes a default struct, and
 * many client handlers drop it by testing NetId, Seq, Text or an array for zero or null. On the
 * server, a client's hello is checked against Protocol and its connection id is recorded in
 * ModdedConnections, which HasMod, SendToModded and Notify all consult. On the client, the host's
 * ack sets _serverAcked, and SendToServer and the message handlers stay silent until
 * ServerCompatible is true. The rest are name and idle-text helpers for the three gnome kinds.
 */
using System;
using System.Collections.Generic;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.Net
{
    /// <summary>
    /// Central de rede: versão/protocolo do handshake, serialização das mensagens,
    /// conexões com mod e registro dos handlers de cliente e servidor.
    /// </summary>
    internal static class GnomeNet
    {
        /// <summary>
        /// Wire-format number carried in the hello string and in the ack. HandleHello refuses a
        /// client whose parsed number differs, and HandleHelloAck ignores an ack with a different
        /// number, so both peers must run the same serializer layout.
        /// </summary>
        public const int Protocol = 28;
        /// <summary>
        /// Length of the fixed arrays GnomeStateMsg.TrackTierCaps and
        /// TeamStateMsg.SellTierForgeLevels on the wire. Writer and reader both loop exactly this
        /// many times, so changing it changes the byte layout.
        /// </summary>
        public const int SellTierCount = 5;
        /// <summary>
        /// Length of the fixed arrays WeaponCandies and MergeChances in TeamStateMsg. Writer and
        /// reader use it the same way SellTierCount is used.
        /// </summary>
        public const int RarityCount = 5;

        /// <summary>
        /// Spawn asset ids passed to NetworkClient.RegisterSpawnHandler. A spawn message with one
        /// of these ids is routed to the matching GnomeFactory call, so each value must be distinct
        /// and must match what the spawning side uses.
        /// </summary>
        public const uint GnomeAssetId = 0x474E4F01;
        public const uint StashAssetId = 0x474E4F02;
        public const uint SellerAssetId = 0x474E4F04;
        public const uint ChestRunnerAssetId = 0x474E4F05;
        public const uint FairyAssetId = 0x474E4F06;
        public const uint CollectorHatAssetId = 0x474E4F07;
        public const uint SellerHatAssetId = 0x474E4F08;
        public const uint ChestRunnerHatAssetId = 0x474E4F09;

        /// <summary>
        /// Kinds iterated in RegisterClientHandlers to register one gnome spawn handler and one hat
        /// spawn handler per kind.
        /// </summary>
        public static readonly GnomeKind[] AllKinds = { GnomeKind.Collector, GnomeKind.Seller, GnomeKind.ChestRunner };

        /// <summary>
        /// Server-side connection ids whose hello carried the matching protocol. Cleared on server
        /// registration and trimmed by PruneConnections.
        /// </summary>
        private static readonly HashSet<int> ModdedConnections = new HashSet<int>();
        /// <summary>
        /// Connection ids whose hello had another protocol. HashSet.Add returning false is what
        /// limits the mismatch warning to one per connection.
        /// </summary>
        private static readonly HashSet<int> IncompatibleConnections = new HashSet<int>();
        /// <summary>
        /// Cache of idle texts keyed by reason and arguments packed into one int. Cleared when the
        /// language version changes or the cache grows past 128 entries.
        /// </summary>
        private static readonly Dictionary<int, string> IdleTexts = new Dictionary<int, string>();
        /// <summary>
        /// Starts at -1 so the first IdleText call sees a mismatch, clears the cache and stores the
        /// current language version.
        /// </summary>
        private static int _idleTextsVersion = -1;
        /// <summary>
        /// Earliest unscaled time at which LogBadMessage may log again. Its initial 0 lets the
        /// first bad message through.
        /// </summary>
        private static float _nextBadMessageLog;
        /// <summary>
        /// Client-side flag set by a matching HelloAck and cleared by ResetClientHandshake and
        /// RegisterClientHandlers. It backs ServerCompatible.
        /// </summary>
        private static bool _serverAcked;

        /// <summary>
        /// Hello payload in the form "version|pN". For example, "0.7.0|p28" parses back to 28 with
        /// ParseProtocol and to "0.7.0" with VersionText.
        /// </summary>
        public static string HelloVersion => string.Format("{0}|p{1}", "0.7.0", Protocol);

        /// <summary>
        /// Tells the KingShieldMsg writer and reader whether two extra Vector3 fields follow. Both
        /// sides decide from the same event byte, so they stay in step.
        /// </summary>
        public static bool HasFairyPoints(KingShieldEvent ev)
        {
            return ev == KingShieldEvent.Heal || ev == KingShieldEvent.Restore;
        }

        /// <summary>
        /// Takes the digits after the last "|p". For "0.7.0|p28", idx is 5 and the substring "28"
        /// gives 28. Null, empty, a string without "|p", or non-numeric digits give 0, which never
        /// equals Protocol.
        /// </summary>
        public static int ParseProtocol(string version)
        {
            if (string.IsNullOrEmpty(version)) return 0;
            int idx = version.LastIndexOf("|p", StringComparison.Ordinal);
            if (idx < 0 || !int.TryParse(version.Substring(idx + 2), out int protocol)) return 0;
            return protocol;
        }

        /// <summary>
        /// Human-readable part before the first '|'. "0.7.0|p28" gives "0.7.0". A string without
        /// '|' is returned whole, and null or empty gives "?" for log and notice text.
        /// </summary>
        public static string VersionText(string version)
        {
            if (string.IsNullOrEmpty(version)) return "?";
            int idx = version.IndexOf('|');
            return idx < 0 ? version : version.Substring(0, idx);
        }

        /// <summary>
        /// Seller and ChestRunner have their own ids. Collector, and any other enum value, falls to
        /// GnomeAssetId.
        /// </summary>
        public static uint AssetIdFor(GnomeKind kind)
        {
            switch (kind)
            {
                case GnomeKind.Seller: return SellerAssetId;
                case GnomeKind.ChestRunner: return ChestRunnerAssetId;
                default: return GnomeAssetId;
            }
        }

        /// <summary>
        /// Same mapping as AssetIdFor, but for hats. The default branch covers Collector and any
        /// unknown value.
        /// </summary>
        public static uint HatAssetIdFor(GnomeKind kind)
        {
            switch (kind)
            {
                case GnomeKind.Seller: return SellerHatAssetId;
                case GnomeKind.ChestRunner: return ChestRunnerHatAssetId;
                default: return CollectorHatAssetId;
            }
        }

        /// <summary>
        /// One bit per kind in a byte mask. The kind value is clamped to 0..7 so the shift stays
        /// inside 8 bits: value 2 gives 1 &lt;&lt; 2 = 4, and value 9 clamps to 7 and gives 128.
        /// </summary>
        public static byte KindBit(GnomeKind kind)
        {
            return (byte)(1 << Mathf.Clamp((int)kind, 0, 7));
        }

        /// <summary>
        /// Client-side events, raised from the handlers in RegisterClientHandlers only after the
        /// ServerCompatible check and the per-message sentinel checks pass.
        /// </summary>
        public static event Action<GnomeStateMsg> OnGnomeState;
        public static event Action<TeamStateMsg> OnTeamState;
        public static event Action<StashContentsMsg> OnStashContents;
        public static event Action<GnomeNoticeMsg> OnNotice;
        public static event Action<GnomeHealMsg> OnGnomeHeal;
        public static event Action<GnomeAttackMsg> OnGnomeAttack;
        public static event Action<GnomeAttackResultMsg> OnGnomeAttackResult;
        public static event Action<GnomeFilterStateMsg> OnFilterState;
        public static event Action<GnomeThrowPotionMsg> OnGnomeThrowPotion;
        public static event Action<GnomeDigMsg> OnGnomeDig;
        public static event Action<GnomeSummonMsg> OnGnomeSummon;
        public static event Action<WeaponShopMsg> OnWeaponShop;
        public static event Action<GnomeBackpackMsg> OnGnomeBackpack;
        public static event Action<GnomeHornMsg> OnGnomeHorn;
        public static event Action<KingShieldMsg> OnKingShield;
        /// <summary>
        /// Server-side events that receive the sending connection along with the message, raised
        /// from the handlers in RegisterServerHandlers.
        /// </summary>
        public static event Action<NetworkConnectionToClient, StashRequestMsg> OnStashRequest;
        public static event Action<NetworkConnectionToClient, GnomeFilterMsg> OnFilter;
        public static event Action<NetworkConnectionToClient> OnModdedClientJoined;
        public static event Action<NetworkConnectionToClient, StashTakeMsg> OnStashTake;
        public static event Action<NetworkConnectionToClient, StashManageMsg> OnStashManage;
        public static event Action<NetworkConnectionToClient, ShopActionMsg> OnShopAction;
        public static event Action<NetworkConnectionToClient, ReviveGnomeMsg> OnRevive;
        public static event Action<NetworkConnectionToClient, GnomeHatPickupMsg> OnHatPickup;

        // Mensagem de outra versão do mod (formato diferente) não derruba o handler.
        private static T SafeRead<T>(NetworkReader r, Func<NetworkReader, T> read) where T : struct
        {
            // Any exception from the read delegate is caught, logged through the throttle, and
            // turned into default(T). That struct has zero numbers and null strings and arrays,
            // and the handlers test those values to discard it.
            try
            {
                return read(r);
            }
            catch (Exception e)
            {
                LogBadMessage(typeof(T).Name, e);
                // The zeroed struct still reaches the registered handler, so the sentinel checks
                // in RegisterClientHandlers and RegisterServerHandlers are what keep it from the
                // events.
                return default;
            }
        }

        // Loga no máximo 1 vez a cada 10 s.
        private static void LogBadMessage(string type, Exception ex)
        {
            // Uses unscaled time so pausing or time scaling doesn't affect the throttle. A failure
            // at t=5 s logs and sets the next allowed time to 15; failures at t=8 and 12 are
            // silent, and one at t=16 logs again.
            if (Time.unscaledTime < _nextBadMessageLog) return;
            _nextBadMessageLog = Time.unscaledTime + 10f;
            Plugin.Log.LogWarning("Gnomes: mensagem " + type + " com formato diferente (outra versão do mod?), ignorada: " + ex.GetType().Name);
        }

        /// <summary>
        /// Installs the delegates that Mirror's Writer&lt;T&gt;.write and Reader&lt;T&gt;.read hold
        /// for each message type. This must run before any of these messages is sent or received.
        /// Each reader consumes the fields in exactly the order its writer emits them, so a field
        /// added to one side must be added at the same position on the other.
        /// </summary>
        public static void RegisterSerializers()
        {
            // Full gnome snapshot. Enums travel as a single byte, so their values must fit in
            // 0..255.
            Writer<GnomeStateMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteByte((byte)m.Kind);
                w.WriteVector3(m.Position);
                w.WriteFloat(m.Yaw);
                w.WriteByte((byte)m.State);
                // Level and XP use Mirror's variable-length ints, so small values take fewer bytes
                // than WriteInt's fixed four. Costs further down use WriteInt, and the reader
                // matches each choice one for one.
                w.WriteVarInt(m.Level);
                w.WriteVarInt(m.Xp);
                w.WriteVarInt(m.XpNext);
                w.WriteBool(m.Unlocked);
                w.WriteVarInt(m.Carried);
                w.WriteVarInt(m.CarrySlots);
                w.WriteString(m.CarriedItemId);
                w.WriteByte(m.TeleportCount);
                w.WriteBool(m.Hopping);
                w.WriteBool(m.Depositing);
                w.WriteByte((byte)m.WantedReason);
                w.WriteByte(m.WantedArg);
                w.WriteByte(m.WantedArg2);
                w.WriteString(m.WantedItemId);
                w.WriteFloat(m.Hp);
                w.WriteFloat(m.MaxHp);
                w.WriteBool(m.Angry);
                w.WriteString(m.WeaponItemId);
                w.WriteFloat(m.ReviveProgress);
                w.WriteByte(m.SpeedLevel);
                w.WriteByte(m.StackLevel);
                w.WriteByte(m.SlotLevel);
                w.WriteInt(m.NextSpeedCost);
                w.WriteInt(m.NextStackCost);
                w.WriteInt(m.NextSlotCost);
                w.WriteFloat(m.SpeedMultiplier);
                w.WriteFloat(m.NextSpeedMultiplier);
                w.WriteVarInt(m.StackPercent);
                w.WriteVarInt(m.NextStackPercent);
                w.WriteByte(m.ExtraSlots);
                w.WriteByte(m.NextExtraSlots);
                w.WriteByte(m.ActionProgress);
                w.WriteFloat(m.ActionSeconds);
                w.WriteByte(m.CarriedPotions);
                w.WriteByte(m.ChestCapacityLevel);
                w.WriteInt(m.NextChestCapacityCost);
                w.WriteByte(m.ChestCapacity);
                w.WriteByte(m.NextChestCapacity);
                w.WriteByte(m.ReviveTargetKind);
                w.WriteByte(m.SellSpeedLevel);
                w.WriteInt(m.NextSellSpeedCost);
                w.WriteFloat(m.SellSpeedMultiplier);
                w.WriteFloat(m.NextSellSpeedMultiplier);
                w.WriteByte(m.UnlockedTracks);
                w.WriteBool(m.Maxed);
                w.WriteBool(m.SellPlatinum);
                w.WriteFloat(m.Dps);
                w.WriteByte(m.RarityTier);
                // Always exactly SellTierCount bytes. A null or short TrackTierCaps is padded with
                // 0, so the reader can read a fixed count without a length prefix.
                for (int i = 0; i < SellTierCount; i++)
                    w.WriteByte(m.TrackTierCaps != null && i < m.TrackTierCaps.Length ? m.TrackTierCaps[i] : (byte)0);
                w.WriteVarInt(m.StackBonusPercent);
                w.WriteVarInt(m.NextStackBonusPercent);
                w.WriteByte(m.ForgeMultLevel);
                w.WriteInt(m.NextForgeMultCost);
                w.WriteFloat(m.ForgeMultiplier);
                w.WriteFloat(m.NextForgeMultiplier);
                w.WriteByte(m.ForgeMultTierCap);
                w.WriteByte(m.DoubleLevel);
                w.WriteInt(m.NextDoubleCost);
                w.WriteFloat(m.DoubleChance);
                w.WriteFloat(m.NextDoubleChance);
                w.WriteByte(m.DoubleTierCap);
            };
            // Mirrors the writer field by field. A missing byte or a type mismatch throws inside
            // the lambda and SafeRead returns a default message with NetId 0, which the client
            // handler drops.
            Reader<GnomeStateMsg>.read = r => SafeRead(r, x =>
            {
                var m = new GnomeStateMsg
                {
                    NetId = x.ReadUInt(),
                    Kind = (GnomeKind)x.ReadByte(),
                    Position = x.ReadVector3(),
                    Yaw = x.ReadFloat(),
                    State = (GnomeState)x.ReadByte(),
                    Level = x.ReadVarInt(),
                    Xp = x.ReadVarInt(),
                    XpNext = x.ReadVarInt(),
                    Unlocked = x.ReadBool(),
                    Carried = x.ReadVarInt(),
                    CarrySlots = x.ReadVarInt(),
                    CarriedItemId = x.ReadString(),
                    TeleportCount = x.ReadByte(),
                    Hopping = x.ReadBool(),
                    Depositing = x.ReadBool(),
                    WantedReason = (IdleReason)x.ReadByte(),
                    WantedArg = x.ReadByte(),
                    WantedArg2 = x.ReadByte(),
                    WantedItemId = x.ReadString(),
                    Hp = x.ReadFloat(),
                    MaxHp = x.ReadFloat(),
                    Angry = x.ReadBool(),
                    WeaponItemId = x.ReadString(),
                    ReviveProgress = x.ReadFloat(),
                    SpeedLevel = x.ReadByte(),
                    StackLevel = x.ReadByte(),
                    SlotLevel = x.ReadByte(),
                    NextSpeedCost = x.ReadInt(),
                    NextStackCost = x.ReadInt(),
                    NextSlotCost = x.ReadInt(),
                    SpeedMultiplier = x.ReadFloat(),
                    NextSpeedMultiplier = x.ReadFloat(),
                    StackPercent = x.ReadVarInt(),
                    NextStackPercent = x.ReadVarInt(),
                    ExtraSlots = x.ReadByte(),
                    NextExtraSlots = x.ReadByte(),
                    ActionProgress = x.ReadByte(),
                    ActionSeconds = x.ReadFloat(),
                    CarriedPotions = x.ReadByte(),
                    ChestCapacityLevel = x.ReadByte(),
                    NextChestCapacityCost = x.ReadInt(),
                    ChestCapacity = x.ReadByte(),
                    NextChestCapacity = x.ReadByte(),
                    ReviveTargetKind = x.ReadByte(),
                    SellSpeedLevel = x.ReadByte(),
                    NextSellSpeedCost = x.ReadInt(),
                    SellSpeedMultiplier = x.ReadFloat(),
                    NextSellSpeedMultiplier = x.ReadFloat(),
                    UnlockedTracks = x.ReadByte(),
                    Maxed = x.ReadBool(),
                    SellPlatinum = x.ReadBool(),
                    Dps = x.ReadFloat(),
                    RarityTier = x.ReadByte(),
                };
                // The reader always allocates a full SellTierCount array, so after a successful
                // read TrackTierCaps is never null or short.
                m.TrackTierCaps = new byte[SellTierCount];
                for (int i = 0; i < SellTierCount; i++)
                    m.TrackTierCaps[i] = x.ReadByte();
                // Fields written after the tier array must also be read after it, which is why
                // they are assigned here and not in the object initializer above.
                m.StackBonusPercent = x.ReadVarInt();
                m.NextStackBonusPercent = x.ReadVarInt();
                m.ForgeMultLevel = x.ReadByte();
                m.NextForgeMultCost = x.ReadInt();
                m.ForgeMultiplier = x.ReadFloat();
                m.NextForgeMultiplier = x.ReadFloat();
                m.ForgeMultTierCap = x.ReadByte();
                m.DoubleLevel = x.ReadByte();
                m.NextDoubleCost = x.ReadInt();
                m.DoubleChance = x.ReadFloat();
                m.NextDoubleChance = x.ReadFloat();
                m.DoubleTierCap = x.ReadByte();
                return m;
            });

            // NetId plus the healed amount. A default message has NetId 0 and is dropped on the
            // client.
            Writer<GnomeHealMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteFloat(m.Amount);
            };
            Reader<GnomeHealMsg>.read = r => SafeRead(r, x => new GnomeHealMsg
            {
                NetId = x.ReadUInt(),
                Amount = x.ReadFloat(),
            });

            // Main strike fields, followed by up to eight extra strike records of target id,
            // position and travel time.
            Writer<GnomeAttackMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteByte((byte)m.Style);
                w.WriteUInt(m.TargetNetId);
                w.WriteVector3(m.TargetPos);
                w.WriteFloat(m.Windup);
                w.WriteFloat(m.Travel);
                w.WriteBool(m.Hit);
                w.WriteByte(m.Extra);
                w.WriteFloat(m.ExtraInterval);
                // Até 8 golpes extras; alvo extra ausente repete o alvo principal.
                int extras = Mathf.Min(m.Extra, 8);
                // The Extra byte is written unclamped, but only min(Extra, 8) records follow. With
                // Extra = 10, the header says 10 and eight records are written. A null or short
                // extra array repeats the main target's id, position and travel for the missing
                // entries.
                for (int i = 0; i < extras; i++)
                {
                    w.WriteUInt(m.ExtraNetIds != null && i < m.ExtraNetIds.Length ? m.ExtraNetIds[i] : m.TargetNetId);
                    w.WriteVector3(m.ExtraPos != null && i < m.ExtraPos.Length ? m.ExtraPos[i] : m.TargetPos);
                    w.WriteFloat(m.ExtraTravel != null && i < m.ExtraTravel.Length ? m.ExtraTravel[i] : m.Travel);
                }
            };
            // The reader applies the same min(Extra, 8), so a header of 10 reads exactly the eight
            // records the writer produced.
            Reader<GnomeAttackMsg>.read = r => SafeRead(r, x =>
            {
                var m = new GnomeAttackMsg
                {
                    NetId = x.ReadUInt(),
                    Style = (AttackStyle)x.ReadByte(),
                    TargetNetId = x.ReadUInt(),
                    TargetPos = x.ReadVector3(),
                    Windup = x.ReadFloat(),
                    Travel = x.ReadFloat(),
                    Hit = x.ReadBool(),
                    Extra = x.ReadByte(),
                    ExtraInterval = x.ReadFloat(),
                };
                int extras = Mathf.Min(m.Extra, 8);
                if (extras > 0)
                {
                    // The extra arrays are created only when there are extras. With Extra = 0 they
                    // stay null, and consumers have to allow for that.
                    m.ExtraNetIds = new uint[extras];
                    m.ExtraPos = new Vector3[extras];
                    m.ExtraTravel = new float[extras];
                    for (int i = 0; i < extras; i++)
                    {
                        m.ExtraNetIds[i] = x.ReadUInt();
                        m.ExtraPos[i] = x.ReadVector3();
                        m.ExtraTravel[i] = x.ReadFloat();
                    }
                }
                return m;
            });

            // Potion throw phase plus target and timing. The layout is fixed, with no optional
            // fields.
            Writer<GnomeThrowPotionMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteByte((byte)m.Phase);
                w.WriteUInt(m.TargetNetId);
                w.WriteVector3(m.TargetPos);
                w.WriteFloat(m.Windup);
                w.WriteFloat(m.Travel);
            };
            Reader<GnomeThrowPotionMsg>.read = r => SafeRead(r, x => new GnomeThrowPotionMsg
            {
                NetId = x.ReadUInt(),
                Phase = (PotionThrowPhase)x.ReadByte(),
                TargetNetId = x.ReadUInt(),
                TargetPos = x.ReadVector3(),
                Windup = x.ReadFloat(),
                Travel = x.ReadFloat(),
            });

            // A dig step with cell, hit point, surface normal, a progress byte, an interval and a
            // texture index as a varint.
            Writer<GnomeDigMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteByte((byte)m.Phase);
                w.WriteVector3(m.Cell);
                w.WriteVector3(m.Point);
                w.WriteVector3(m.Normal);
                w.WriteByte(m.Progress);
                w.WriteFloat(m.Interval);
                w.WriteVarInt(m.TextureIndex);
            };
            Reader<GnomeDigMsg>.read = r => SafeRead(r, x => new GnomeDigMsg
            {
                NetId = x.ReadUInt(),
                Phase = (DigPhase)x.ReadByte(),
                Cell = x.ReadVector3(),
                Point = x.ReadVector3(),
                Normal = x.ReadVector3(),
                Progress = x.ReadByte(),
                Interval = x.ReadFloat(),
                TextureIndex = x.ReadVarInt(),
            });

            // A summon with the gnome kind, the fairy and spot positions, and the charge and
            // appear durations.
            Writer<GnomeSummonMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteByte((byte)m.Kind);
                w.WriteVector3(m.Fairy);
                w.WriteVector3(m.Spot);
                w.WriteFloat(m.Charge);
                w.WriteFloat(m.Appear);
            };
            Reader<GnomeSummonMsg>.read = r => SafeRead(r, x => new GnomeSummonMsg
            {
                NetId = x.ReadUInt(),
                Kind = (GnomeKind)x.ReadByte(),
                Fairy = x.ReadVector3(),
                Spot = x.ReadVector3(),
                Charge = x.ReadFloat(),
                Appear = x.ReadFloat(),
            });

            // An attack outcome for one gnome, with the result enum packed in a byte.
            Writer<GnomeAttackResultMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteByte((byte)m.Result);
            };
            Reader<GnomeAttackResultMsg>.read = r => SafeRead(r, x => new GnomeAttackResultMsg
            {
                NetId = x.ReadUInt(),
                Result = (AttackResult)x.ReadByte(),
            });

            // Team-wide state in one long fixed layout. The fixed-length arrays in it are padded
            // the same way as in GnomeStateMsg.
            Writer<TeamStateMsg>.write = (w, m) =>
            {
                w.WriteVarInt(m.Candies);
                w.WriteVarInt(m.KillPoints);
                w.WriteVarInt(m.StashLevel);
                w.WriteVarInt(m.StashSlots);
                w.WriteVarInt(m.StashUpgradeCost);
                w.WriteVarInt(m.UnlockWave);
                w.WriteByte(m.Difficulty);
                w.WriteByte(m.WakeRarity);
                w.WriteVarInt(m.ForgeLevel);
                w.WriteVarInt(m.SellerUnlockForgeLevel);
                w.WriteVarInt(m.ChestsOpened);
                w.WriteVarInt(m.RunnerUnlockChests);
                w.WriteBool(m.SellerAvailable);
                w.WriteBool(m.RunnerAvailable);
                // Exactly SellTierCount varints, with missing entries written as 0.
                for (int i = 0; i < SellTierCount; i++)
                    w.WriteVarInt(m.SellTierForgeLevels != null && i < m.SellTierForgeLevels.Length ? m.SellTierForgeLevels[i] : 0);
                w.WriteBool(m.AllyHealOn);
                w.WriteByte(m.AllyHealThreshold);
                w.WriteByte(m.AllyHealPercent);
                w.WriteBool(m.SellerOwned);
                w.WriteBool(m.RunnerOwned);
                w.WriteVarInt(m.SellerCost);
                w.WriteVarInt(m.RunnerCost);
                w.WriteVarInt(m.SellerLevel);
                w.WriteVarInt(m.RunnerLevel);
                w.WriteBool(m.GateDestroyed);
                w.WriteVarInt(m.MaxGnomeLevel);
                w.WriteVarInt(m.UpgradeUnlockCost);
                w.WriteFloat(m.ExtraLevelDamage);
                w.WriteFloat(m.ExtraLevelHealth);
                w.WriteVarInt(m.SellPlatinumCost);
                w.WriteVarInt(m.StashStackSize);
                w.WriteVarInt(m.StashStackNextSize);
                w.WriteInt(m.StashStackCost);
                w.WriteBool(m.StashStackUnlocked);
                w.WriteVarInt(m.StashStackUnlockLevel);
                w.WriteVarInt(m.PotionCost);
                w.WriteByte(m.PotionCapacity);
                // Fixed GnomeStateMsg.TrackCount entries, with missing ones written as 0.
                for (int i = 0; i < GnomeStateMsg.TrackCount; i++)
                    w.WriteByte(m.UpgradeMaxLevels != null && i < m.UpgradeMaxLevels.Length ? m.UpgradeMaxLevels[i] : (byte)0);
                // Exactly RarityCount varints for WeaponCandies, padded with 0.
                for (int i = 0; i < RarityCount; i++)
                    w.WriteVarInt(m.WeaponCandies != null && i < m.WeaponCandies.Length ? m.WeaponCandies[i] : 0);
                w.WriteUShort(m.TomeGroups);
                w.WriteByte(m.TomeMode);
                w.WriteByte(m.TomePlayers);
                w.WriteFloat(m.TomeAttack);
                w.WriteFloat(m.TomeEliteBoss);
                w.WriteFloat(m.TomeNearby);
                w.WriteFloat(m.TomeNearbyDistance);
                w.WriteFloat(m.TomeAboveHp);
                w.WriteFloat(m.TomeAboveHpThreshold);
                w.WriteFloat(m.TomeProjectiles);
                w.WriteFloat(m.TomeHealth);
                w.WriteFloat(m.TomeRegen);
                w.WriteFloat(m.TomeStack);
                w.WriteFloat(m.TomeMeleePoison);
                w.WriteFloat(m.TomeMeleeBurn);
                w.WriteFloat(m.TomeMeleeFrozen);
                w.WriteFloat(m.TomeMeleeSlow);
                w.WriteFloat(m.TomeRangedPoison);
                w.WriteFloat(m.TomeRangedBurn);
                w.WriteFloat(m.TomeRangedFrozen);
                w.WriteFloat(m.TomeRangedSlow);
                w.WriteByte(m.ForgeMultMaxLevel);
                w.WriteVarInt(m.ForgeMultUnlockCost);
                w.WriteFloat(m.WeaponShopSecondsLeft);
                // Exactly RarityCount bytes for MergeChances, padded with 0.
                for (int i = 0; i < RarityCount; i++)
                    w.WriteByte(m.MergeChances != null && i < m.MergeChances.Length ? m.MergeChances[i] : (byte)0);
                w.WriteByte(m.HatsOnGround);
                w.WriteByte(m.HatsOwned);
                w.WriteByte(m.GnomesUnlocked);
                w.WriteVarInt(m.CollectorCost);
                w.WriteByte(m.FairyLevel);
                w.WriteVarInt(m.FairyXp);
                w.WriteVarInt(m.FairyXpNext);
                w.WriteByte(m.FairyXpPerKill);
                w.WriteByte(m.MonsterBonusPercent);
                w.WriteVarInt(m.ShieldPercent);
                w.WriteByte(m.SellerWeaponsLevel);
                w.WriteByte(m.SellerWeaponsMaxRarity);
                w.WriteBool(m.BackpackSell);
                w.WriteByte(m.DoubleMaxLevel);
            };
            // Same order as the writer. The scalar block is split from the array reads so each
            // array lands in the right position.
            Reader<TeamStateMsg>.read = r => SafeRead(r, x =>
            {
                var m = new TeamStateMsg
                {
                    Candies = x.ReadVarInt(),
                    KillPoints = x.ReadVarInt(),
                    StashLevel = x.ReadVarInt(),
                    StashSlots = x.ReadVarInt(),
                    StashUpgradeCost = x.ReadVarInt(),
                    UnlockWave = x.ReadVarInt(),
                    Difficulty = x.ReadByte(),
                    WakeRarity = x.ReadByte(),
                    ForgeLevel = x.ReadVarInt(),
                    SellerUnlockForgeLevel = x.ReadVarInt(),
                    ChestsOpened = x.ReadVarInt(),
                    RunnerUnlockChests = x.ReadVarInt(),
                    SellerAvailable = x.ReadBool(),
                    RunnerAvailable = x.ReadBool(),
                };
                // As with every fixed array in this reader, the array is always allocated at full
                // length regardless of what the sender's array held.
                m.SellTierForgeLevels = new int[SellTierCount];
                for (int i = 0; i < SellTierCount; i++)
                    m.SellTierForgeLevels[i] = x.ReadVarInt();
                m.AllyHealOn = x.ReadBool();
                m.AllyHealThreshold = x.ReadByte();
                m.AllyHealPercent = x.ReadByte();
                m.SellerOwned = x.ReadBool();
                m.RunnerOwned = x.ReadBool();
                m.SellerCost = x.ReadVarInt();
                m.RunnerCost = x.ReadVarInt();
                m.SellerLevel = x.ReadVarInt();
                m.RunnerLevel = x.ReadVarInt();
                m.GateDestroyed = x.ReadBool();
                m.MaxGnomeLevel = x.ReadVarInt();
                m.UpgradeUnlockCost = x.ReadVarInt();
                m.ExtraLevelDamage = x.ReadFloat();
                m.ExtraLevelHealth = x.ReadFloat();
                m.SellPlatinumCost = x.ReadVarInt();
                m.StashStackSize = x.ReadVarInt();
                m.StashStackNextSize = x.ReadVarInt();
                m.StashStackCost = x.ReadInt();
                m.StashStackUnlocked = x.ReadBool();
                m.StashStackUnlockLevel = x.ReadVarInt();
                m.PotionCost = x.ReadVarInt();
                m.PotionCapacity = x.ReadByte();
                // The length comes from GnomeStateMsg.TrackCount, the same constant the writer
                // loops over, so both sides must agree on it.
                m.UpgradeMaxLevels = new byte[GnomeStateMsg.TrackCount];
                for (int i = 0; i < GnomeStateMsg.TrackCount; i++)
                    m.UpgradeMaxLevels[i] = x.ReadByte();
                m.WeaponCandies = new int[RarityCount];
                for (int i = 0; i < RarityCount; i++)
                    m.WeaponCandies[i] = x.ReadVarInt();
                m.TomeGroups = x.ReadUShort();
                m.TomeMode = x.ReadByte();
                m.TomePlayers = x.ReadByte();
                m.TomeAttack = x.ReadFloat();
                m.TomeEliteBoss = x.ReadFloat();
                m.TomeNearby = x.ReadFloat();
                m.TomeNearbyDistance = x.ReadFloat();
                m.TomeAboveHp = x.ReadFloat();
                m.TomeAboveHpThreshold = x.ReadFloat();
                m.TomeProjectiles = x.ReadFloat();
                m.TomeHealth = x.ReadFloat();
                m.TomeRegen = x.ReadFloat();
                m.TomeStack = x.ReadFloat();
                m.TomeMeleePoison = x.ReadFloat();
                m.TomeMeleeBurn = x.ReadFloat();
                m.TomeMeleeFrozen = x.ReadFloat();
                m.TomeMeleeSlow = x.ReadFloat();
                m.TomeRangedPoison = x.ReadFloat();
                m.TomeRangedBurn = x.ReadFloat();
                m.TomeRangedFrozen = x.ReadFloat();
                m.TomeRangedSlow = x.ReadFloat();
                m.ForgeMultMaxLevel = x.ReadByte();
                m.ForgeMultUnlockCost = x.ReadVarInt();
                m.WeaponShopSecondsLeft = x.ReadFloat();
                m.MergeChances = new byte[RarityCount];
                for (int i = 0; i < RarityCount; i++)
                    m.MergeChances[i] = x.ReadByte();
                m.HatsOnGround = x.ReadByte();
                m.HatsOwned = x.ReadByte();
                m.GnomesUnlocked = x.ReadByte();
                m.CollectorCost = x.ReadVarInt();
                m.FairyLevel = x.ReadByte();
                m.FairyXp = x.ReadVarInt();
                m.FairyXpNext = x.ReadVarInt();
                m.FairyXpPerKill = x.ReadByte();
                m.MonsterBonusPercent = x.ReadByte();
                m.ShieldPercent = x.ReadVarInt();
                m.SellerWeaponsLevel = x.ReadByte();
                m.SellerWeaponsMaxRarity = x.ReadByte();
                m.BackpackSell = x.ReadBool();
                m.DoubleMaxLevel = x.ReadByte();
                return m;
            });

            // A stash listing with a length prefix followed by one (id, count) pair per item. The
            // count follows ItemIds, so Counts is indexed with the same length.
            Writer<StashContentsMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteVarInt(m.Slots);
                // A null ItemIds is written as an empty list.
                int count = m.ItemIds?.Length ?? 0;
                w.WriteVarInt(count);
                for (int i = 0; i < count; i++)
                {
                    w.WriteString(m.ItemIds[i]);
                    w.WriteVarInt(m.Counts[i]);
                }
            };
            Reader<StashContentsMsg>.read = r => SafeRead(r, x =>
            {
                var m = new StashContentsMsg
                {
                    NetId = x.ReadUInt(),
                    Slots = x.ReadVarInt(),
                };
                // The received count is clamped to 0..4096 before allocating, so a huge or
                // negative varint can't drive the array size.
                int count = Mathf.Clamp(x.ReadVarInt(), 0, 4096);
                m.ItemIds = new string[count];
                m.Counts = new int[count];
                for (int i = 0; i < count; i++)
                {
                    m.ItemIds[i] = x.ReadString();
                    m.Counts[i] = x.ReadVarInt();
                }
                return m;
            });

            // A one-byte body. The request carries no data beyond its type.
            Writer<StashRequestMsg>.write = (w, m) =>
            {
                w.WriteByte(m.Unused);
            };
            Reader<StashRequestMsg>.read = r => SafeRead(r, x => new StashRequestMsg
            {
                Unused = x.ReadByte(),
            });

            // The slot, item id and amount that the server's OnStashTake subscriber receives.
            Writer<StashTakeMsg>.write = (w, m) =>
            {
                w.WriteVarInt(m.Slot);
                w.WriteString(m.ItemId);
                w.WriteVarInt(m.Amount);
            };
            Reader<StashTakeMsg>.read = r => SafeRead(r, x => new StashTakeMsg
            {
                Slot = x.ReadVarInt(),
                ItemId = x.ReadString(),
                Amount = x.ReadVarInt(),
            });

            // An action byte followed by a length-prefixed list of (slot, id, count) triples.
            Writer<StashManageMsg>.write = (w, m) =>
            {
                w.WriteByte((byte)m.Action);
                int count = m.Slots?.Length ?? 0;
                // If ItemIds or Counts is missing or shorter than Slots, nothing is listed and the
                // count is written as 0. For example, Slots of 3 with Counts of 2 sends an empty
                // list.
                if (m.ItemIds == null || m.Counts == null || m.ItemIds.Length < count || m.Counts.Length < count)
                    count = 0;
                w.WriteVarInt(count);
                for (int i = 0; i < count; i++)
                {
                    w.WriteVarInt(m.Slots[i]);
                    w.WriteString(m.ItemIds[i]);
                    w.WriteVarInt(m.Counts[i]);
                }
            };
            Reader<StashManageMsg>.read = r => SafeRead(r, x =>
            {
                var m = new StashManageMsg { Action = (StashAction)x.ReadByte() };
                // The count is clamped to 0..256 before allocating. The three arrays are always
                // created, so they are empty when the count is 0.
                int count = Mathf.Clamp(x.ReadVarInt(), 0, 256);
                m.Slots = new int[count];
                m.ItemIds = new string[count];
                m.Counts = new int[count];
                for (int i = 0; i < count; i++)
                {
                    m.Slots[i] = x.ReadVarInt();
                    m.ItemIds[i] = x.ReadString();
                    m.Counts[i] = x.ReadVarInt();
                }
                return m;
            });

            // A roll number plus exactly WeaponShop.SlotCount slots, with no length prefix.
            Writer<WeaponShopMsg>.write = (w, m) =>
            {
                w.WriteVarInt(m.Roll);
                for (int i = 0; i < Gnomes.Server.WeaponShop.SlotCount; i++)
                {
                    // A missing slot is written as a null id with price 0, which keeps the slot
                    // count fixed for the reader.
                    w.WriteString(m.ItemIds != null && i < m.ItemIds.Length ? m.ItemIds[i] : null);
                    w.WriteVarInt(m.Prices != null && i < m.Prices.Length ? m.Prices[i] : 0);
                }
            };
            // Allocates both arrays at SlotCount, so ItemIds is null only in a default message
            // from a failed read, and that is the case the client handler filters.
            Reader<WeaponShopMsg>.read = r => SafeRead(r, x =>
            {
                var m = new WeaponShopMsg
                {
                    Roll = x.ReadVarInt(),
                    ItemIds = new string[Gnomes.Server.WeaponShop.SlotCount],
                    Prices = new int[Gnomes.Server.WeaponShop.SlotCount],
                };
                for (int i = 0; i < Gnomes.Server.WeaponShop.SlotCount; i++)
                {
                    m.ItemIds[i] = x.ReadString();
                    m.Prices[i] = x.ReadVarInt();
                }
                return m;
            });

            // Backpack contents for one gnome, as a list of up to 64 entries.
            Writer<GnomeBackpackMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteByte((byte)m.Kind);
                w.WriteVarInt(m.Slots);
                // The list is capped at 64 items. If Counts is missing or shorter than that,
                // nothing is sent.
                int count = Mathf.Min(m.ItemIds?.Length ?? 0, 64);
                if (m.Counts == null || m.Counts.Length < count)
                    count = 0;
                w.WriteVarInt(count);
                for (int i = 0; i < count; i++)
                {
                    w.WriteString(m.ItemIds[i]);
                    w.WriteVarInt(m.Counts[i]);
                    // A missing rarity is written as 0, and a missing tome-chest flag as false.
                    w.WriteByte(m.Rarities != null && i < m.Rarities.Length ? m.Rarities[i] : (byte)0);
                    w.WriteBool(m.TomeChests != null && i < m.TomeChests.Length && m.TomeChests[i]);
                }
            };
            Reader<GnomeBackpackMsg>.read = r => SafeRead(r, x =>
            {
                var m = new GnomeBackpackMsg
                {
                    NetId = x.ReadUInt(),
                    Kind = (GnomeKind)x.ReadByte(),
                    Slots = x.ReadVarInt(),
                };
                // Clamped to 0..64 to match the writer's cap.
                int count = Mathf.Clamp(x.ReadVarInt(), 0, 64);
                m.ItemIds = new string[count];
                m.Counts = new int[count];
                m.Rarities = new byte[count];
                m.TomeChests = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    m.ItemIds[i] = x.ReadString();
                    m.Counts[i] = x.ReadVarInt();
                    m.Rarities[i] = x.ReadByte();
                    m.TomeChests[i] = x.ReadBool();
                }
                return m;
            });

            // Carries only the hat's NetId. The server handler ignores 0, the value a failed read
            // produces.
            Writer<GnomeHatPickupMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
            };
            Reader<GnomeHatPickupMsg>.read = r => SafeRead(r, x => new GnomeHatPickupMsg
            {
                NetId = x.ReadUInt(),
            });

            // Horn duration plus up to MaxGnomes (gnome id, delay) pairs.
            Writer<GnomeHornMsg>.write = (w, m) =>
            {
                w.WriteFloat(m.Seconds);
                // Capped at GnomeHornMsg.MaxGnomes, with a missing delay written as 0.
                int count = Mathf.Min(m.NetIds?.Length ?? 0, GnomeHornMsg.MaxGnomes);
                w.WriteVarInt(count);
                for (int i = 0; i < count; i++)
                {
                    w.WriteUInt(m.NetIds[i]);
                    w.WriteFloat(m.Delays != null && i < m.Delays.Length ? m.Delays[i] : 0f);
                }
            };
            Reader<GnomeHornMsg>.read = r => SafeRead(r, x =>
            {
                var m = new GnomeHornMsg { Seconds = x.ReadFloat() };
                // Clamped with the same MaxGnomes cap, so writer and reader agree on the number of
                // pairs.
                int count = Mathf.Clamp(x.ReadVarInt(), 0, GnomeHornMsg.MaxGnomes);
                m.NetIds = new uint[count];
                m.Delays = new float[count];
                for (int i = 0; i < count; i++)
                {
                    m.NetIds[i] = x.ReadUInt();
                    m.Delays[i] = x.ReadFloat();
                }
                return m;
            });

            // A sequence number, the shield state and event data, plus two positions when the
            // event needs them.
            Writer<KingShieldMsg>.write = (w, m) =>
            {
                w.WriteVarInt(m.Seq);
                w.WriteByte((byte)m.Event);
                w.WriteFloat(m.Hp);
                w.WriteFloat(m.MaxHp);
                w.WriteBool(m.Broken);
                w.WriteFloat(m.BackIn);
                w.WriteFloat(m.Amount);
                w.WriteFloat(m.Radius);
                w.WriteByte(m.Hits);
                // Only Heal and Restore events carry the fairy and king positions. For other
                // events the message ends after Hits.
                if (HasFairyPoints(m.Event))
                {
                    w.WriteVector3(m.FairyPos);
                    w.WriteVector3(m.KingPos);
                }
            };
            Reader<KingShieldMsg>.read = r => SafeRead(r, x =>
            {
                var m = new KingShieldMsg
                {
                    Seq = x.ReadVarInt(),
                    Event = (KingShieldEvent)x.ReadByte(),
                    Hp = x.ReadFloat(),
                    MaxHp = x.ReadFloat(),
                    Broken = x.ReadBool(),
                    BackIn = x.ReadFloat(),
                    Amount = x.ReadFloat(),
                    Radius = x.ReadFloat(),
                    Hits = x.ReadByte(),
                };
                // The event byte already read decides whether the two vectors follow, which
                // mirrors the writer's branch exactly.
                if (HasFairyPoints(m.Event))
                {
                    m.FairyPos = x.ReadVector3();
                    m.KingPos = x.ReadVector3();
                }
                return m;
            });

            // Notice text in both languages, plus its style, rarity tint and optional item id.
            Writer<GnomeNoticeMsg>.write = (w, m) =>
            {
                w.WriteString(m.Text);
                w.WriteByte((byte)m.Style);
                w.WriteByte(m.RarityTint);
                w.WriteString(m.TextEn);
                w.WriteString(m.ItemId);
            };
            Reader<GnomeNoticeMsg>.read = r => SafeRead(r, x => new GnomeNoticeMsg
            {
                Text = x.ReadString(),
                Style = (NoticeStyle)x.ReadByte(),
                RarityTint = x.ReadByte(),
                TextEn = x.ReadString(),
                ItemId = x.ReadString(),
            });

            // A shop request with action, target kind, the level the client expects, a track, and
            // then an item list of up to 64 entries.
            Writer<ShopActionMsg>.write = (w, m) =>
            {
                w.WriteByte((byte)m.Action);
                w.WriteByte((byte)m.Target);
                w.WriteByte(m.ExpectedLevel);
                w.WriteByte(m.Track);
                // Capped at 64. If ItemIds or Counts is missing or shorter than Slots, the list is
                // sent empty.
                int count = Mathf.Min(m.Slots?.Length ?? 0, 64);
                if (m.ItemIds == null || m.Counts == null || m.ItemIds.Length < count || m.Counts.Length < count)
                    count = 0;
                w.WriteVarInt(count);
                for (int i = 0; i < count; i++)
                {
                    w.WriteVarInt(m.Slots[i]);
                    w.WriteString(m.ItemIds[i]);
                    w.WriteVarInt(m.Counts[i]);
                }
                // The FromBackpack flags come as a second block after all triples, not interleaved
                // with them. A missing flag is written as false.
                for (int i = 0; i < count; i++)
                    w.WriteBool(m.FromBackpack != null && i < m.FromBackpack.Length && m.FromBackpack[i]);
            };
            Reader<ShopActionMsg>.read = r => SafeRead(r, x =>
            {
                var m = new ShopActionMsg
                {
                    Action = (ShopAction)x.ReadByte(),
                    Target = (GnomeKind)x.ReadByte(),
                    ExpectedLevel = x.ReadByte(),
                    Track = x.ReadByte(),
                };
                int count = Mathf.Clamp(x.ReadVarInt(), 0, 64);
                m.Slots = new int[count];
                m.ItemIds = new string[count];
                m.Counts = new int[count];
                m.FromBackpack = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    m.Slots[i] = x.ReadVarInt();
                    m.ItemIds[i] = x.ReadString();
                    m.Counts[i] = x.ReadVarInt();
                }
                // The second loop reads the flag block in the same order the writer emits it.
                for (int i = 0; i < count; i++)
                    m.FromBackpack[i] = x.ReadBool();
                return m;
            });

            // A single filter change: the field, the item id, a rarity byte, the selected flag and
            // a category byte.
            Writer<GnomeFilterMsg>.write = (w, m) =>
            {
                w.WriteByte((byte)m.Field);
                w.WriteString(m.ItemId);
                w.WriteByte(m.Rarity);
                w.WriteBool(m.Selected);
                w.WriteByte(m.Category);
            };
            Reader<GnomeFilterMsg>.read = r => SafeRead(r, x => new GnomeFilterMsg
            {
                Field = (FilterField)x.ReadByte(),
                ItemId = x.ReadString(),
                Rarity = x.ReadByte(),
                Selected = x.ReadBool(),
                Category = x.ReadByte(),
            });

            // The full filter state, with the runner flags and mask, a length-prefixed ore list,
            // and then the collector masks.
            Writer<GnomeFilterStateMsg>.write = (w, m) =>
            {
                w.WriteBool(m.RunnerTomeChests);
                w.WriteBool(m.RunnerItemChests);
                w.WriteByte(m.RunnerRarityMask);
                int count = m.OreIds?.Length ?? 0;
                w.WriteVarInt(count);
                for (int i = 0; i < count; i++)
                {
                    w.WriteString(m.OreIds[i]);
                    w.WriteVarInt(m.OreHeat != null && i < m.OreHeat.Length ? m.OreHeat[i] : 0);
                    // A missing OreSelected entry is written as true, so ores default to selected.
                    // A missing heat value is written as 0.
                    w.WriteBool(m.OreSelected == null || i >= m.OreSelected.Length || m.OreSelected[i]);
                }
                w.WriteUShort(m.CollectorCategoryMask);
                w.WriteByte(m.CollectorRarityMask);
            };
            Reader<GnomeFilterStateMsg>.read = r => SafeRead(r, x =>
            {
                var m = new GnomeFilterStateMsg
                {
                    RunnerTomeChests = x.ReadBool(),
                    RunnerItemChests = x.ReadBool(),
                    RunnerRarityMask = x.ReadByte(),
                };
                // Clamped to 0..256. OreIds is always allocated here, so the client's null check
                // only catches a failed read.
                int count = Mathf.Clamp(x.ReadVarInt(), 0, 256);
                m.OreIds = new string[count];
                m.OreHeat = new int[count];
                m.OreSelected = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    m.OreIds[i] = x.ReadString();
                    m.OreHeat[i] = x.ReadVarInt();
                    m.OreSelected[i] = x.ReadBool();
                }
                m.CollectorCategoryMask = x.ReadUShort();
                m.CollectorRarityMask = x.ReadByte();
                return m;
            });

            // The gnome NetId plus whether the revive button is being held.
            Writer<ReviveGnomeMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.NetId);
                w.WriteBool(m.Holding);
            };
            Reader<ReviveGnomeMsg>.read = r => SafeRead(r, x => new ReviveGnomeMsg
            {
                NetId = x.ReadUInt(),
                Holding = x.ReadBool(),
            });

            // The string built by HelloVersion. The server parses it with ParseProtocol and
            // VersionText.
            Writer<GnomeHelloMsg>.write = (w, m) =>
            {
                w.WriteString(m.Version);
            };
            Reader<GnomeHelloMsg>.read = r => SafeRead(r, x => new GnomeHelloMsg
            {
                Version = x.ReadString(),
            });

            // Echoes the server's Protocol back to the client.
            Writer<GnomeHelloAckMsg>.write = (w, m) =>
            {
                w.WriteVarInt(m.Protocol);
            };
            Reader<GnomeHelloAckMsg>.read = r => SafeRead(r, x => new GnomeHelloAckMsg
            {
                Protocol = x.ReadVarInt(),
            });
        }

        /// <summary>
        /// The host's own local connection counts as modded without a hello. Other connections need
        /// their id in ModdedConnections. A null connection is false.
        /// </summary>
        public static bool HasMod(NetworkConnectionToClient conn)
        {
            return conn != null && (conn == NetworkServer.localConnection || ModdedConnections.Contains(conn.connectionId));
        }

        /// <summary>
        /// Sends to ready connections that pass HasMod. The default channel 0 is Mirror's reliable
        /// channel.
        /// </summary>
        public static void SendToModded<T>(T message, int channelId = 0) where T : struct, NetworkMessage
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (conn != null && conn.isReady && HasMod(conn))
                    conn.Send(message, channelId);
            }
        }

        /// <summary>
        /// Server-side hello handling. Either the connection is recorded as modded and acked, or it
        /// is marked incompatible and a warning is shown once.
        /// </summary>
        private static void HandleHello(NetworkConnectionToClient conn, GnomeHelloMsg msg)
        {
            // A repeated hello from an already-accepted connection is ignored, so the ack and the
            // join event fire once per connection.
            if (conn == null || ModdedConnections.Contains(conn.connectionId)) return;
            int protocol = ParseProtocol(msg.Version);
            // A missing or garbled version parses to 0 and takes this branch just like a real
            // mismatch.
            if (protocol != Protocol)
            {
                // HashSet.Add returns false on a repeat, so a client sending several bad hellos
                // gets only one warning.
                if (!IncompatibleConnections.Add(conn.connectionId)) return;
                string version = VersionText(msg.Version);
                Plugin.Log.LogWarning($"Gnomes: conexão {conn.connectionId} usa outra versão do mod (v{version}, protocolo {protocol}; " +
                    $"este host: v{"0.7.0"}, protocolo {Protocol}). Os gnomos não vão funcionar para esse jogador.");
                // The in-game notice only appears when this process also runs a client, as on a
                // listen host.
                if (NetworkClient.active)
                {
                    ShowLocalNotice(Catedral.Lang.T(
                        string.Format("Um jogador tem outra versão do Gnomes (v{0} p{1}; a sua: v{2} p{3}). Atualizem o mod.", version, protocol, "0.7.0", Protocol),
                        string.Format("A player has another version of Gnomes (v{0} p{1}; yours: v{2} p{3}). Update the mod.", version, protocol, "0.7.0", Protocol)));
                }
                return;
            }
            // Clears any earlier mismatch for this id, for example after the same connection id
            // sends a matching hello.
            IncompatibleConnections.Remove(conn.connectionId);
            ModdedConnections.Add(conn.connectionId);
            // The connection is added to ModdedConnections before the ack and the join event, so
            // HasMod is already true for anything OnModdedClientJoined subscribers send to it.
            conn.Send(new GnomeHelloAckMsg { Protocol = Protocol });
            Plugin.Log.LogInfo($"Gnomes: conexão {conn.connectionId} tem o mod (v{VersionText(msg.Version)}, protocolo {protocol}).");
            // A subscriber exception is logged without undoing the handshake, since the id is
            // recorded and the ack is sent by this point.
            try
            {
                OnModdedClientJoined?.Invoke(conn);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Gnomes: erro ao mandar o estado inicial ao jogador: {e.Message}");
            }
        }

        /// <summary>
        /// Drops ids that are no longer in NetworkServer.connections, so an id left from a closed
        /// connection is not treated as modded or incompatible.
        /// </summary>
        public static void PruneConnections()
        {
            ModdedConnections.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
            IncompatibleConnections.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
        }

        /// <summary>
        /// True on the server or host, where no ack is needed. On a remote client it is true only
        /// after a HelloAck with the matching protocol.
        /// </summary>
        public static bool ServerCompatible => NetworkServer.active || _serverAcked;

        /// <summary>
        /// Clears the ack so ServerCompatible is false again until a new HelloAck arrives.
        /// </summary>
        public static void ResetClientHandshake()
        {
            _serverAcked = false;
        }

        /// <summary>Send a message to the server.</summary>
        public static void SendToServer<T>(T message) where T : struct, NetworkMessage
        {
            // Returns without sending when the client is not active or not connected.
            if (!NetworkClient.active || !NetworkClient.isConnected) return;
            // Before the ack, requests are dropped, so a host with another protocol never receives
            // messages it would misread.
            if (!ServerCompatible) return;
            NetworkClient.Send(message);
        }

        /// <summary>Show a notice locally, with no network.</summary>
        public static void ShowLocalNotice(string text, NoticeStyle style = NoticeStyle.Normal)
        {
            // Raises OnNotice directly, the same path a received GnomeNoticeMsg takes, and logs
            // rather than propagates a subscriber exception.
            try
            {
                OnNotice?.Invoke(new GnomeNoticeMsg { Text = text, Style = style });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Gnomes: erro ao mostrar aviso: {e.Message}");
            }
        }

        private static void HandleHelloAck(GnomeHelloAckMsg msg)
        {
            // An ack with another protocol leaves _serverAcked false, so every client handler and
            // SendToServer stay silent.
            if (msg.Protocol != Protocol) { return; }
            // O host pode ser dedicado ou fora deste processo; chegou o ack = mod desse protocolo.
            if (!_serverAcked) Plugin.Log.LogInfo($"Gnomes: o host confirmou o protocolo {msg.Protocol}.");
            // The log line above prints only on the first matching ack. Later acks just set the
            // flag again.
            _serverAcked = true;
        }

        /// <summary>Register the handlers for the messages the client receives.</summary>
        internal static void RegisterClientHandlers()
        {
            // Resets the handshake and the client-side state before any handler can run, so
            // nothing from an earlier session is reused.
            _serverAcked = false;
            ClientState.Clear();
            // The second argument false is Mirror's requireAuthentication, so these handlers run
            // before the connection is authenticated.
            NetworkClient.ReplaceHandler<GnomeHelloAckMsg>(HandleHelloAck, false);
            // NetId 0 is what a failed SafeRead produces, so this check discards those messages
            // along with anything arriving before compatibility is known.
            NetworkClient.ReplaceHandler<GnomeStateMsg>(m => { if (ServerCompatible && m.NetId != 0) OnGnomeState?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<TeamStateMsg>(m => { if (ServerCompatible) OnTeamState?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<StashContentsMsg>(m => { if (ServerCompatible) OnStashContents?.Invoke(m); }, false);
            // Each handler tests its own sentinel: Text for notices, arrays for filter, shop and
            // horn messages, and Seq for the king shield.
            NetworkClient.ReplaceHandler<GnomeNoticeMsg>(m => { if (ServerCompatible && m.Text != null) OnNotice?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeHealMsg>(m => { if (ServerCompatible && m.NetId != 0) OnGnomeHeal?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeAttackMsg>(m => { if (ServerCompatible && m.NetId != 0) OnGnomeAttack?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeAttackResultMsg>(m => { if (ServerCompatible && m.NetId != 0) OnGnomeAttackResult?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeFilterStateMsg>(
                m => { if (ServerCompatible && m.OreIds != null) OnFilterState?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeThrowPotionMsg>(
                m => { if (ServerCompatible && m.NetId != 0) OnGnomeThrowPotion?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeSummonMsg>(
                m => { if (ServerCompatible) OnGnomeSummon?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeDigMsg>(m => { if (ServerCompatible && m.NetId != 0) OnGnomeDig?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<WeaponShopMsg>(m => { if (ServerCompatible && m.ItemIds != null) OnWeaponShop?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeBackpackMsg>(m => { if (ServerCompatible && m.NetId != 0) OnGnomeBackpack?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<GnomeHornMsg>(
                m => { if (ServerCompatible && m.NetIds != null && m.NetIds.Length > 0) OnGnomeHorn?.Invoke(m); }, false);
            NetworkClient.ReplaceHandler<KingShieldMsg>(
                m => { if (ServerCompatible && m.Seq != 0) OnKingShield?.Invoke(m); }, false);
            // The foreach variable is a fresh variable per iteration in C#, so each spawn lambda
            // keeps its own kind. Unspawn destroys the GameObject.
            foreach (var kind in AllKinds)
            {
                NetworkClient.RegisterSpawnHandler(AssetIdFor(kind),
                    msg => GnomeFactory.CreateGnome(kind, msg.position, msg.rotation),
                    go => { UnityEngine.Object.Destroy(go); });
                NetworkClient.RegisterSpawnHandler(HatAssetIdFor(kind),
                    msg => GnomeFactory.CreateHat(kind, msg.position, msg.rotation),
                    go => { UnityEngine.Object.Destroy(go); });
            }
            // The stash and the fairy are registered once, outside the per-kind loop, since they
            // have no kind.
            NetworkClient.RegisterSpawnHandler(StashAssetId,
                msg => GnomeFactory.CreateStash(msg.position, msg.rotation),
                go => { UnityEngine.Object.Destroy(go); });
            NetworkClient.RegisterSpawnHandler(FairyAssetId,
                msg => GnomeFactory.CreateFairy(msg.position, msg.rotation),
                go => { UnityEngine.Object.Destroy(go); });
            Plugin.Log.LogInfo("Gnomes: handlers do cliente registrados.");
        }

        /// <summary>Registra os handlers de mensagens que o servidor recebe.</summary>
        internal static void RegisterServerHandlers()
        {
            // As on the client, false lets these messages be handled before authentication, and
            // each one just forwards the message and connection to its event.
            NetworkServer.ReplaceHandler<StashRequestMsg>((conn, m) => OnStashRequest?.Invoke(conn, m), false);
            NetworkServer.ReplaceHandler<StashTakeMsg>((conn, m) => OnStashTake?.Invoke(conn, m), false);
            NetworkServer.ReplaceHandler<StashManageMsg>((conn, m) =>
            {
                // A manage message whose Action is List is not forwarded.
                if (m.Action != StashAction.List) OnStashManage?.Invoke(conn, m);
            }, false);
            // Hello is handled here and not exposed as an event, since it only feeds
            // ModdedConnections and IncompatibleConnections.
            NetworkServer.ReplaceHandler<GnomeHelloMsg>(HandleHello, false);
            NetworkServer.ReplaceHandler<ShopActionMsg>((conn, m) => OnShopAction?.Invoke(conn, m), false);
            NetworkServer.ReplaceHandler<ReviveGnomeMsg>((conn, m) => OnRevive?.Invoke(conn, m), false);
            // A filter message whose Field is List is not forwarded to OnFilter.
            NetworkServer.ReplaceHandler<GnomeFilterMsg>((conn, m) =>
            { if (m.Field != FilterField.List) OnFilter?.Invoke(conn, m); }, false);
            NetworkServer.ReplaceHandler<GnomeHatPickupMsg>((conn, m) =>
            {
                // Skips NetId 0, the value a failed read leaves.
                if (m.NetId != 0) OnHatPickup?.Invoke(conn, m);
            }, false);
            // Starting the server handlers also clears both handshake sets, so clients must send
            // their hello after this runs.
            ModdedConnections.Clear();
            IncompatibleConnections.Clear();
            Plugin.Log.LogInfo("Gnomes: handlers do servidor registrados.");
        }

        /// <summary>
        /// Sends to one connection, and only if it passed the handshake. Both language texts
        /// travel, and RarityTint stays 0.
        /// </summary>
        public static void Notify(NetworkConnectionToClient conn, string pt, string en, NoticeStyle style = NoticeStyle.Normal, string itemId = null)
        {
            if (conn != null && HasMod(conn))
                conn.Send(new GnomeNoticeMsg { Text = pt, Style = style, TextEn = en, ItemId = itemId });
        }

        /// <summary>
        /// Broadcast version of Notify, limited to ready modded connections through SendToModded.
        /// </summary>
        public static void NotifyAll(string pt, string en, NoticeStyle style = NoticeStyle.Normal, string itemId = null)
        {
            SendToModded(new GnomeNoticeMsg { Text = pt, Style = style, TextEn = en, ItemId = itemId });
        }

        /// <summary>
        /// Stores the rarity as tint tier + 1, so 0 remains "no tint". Rarity value 2 gives tint 3,
        /// and value 7 clamps to 4 and gives tint 5.
        /// </summary>
        public static void NotifyAllRarity(string pt, string en, Rarity rarity, NoticeStyle style = NoticeStyle.Normal, string itemId = null)
        {
            int tier = Mathf.Clamp((int)rarity, 0, 4);
            SendToModded(new GnomeNoticeMsg { Text = pt, Style = style, RarityTint = (byte)(tier + 1), TextEn = en, ItemId = itemId });
        }

        /// <summary>
        /// The default branch covers Collector and any unlisted value.
        /// </summary>
        public static string KindName(GnomeKind kind)
        {
            switch (kind)
            {
                case GnomeKind.Seller: return "Toarsda";
                case GnomeKind.ChestRunner: return "Tiarsda";
                default: return "Tarsda";
            }
        }

        /// <summary>
        /// Uses the current language flag Catedral.Lang.Pt.
        /// </summary>
        public static string RoleName(GnomeKind kind)
        {
            return RoleName(kind, Catedral.Lang.Pt);
        }

        /// <summary>
        /// The pt flag picks Portuguese or English, and any kind other than Seller or ChestRunner
        /// falls back to the collector role.
        /// </summary>
        public static string RoleName(GnomeKind kind, bool pt)
        {
            switch (kind)
            {
                case GnomeKind.Seller: return pt ? "Ferreiro" : "Blacksmith";
                case GnomeKind.ChestRunner: return pt ? "Caçador de Baús" : "Chest Hunter";
                default: return pt ? "Coletor" : "Collector";
            }
        }

        public static string FullName(GnomeKind kind)
        {
            return FullName(kind, Catedral.Lang.Pt);
        }

        /// <summary>
        /// The name combined with the role in the chosen language. The default branch covers
        /// Collector and unknown kinds.
        /// </summary>
        public static string FullName(GnomeKind kind, bool pt)
        {
            if (pt)
            {
                switch (kind)
                {
                    case GnomeKind.Seller: return "Toarsda (Ferreiro)";
                    case GnomeKind.ChestRunner: return "Tiarsda (Caçador de Baús)";
                    default: return "Tarsda (Coletor)";
                }
            }
            switch (kind)
            {
                case GnomeKind.Seller: return "Toarsda (Blacksmith)";
                case GnomeKind.ChestRunner: return "Tiarsda (Chest Hunter)";
                default: return "Tarsda (Collector)";
            }
        }

        public static string HatName(GnomeKind kind)
        {
            return HatName(kind, Catedral.Lang.Pt);
        }

        /// <summary>
        /// The hat label in the chosen language, with the same default fallback as the other name
        /// helpers.
        /// </summary>
        public static string HatName(GnomeKind kind, bool pt)
        {
            if (pt)
            {
                switch (kind)
                {
                    case GnomeKind.Seller: return "chapéu de Toarsda";
                    case GnomeKind.ChestRunner: return "chapéu de Tiarsda";
                    default: return "chapéu de Tarsda";
                }
            }
            switch (kind)
            {
                case GnomeKind.Seller: return "Toarsda's hat";
                case GnomeKind.ChestRunner: return "Tiarsda's hat";
                default: return "Tarsda's hat";
            }
        }

        // Textos em cache por (motivo, arg, arg2); o cache zera quando o idioma muda.
        public static string IdleText(IdleReason reason, byte arg = 0, byte arg2 = 0)
        {
            // Reason None has no text, and the null return is not cached.
            if (reason == IdleReason.None) return null;
            // A change in Catedral.Lang.Version clears all cached texts, so texts built in the old
            // language are not returned.
            if (_idleTextsVersion != Catedral.Lang.Version)
            {
                IdleTexts.Clear();
                _idleTextsVersion = Catedral.Lang.Version;
            }
            // Packs reason, arg and arg2 into one int. Reason 8 with arg 3 and arg2 1 gives (8 <<
            // 16) | (3 << 8) | 1 = 525057, so each argument pair is cached separately.
            int key = (byte)reason << 16 | arg << 8 | arg2;
            if (IdleTexts.TryGetValue(key, out string cached)) return cached;
            string text;
            switch (reason)
            {
                case IdleReason.SellerNoForge:
                    text = Catedral.Lang.T("não encontrei a Forja", "I can't find the Forge");
                    break;
                case IdleReason.SellerForgeMaxed:
                    text = Catedral.Lang.T("a Forja está no nível máximo", "the Forge is at max level");
                    break;
                case IdleReason.SellerNoPath:
                    text = Catedral.Lang.T("sem caminho até a Forja", "no path to the Forge");
                    break;
                case IdleReason.SellerStashFull:
                    text = Catedral.Lang.T("o baú está cheio para devolver os minérios", "no room in the gnome chest to put the ore back");
                    break;
                case IdleReason.SellerNoOreMarked:
                    text = Catedral.Lang.T("nenhum minério marcado", "no ore marked");
                    break;
                case IdleReason.SellerNoOreInStash:
                    text = Catedral.Lang.T("nenhum minério selecionado no baú", "no ore marked in the gnome chest");
                    break;
                case IdleReason.SellerNoTier:
                    text = Catedral.Lang.T("nenhum minério está liberado para venda", "no ore is unlocked for selling");
                    break;
                case IdleReason.SellerForgeLevel:
                    // Builds the only text that uses the arguments: arg is the forge level and
                    // arg2 is cast to Rarity for its name in the same language.
                    text = Catedral.Lang.Pt
                        ? string.Format("a Forja precisa chegar ao nível {0} para eu vender minério {1}", arg, PixelArt.RarityName((Rarity)arg2, true))
                        : string.Format("the Forge must reach level {0} for me to sell {1} ore", arg, PixelArt.RarityName((Rarity)arg2, false));
                    break;
                case IdleReason.RunnerNoChestMarked:
                    text = Catedral.Lang.T("nenhum baú marcado", "no chest marked");
                    break;
                // Every reason not listed above, including any new one, gets the "rarities above
                // my level" text.
                default:
                    text = Catedral.Lang.T("as raridades marcadas estão acima do meu nível", "the marked rarities are above my level");
                    break;
            }
            // The cache is bounded by clearing it entirely once it holds more than 128 entries,
            // before storing the new text.
            if (IdleTexts.Count > 128) IdleTexts.Clear();
            IdleTexts[key] = text;
            return text;
        }
    }
}
