/*
 * Entry point loaded by BepInEx. Awake stores the logger, initializes the filters, registers the
 * network serializers and applies every Harmony patch in the assembly. It then attaches the
 * director plus the window, HUD and visual effect components to the plugin's own GameObject.
 * OnDestroy flushes pending filter patterns and removes the patches made under the same Harmony
 * id.
 */
using BepInEx;
using BepInEx.Logging;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.UI;
using Gnomes.World;
using HarmonyLib;
using Mirror;

namespace Gnomes
{
  // Mod de TODOS (host e clientes precisam ter).
  [BepInPlugin("tordania.stonewards.gnomes", "Gnomes", "0.7.0")]
  public partial class Plugin : BaseUnityPlugin
  {
    internal static ManualLogSource Log;
    internal const string VoxelShader = "";
    private Harmony _harmony;

    private void Awake()
    {
      // Set first so the steps and components below can write to Plugin.Log.
      Log = Logger;
      GnomeFilters.Init();
      GnomeNet.RegisterSerializers();
      _harmony = new Harmony("tordania.stonewards.gnomes");
      // PatchAll applies every Harmony-attributed patch class in this assembly under this id.
      _harmony.PatchAll();
      // Diretor so faz algo no servidor (e no host).
      gameObject.AddComponent<GnomeDirector>();
      gameObject.AddComponent<StashWindow>();
      gameObject.AddComponent<ShopWindow>();
      gameObject.AddComponent<GnomeHud>();
      gameObject.AddComponent<DialogWindow>();
      gameObject.AddComponent<InputGuard>();
      gameObject.AddComponent<HudCandyCounter>();
      gameObject.AddComponent<GnomeMarkers>();
      gameObject.AddComponent<FairyQuest>();
      gameObject.AddComponent<GnomeLevelFx>();
      gameObject.AddComponent<GnomeSummonFx>();
      gameObject.AddComponent<GnomeHornFx>();
      gameObject.AddComponent<GnomeFuryFx>();
      gameObject.AddComponent<KingShieldFx>();
      gameObject.AddComponent<FairyFireflies>();
      gameObject.AddComponent<FairyGarden>();
      gameObject.AddComponent<MossCarpet>();
      gameObject.AddComponent<CarriedChestVisual>();
      gameObject.AddComponent<GnomePotionVisual>();
      gameObject.AddComponent<GnomeCombatFx>();
      gameObject.AddComponent<GnomeDigFx>();
      gameObject.AddComponent<PlayerPassThrough>();
      Log.LogInfo("Gnomes v0.7.0 carregado. Todos os jogadores precisam ter o mod.");
    }

    private void OnDestroy()
    {
      GnomeFilters.FlushPending(); // nao perde padroes pendentes se o mod for descarregado
      // Null-conditional in case Awake never created the instance; UnpatchSelf removes only the
      // patches made under this id.
      _harmony?.UnpatchSelf();
    }
  }
}
