// Stand-in for the Unity engine (not the engine): the camera, its projection and screen mapping.
namespace UnityEngine
{
    [System.Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public class Camera : Behaviour
    {
        private Rect viewport = new Rect(0f, 0f, 1f, 1f);
        private float aspectOverride = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }

        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.enabled && camera.gameObject.tag == "MainCamera") return camera;
                }
                return null;
            }
        }

        private Vector2 TargetSize
        {
            get
            {
                if (targetTexture != null) return new Vector2(targetTexture.width, targetTexture.height);
                return new Vector2(Screen.width, Screen.height);
            }
        }

        public Rect pixelRect
        {
            get
            {
                Vector2 size = TargetSize;
                return new Rect(viewport.x * size.x, viewport.y * size.y, viewport.width * size.x, viewport.height * size.y);
            }
            set
            {
                Vector2 size = TargetSize;
                viewport = new Rect(value.x / size.x, value.y / size.y, value.width / size.x, value.height / size.y);
            }
        }

        /// <summary>
        /// A positive set value overrides the pixelRect ratio, and setting zero or less restores it
        /// here, while Unity keeps a set aspect until ResetAspect is called, which this stub lacks.
        /// </summary>
        public float aspect
        {
            get
            {
                if (aspectOverride > 0f) return aspectOverride;
                Rect rect = pixelRect;
                return rect.height > 0f ? rect.width / rect.height : 1f;
            }
            set { aspectOverride = value; }
        }

        private Vector2 HalfExtentsAt(float depth)
        {
            float halfHeight = orthographic ? orthographicSize : depth * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(halfHeight * aspect, halfHeight);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            Vector2 half = HalfExtentsAt(orthographic ? 1f : local.z);
            Rect rect = pixelRect;
            float x = rect.x + (local.x / half.x + 1f) * 0.5f * rect.width;
            float y = rect.y + (local.y / half.y + 1f) * 0.5f * rect.height;
            return new Vector3(x, y, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Transform t = transform;
            Rect rect = pixelRect;
            float ndcX = (position.x - rect.x) / rect.width * 2f - 1f;
            float ndcY = (position.y - rect.y) / rect.height * 2f - 1f;
            Vector2 half = HalfExtentsAt(nearClipPlane);
            Vector3 nearPoint = new Vector3(ndcX * half.x, ndcY * half.y, nearClipPlane);
            Vector3 origin = t.position + t.rotation * nearPoint;
            Vector3 direction = orthographic ? t.forward : t.rotation * nearPoint;
            return new Ray(origin, direction);
        }
    }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            return cam.WorldToScreenPoint(worldPoint);
        }
    }
}
