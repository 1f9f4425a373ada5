// Stand-in for Unity's UnityEngine.SceneManagement, UnityEngine.Events and UnityEngine.Localization.Settings: one active scene plus DontDestroyOnLoad.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public string name => handle == SceneManager.ActiveHandle ? SceneManager.ActiveName
            : handle == SceneManager.DontDestroyOnLoadHandle ? "DontDestroyOnLoad" : null;
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal const int ActiveHandle = 1, DontDestroyOnLoadHandle = 2;
        // The level's name (the host may set it).
        public static string ActiveName { get; set; } = "Level";

        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            // The target scene is not checked, so a default Scene with handle 0 is accepted here,
            // unlike Unity, which throws an ArgumentException for an invalid scene.
            go.sceneHandle = scene.handle;
        }
    }
}

namespace UnityEngine.Events
{
    // FairyQuest imports this namespace; this is the one type it would use.
    public delegate void UnityAction();
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizationSettings : ScriptableObject { }
}
