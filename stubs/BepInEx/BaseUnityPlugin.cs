// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour with its own log source.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // Set here, before Awake runs, as the plug-in's Awake logs through it.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
        }
    }
}
