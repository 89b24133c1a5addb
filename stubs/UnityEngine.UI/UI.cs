// Stand-in for Unity's UI package (UnityEngine.UI) and EventSystems: controls keep their state and
// raise their events; layout and drawing calls are plain (state only).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public bool raycastTarget = true;

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }

        [SerializeField] private bool m_Interactable = true;
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }
    }

    public class Toggle : Selectable
    {
        [SerializeField] private bool m_IsOn;

        /// <summary>
        /// Setting isOn only stores the value here; Unity's Toggle also raises its onValueChanged
        /// event, which this stub does not have.
        /// </summary>
        public bool isOn
        {
            get => m_IsOn;
            set => m_IsOn = value;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_Value;
        public float minValue;
        public float maxValue = 1f;
        public SliderEvent onValueChanged = new SliderEvent();

        public float value
        {
            get => m_Value;
            set
            {
                float clamped = System.Math.Clamp(value, minValue, maxValue);
                if (m_Value == clamped) return;
                m_Value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition = 1f;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1f;
        public float preferredHeight = -1f;
        public float preferredWidth = -1f;
        public float flexibleWidth = -1f;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public float spacing;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty here, so no layout is computed; Unity rebuilds the layout of the root and its
        /// children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position;
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
