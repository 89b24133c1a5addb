// Stand-in for Unity's Transform and RectTransform. Positions are kept in world space only (no
// local-space math); parenting drives the active-in-hierarchy state.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        [SerializeField] private Vector3 m_Position;
        [SerializeField] private Quaternion m_Rotation = Quaternion.identity;

        public Vector3 position
        {
            get => m_Position;
            set => m_Position = value;
        }

        public Quaternion rotation
        {
            get => m_Rotation;
            set => m_Rotation = value;
        }

        public Transform parent => m_Parent;

        public int childCount => m_Children.Count;

        /// <summary>
        /// worldPositionStays is ignored and positions are world values only, so moving a parent
        /// never moves its children, as it does in Unity.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (m_Parent == newParent) return;
            bool was = gameObject.activeInHierarchy;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else World.RemoveRoot(gameObject);
            m_Parent = newParent;
            newParent.m_Children.Add(this);
            World.ActiveChanged(gameObject, was);
        }

        public void SetAsFirstSibling()
        {
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(0, this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }
}
