using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Dalvania.ScenarioSimplified.UI
{
    /// <summary>
    /// Reusable choice row for multiple-choice questions.
    /// Assign the root prefab (with Button) and drag your existing text object into labelText (or leave null to auto-find a child TMP).
    /// Caller wires up its own handler to Button.onClick.
    /// </summary>
    public class MCQChoiceRowUI : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI labelText;
        [SerializeField] private Button button;

        [Header("Colors")]
        [Tooltip("Text color when this option is selected. Set in the Inspector.")]
        [SerializeField] private Color selectedColor = new Color(0.1f, 0.45f, 0.85f, 1f); // distinct blue highlight
        [SerializeField] private Color defaultColor = Color.black;

        /// <summary>
        /// Falls back to a lookup on this object when the field is unassigned, so callers can wire
        /// onClick before Awake has run; the lookup can still yield null if no Button is present.
        /// </summary>
        public Button Button => button != null ? button : GetComponent<Button>();

        /// <summary>Text color used when this option is selected. Defaults to a distinct blue so it is easy to see; adjust in Inspector.</summary>
        public Color SelectedColor => selectedColor;

        private void Awake()
        {
            if (labelText == null)
                labelText = GetComponentInChildren<TextMeshProUGUI>(true);

            if (button == null)
                button = GetComponent<Button>();
        }

        /// <summary>
        /// Set show label text; optional left alignment so text is flush to the left padding.
        /// </summary>
        public void SetLabel(string text, bool leftAlign = false)
        {
            // Repeats the Awake lookup because SetLabel may be called before Awake, such as right
            // after instantiating an inactive prefab; the true argument also searches inactive
            // children.
            if (labelText == null)
                labelText = GetComponentInChildren<TextMeshProUGUI>(true);

            if (labelText != null)
            {
                labelText.text = text;
                // Alignment is only ever set to left here, never reset, so a reused row keeps its
                // left alignment.
                if (leftAlign)
                    labelText.alignment = TextAlignmentOptions.MidlineLeft;
            }
            // Every new label starts unselected, which clears any highlight left from earlier use
            // of the row.
            SetSelected(false);
        }

        /// <summary>Set label color for this row only: default or selected (blue).</summary>
        public void SetSelected(bool selected)
        {
            if (labelText == null)
                labelText = GetComponentInChildren<TextMeshProUGUI>(true);

            if (labelText != null)
                labelText.color = selected ? selectedColor : defaultColor;
        }
    }
}
