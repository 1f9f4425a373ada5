// Stand-in for Unity's Camera and GeometryUtility (UnityEngine): a real perspective/orthographic projection onto Screen.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float? _aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }
        /// <summary>
        /// This is always the full screen here. Unity's gives the width of the camera's pixel rect,
        /// which shrinks with its viewport rect or follows a target texture.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Half extents of the view at distance 1 (perspective) or absolute (orthographic).
        private Vector2 HalfExtents(float distance)
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;
            return new Vector2(h * aspect, h);
        }

        // Viewport: x, y in [0, 1] from the bottom-left; z = distance along the camera's forward.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtents(local.z);
            if (orthographic) half = HalfExtents(1f);
            return new Vector3(0.5f + 0.5f * local.x / half.x, 0.5f + 0.5f * local.y / half.y, local.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtents(position.z);
            var local = new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point into the view volume.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            // No length check here, unlike Unity, which throws an ArgumentException unless the
            // array holds exactly six planes. A shorter array throws an IndexOutOfRangeException
            // at the first missing slot, and a longer one keeps its extra entries.
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            Vector3 nearC = p + f * camera.nearClipPlane, farC = p + f * camera.farClipPlane;
            Vector3 bl = camera.ViewportToWorldPoint(new Vector3(0f, 0f, 1f)) - p;
            Vector3 tr = camera.ViewportToWorldPoint(new Vector3(1f, 1f, 1f)) - p;
            if (camera.orthographic)
            {
                Vector3 half = (tr - bl) * 0.5f;
                float hx = Vector3.Dot(half, r), hy = Vector3.Dot(half, u);
                planes[0] = new Plane(r, p - r * hx); planes[1] = new Plane(-r, p + r * hx);
                planes[2] = new Plane(u, p - u * hy); planes[3] = new Plane(-u, p + u * hy);
            }
            else
            {
                Vector3 br = camera.ViewportToWorldPoint(new Vector3(1f, 0f, 1f)) - p;
                Vector3 tl = camera.ViewportToWorldPoint(new Vector3(0f, 1f, 1f)) - p;
                planes[0] = new Plane(Vector3.Cross(tl, bl).normalized, p); planes[1] = new Plane(Vector3.Cross(br, tr).normalized, p);
                planes[2] = new Plane(Vector3.Cross(bl, br).normalized, p); planes[3] = new Plane(Vector3.Cross(tr, tl).normalized, p);
            }
            planes[4] = new Plane(f, nearC);
            planes[5] = new Plane(-f, farC);
        }
    }
}
