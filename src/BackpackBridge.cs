using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Gnomes
{
  // Liga os gnomos a MOCHILA do Backpack (API em cada peer; o mod do host e o mod do cliente carregam a
  // propria copia). O Gnomes nunca referencia o Backpack.dll em tempo de compilacao: reflexao por NOME DE
  // TIPO, resolvido so quando ele esta instalado. Sem Backpack, tudo silencioso.
  internal static class BackpackBridge
  {
    /// <summary>
    /// Looked up by full name in every loaded assembly; if Backpack renames it, the bridge just
    /// keeps finding nothing.
    /// </summary>
    private const string ApiTypeName = "Backpack.BackpackApi";
    /// <summary>
    /// Must equal Backpack's public static int Version exactly; a missing field or any other value
    /// turns the bridge off for the session.
    /// </summary>
    private const int ApiVersion = 1;
    private const float RetrySeconds = 10f;

    private static bool _ready, _failed;
    private static float _nextTry;
    /// <summary>
    /// Tuple element names are not part of the runtime type, so these unnamed lists match the named
    /// ones in the public methods.
    /// </summary>
    private static Func<FirstPersonController, List<(int, string, int)>, bool> _hostItems;
    private static Func<FirstPersonController, int, string, int, bool> _hostRemove;
    private static Func<List<(int, string, int)>, bool> _localItems;

    // +1 a cada mudanca da mochila LOCAL (LocalChanged do Backpack).
    public static int LocalVersion { get; private set; }

    /// <summary>
    /// Reading either property runs Resolve, so polling it is enough to pick up a Backpack that
    /// loads late.
    /// </summary>
    public static bool HostReady { get { Resolve(); return _hostItems != null && _hostRemove != null; } }
    public static bool LocalReady { get { Resolve(); return _localItems != null; } }

    // Mochila do jogador — lida pelo HOST (a mochila dele mora no Backpack do host). Retorna false quando o
    // Backpack nao esta disponivel ou deu erro (com a lista vazia). Nunca leva excecao.
    public static bool TryGetItems(FirstPersonController player, List<(int slot, string itemId, int count)> into)
    {
      if (into == null) return false;
      // Cleared before any check so every false return leaves the list empty.
      into.Clear();
      Resolve();
      if (_hostItems == null || player == null) return false;
      try { return _hostItems(player, into); }
      catch (Exception ex) { into.Clear(); LogOnce("TryGetItems", ex); return false; }
    }

    // So o host consome: o servidor autoritativo remove os itens do backpack do dono.
    public static bool TryRemove(FirstPersonController player, int slot, string itemId, int count)
    {
      Resolve();
      if (_hostRemove == null || player == null || string.IsNullOrEmpty(itemId) || count <= 0) return false;
      try { return _hostRemove(player, slot, itemId, count); }
      catch (Exception ex) { LogOnce("TryRemove", ex); return false; }
    }

    // Mochila do jogador LOCAL.
    public static bool TryGetLocalItems(List<(int slot, string itemId, int count)> into)
    {
      if (into == null) return false;
      into.Clear();
      Resolve();
      if (_localItems == null) return false;
      try { return _localItems(into); }
      catch (Exception ex) { into.Clear(); LogOnce("TryGetLocalItems", ex); return false; }
    }

    // ---------------------------------------------------------------- internos

    private static void Resolve()
    {
      // _ready and _failed are final: once either is set, reflection never runs again. _nextTry
      // starts at zero, so the first call tries at once.
      if (_ready || _failed || Time.unscaledTime < _nextTry) return;
      _nextTry = Time.unscaledTime + RetrySeconds; // tambem espaca as tentativas que falham
      try
      {
        var api = FindApi();
        if (api == null) return; // Backpack nao (ainda) instalado: tenta de novo depois de RetrySeconds

        var vf = api.GetField("Version", BindingFlags.Public | BindingFlags.Static);
        object version = vf != null && vf.FieldType == typeof(int) ? vf.GetValue(null) : null;
        if (!(version is int v) || v != ApiVersion)
        {
          _failed = true; // versao diferente: os metodos abaixo podem mudar de formato — melhor desligar
          Plugin.Log.LogWarning("Gnomes: o Backpack instalado tem outra versão da API (" + version + ", esperada " + ApiVersion + "); " +
                                "a fada não vende as armas da mochila.");
          return;
        }

        _hostItems = Bind<Func<FirstPersonController, List<(int, string, int)>, bool>>(api, "TryGetItems", typeof(FirstPersonController), typeof(List<(int, string, int)>));
        _hostRemove = Bind<Func<FirstPersonController, int, string, int, bool>>(api, "TryRemove", typeof(FirstPersonController), typeof(int), typeof(string), typeof(int));
        _localItems = Bind<Func<List<(int, string, int)>, bool>>(api, "TryGetLocalItems", typeof(List<(int, string, int)>));
        if (_hostItems == null || _hostRemove == null || _localItems == null)
        {
          // All or nothing: a partial binding is dropped so HostReady and LocalReady never report
          // half an API.
          _hostItems = null; _hostRemove = null; _localItems = null; _failed = true;
          Plugin.Log.LogWarning("Gnomes: o Backpack instalado tem a API com outro formato; a fada não vende as armas da mochila.");
          return;
        }

        // Evento de mudanca da mochila local. Opcional: sem ele os metodos de items ainda funcionam.
        var ev = api.GetEvent("LocalChanged", BindingFlags.Public | BindingFlags.Static);
        if (ev != null && ev.EventHandlerType == typeof(Action))
          ev.AddEventHandler(null, (Action)OnLocalChanged);

        // Set only after the event is hooked; since Resolve stops once ready, the handler is added
        // a single time.
        _ready = true;
        Plugin.Log.LogInfo("Gnomes: mochila do Backpack encontrada; a fada compra as armas guardadas nela.");
      }
      catch (Exception ex)
      {
        // Unlike a missing API, an exception here is not retried.
        _failed = true;
        Plugin.Log.LogWarning("Gnomes: não deu para usar a mochila do Backpack: " + ex.Message);
      }
    }

    // Procura o tipo da API em qualquer assembly carregado.
    private static Type FindApi()
    {
      var own = typeof(BackpackBridge).Assembly;
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
      {
        if (asm == own) continue;
        // An assembly whose lookup throws is skipped instead of ending the search; the first match
        // in load order wins.
        Type t; try { t = asm.GetType(ApiTypeName, false); } catch { continue; }
        if (t != null) return t;
      }
      return null;
    }

    private static T Bind<T>(Type api, string name, params Type[] parameters) where T : Delegate
    {
      var m = api.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
      if (m == null || m.ReturnType != typeof(bool)) return null;
      try { return (T)m.CreateDelegate(typeof(T)); }
      catch { return null; }
    }

    // Handler do evento da mochila local: incrementa a versao. Uma excecao nao pode
    // cair dentro do Backpack, que e quem dispara o evento.
    private static void OnLocalChanged()
    {
      try { LocalVersion++; }
      catch (Exception ex) { LogOnce("LocalChanged", ex); }
    }

    // Uma mensagem por RetrySeconds, para nao encher o log.
    private static void LogOnce(string what, Exception ex)
    {
      // One timer for all callers: a second error within 10 seconds is dropped even when it comes
      // from a different method.
      if (Time.unscaledTime < _nextLog) return;
      _nextLog = Time.unscaledTime + RetrySeconds;
      Plugin.Log.LogWarning("Gnomes: erro na mochila do Backpack (" + what + "): " + ex.Message);
    }
    private static float _nextLog;
  }
}
