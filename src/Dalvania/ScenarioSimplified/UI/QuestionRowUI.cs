/*
 * Renders one clickable question entry in a list and reports clicks to the callback given in
 * Initialize as a (tabIndex, questionIndex) pair. Once marked answered, the row is greyed, struck
 * through and no longer clickable.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dalvania.ScenarioSimplified.UI
{
    public class QuestionRowUI : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI questionText;
        [SerializeField] private Button button;
        [SerializeField] private Image background;

        [Header("Colors")]
        [SerializeField] private Color availableColor = new Color(0.2f, 0.25f, 0.35f, 1f);
        [SerializeField] private Color answeredColor = new Color(0.15f, 0.15f, 0.15f, 0.6f);
        [SerializeField] private Color availableTextColor = Color.white;
        [SerializeField] private Color answeredTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        [Tooltip("Text color when this row is the selected answer (MCQ). Set in the Inspector.")]
        [SerializeField] private Color selectedColor = new Color(0.1f, 0.45f, 0.85f, 1f);

        public Color SelectedColor => selectedColor;

        private int _tabIndex;
        private int _questionIndex;
        private Action<int, int> _onClick;
        private bool _isAnswered;

        /// <summary>
        /// Stores the indices and callback that HandleClick reports, then applies the answered look
        /// through SetAnswered.
        /// </summary>
        public void Initialize(int tabIndex, int questionIndex, string text, bool isAnswered, Action<int, int> onClick)
        {
            _tabIndex = tabIndex;
            _questionIndex = questionIndex;
            _onClick = onClick;

            if (questionText != null)
            {
                questionText.text = text;
            }

            if (button != null)
            {
                button.onClick.AddListener(HandleClick);
            }

            SetAnswered(isAnswered);
        }

        /// <summary>
        /// Can be called again later; answered disables the button and switches to the grey colors
        /// with strikethrough, unanswered restores the normal look.
        /// </summary>
        public void SetAnswered(bool answered)
        {
            _isAnswered = answered;

            if (button != null)
            {
                button.interactable = !answered;
            }

            if (background != null)
            {
                background.color = answered ? answeredColor : availableColor;
            }

            if (questionText != null)
            {
                questionText.color = answered ? answeredTextColor : availableTextColor;
                questionText.fontStyle = answered ? FontStyles.Strikethrough : FontStyles.Normal;
            }
        }

        private void HandleClick()
        {
            // Answered rows stay silent here even if a click arrives while the button is still
            // interactable.
            if (_isAnswered)
            {
                return;
            }

            // A null callback makes clicks do nothing.
            _onClick?.Invoke(_tabIndex, _questionIndex);
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClick);
            }
        }
    }
}
