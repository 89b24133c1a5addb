// Stand-in for Unity's physics queries, camera rays and input: rays are tested against BoxCollider
// boxes (axis-aligned, rotation ignored); the input state is set by the host for one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public struct LayerMask
    {
        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                // Unity also offsets the box by its center and scales it by the object's scale;
                // here only position and size count.
                Vector3 c = box.transform.position;
                Vector3 h = box.size * 0.5f;
                if (!Slab(ray.origin.x, ray.direction.x, c.x - h.x, c.x + h.x, out float n0, out float f0)) continue;
                if (!Slab(ray.origin.y, ray.direction.y, c.y - h.y, c.y + h.y, out float n1, out float f1)) continue;
                if (!Slab(ray.origin.z, ray.direction.z, c.z - h.z, c.z + h.z, out float n2, out float f2)) continue;
                // With near clamped to 0, a box containing the ray origin is hit at distance 0;
                // Unity's Raycast skips colliders the ray starts inside.
                float near = Math.Max(0f, Math.Max(n0, Math.Max(n1, n2)));
                float far = Math.Min(f0, Math.Min(f1, f2));
                if (near > far || near > maxDistance || (found && near >= hitInfo.distance)) continue;
                found = true;
                hitInfo = new RaycastHit { collider = box, distance = near };
            }
            return found;
        }

        private static bool Slab(float origin, float dir, float min, float max, out float near, out float far)
        {
            if (Math.Abs(dir) < 1e-8f)
            {
                near = float.NegativeInfinity;
                far = float.PositiveInfinity;
                return origin >= min && origin <= max;
            }
            float a = (min - origin) / dir;
            float b = (max - origin) / dir;
            near = Math.Min(a, b);
            far = Math.Max(a, b);
            return true;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        /// <summary>The first camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        public Ray ViewportPointToRay(Vector3 viewport)
        {
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float aspect = pixelWidth / (float)pixelHeight;
            var local = new Vector3((2f * viewport.x - 1f) * tan * aspect, (2f * viewport.y - 1f) * tan, 1f);
            // The ray starts at the camera position; Unity's starts on the near clipping plane.
            return new Ray(transform.position, transform.rotation * local);
        }

        public Ray ScreenPointToRay(Vector3 screen) =>
            ViewportPointToRay(new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, 0f));
    }

    public enum TouchPhase { Began }

    public struct Touch
    {
        public Vector2 position;
        public TouchPhase phase;
    }

    public static class Input
    {
        private static bool s_MouseDown;
        private static readonly List<Touch> s_Touches = new List<Touch>();

        public static Vector3 mousePosition { get; private set; }

        public static int touchCount => s_Touches.Count;

        /// <summary>
        /// Only button 0 can be down here; Unity also reports other buttons.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && s_MouseDown;

        public static Touch GetTouch(int index) => s_Touches[index];

        /// <summary>Host side: a left click at a screen point during the next frame.</summary>
        internal static void SetMouseClick(Vector3 position)
        {
            mousePosition = position;
            s_MouseDown = true;
        }

        internal static void EndFrame()
        {
            s_MouseDown = false;
            s_Touches.Clear();
        }
    }
}
