// Stand-in for Unity's ParticleSystem (UnityEngine): keeps its settings and play state; no particles are simulated.
namespace UnityEngine
{
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public class ParticleSystem : Component
    {
        private ParticleSystemStopAction _stopAction;

        public bool isPlaying { get; private set; }

        // Like Unity's modules: a small struct that reads and writes the system it came from.
        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public ParticleSystemStopAction stopAction
            {
                get => _system._stopAction;
                set => _system._stopAction = value;
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren)) system.isPlaying = true;
        }

        // With no particles alive, a stopped system is finished at once, so its stop action runs now.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (!system.isPlaying) continue;
                system.isPlaying = false;
                if (system._stopAction == ParticleSystemStopAction.Disable) system.gameObject.SetActive(false);
                else if (system._stopAction == ParticleSystemStopAction.Destroy) Destroy(system.gameObject);
            }
        }

        // No particles are simulated, so there are none to remove.
        public void Clear(bool withChildren)
        {
        }

        private ParticleSystem[] Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}
