// Stand-in for Unity's batched raycasts (UnityEngine.RaycastCommand, Unity.Jobs, Unity.Collections, Unity.Mathematics): batches run at once.
namespace UnityEngine
{
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public QueryParameters queryParameters;
        public float distance;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>Runs every command now. Command k writes its nearest maxHits hits from index k * maxHits;
        /// unused slots have a null collider.</summary>
        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<RaycastCommand> commands,
            Unity.Collections.NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits, Unity.Jobs.JobHandle dependsOn = default)
        {
            // minCommandsPerJob and dependsOn are ignored. Every command runs on the calling
            // thread before this returns, while in Unity the results are filled only once the
            // returned handle completes.
            Collider[] all = Physics.All();
            for (int k = 0; k < commands.Length; k++)
            {
                RaycastCommand c = commands[k];
                var hits = Physics.Sweep(all, c.from, c.from, 0f, c.direction, c.distance, c.queryParameters.layerMask,
                    c.queryParameters.hitTriggers);
                hits.Sort((a, b) => a.distance.CompareTo(b.distance));
                for (int h = 0; h < maxHits; h++) results[k * maxHits + h] = h < hits.Count ? hits[h] : default;
            }
            return default;
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>Jobs here finish when scheduled.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }

        public static void ScheduleBatchedJobs()
        {
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent = 4
    }

    /// <summary>A managed array behind the native-array face; copies share it, as in Unity.</summary>
    public struct NativeArray<T> where T : struct
    {
        private T[] _items;

        public NativeArray(int length, Allocator allocator)
        {
            _items = new T[length];
        }

        public int Length => _items.Length;
        public bool IsCreated => _items != null;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Dispose()
        {
            // Only this copy loses the array, and other copies keep reading it, unlike Unity,
            // where Dispose frees the memory behind every copy.
            _items = null;
        }
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;

        public float3(float v)
        {
            x = y = z = v;
        }

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
