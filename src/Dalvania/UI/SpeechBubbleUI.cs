using System.Collections;
using TMPro;
using UnityEngine;

namespace Dalvania.UI
{
    /// <summary>
    /// Speech bubble over the nurse or the patient: shows a line and hides it after a duration.
    /// </summary>
    public class SpeechBubbleUI : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Bubble root shown while a line is up. A child of this object, so this stays active.")]
        [SerializeField] private GameObject panel;
        [SerializeField] private TextMeshProUGUI text;

        private Coroutine _hideRoutine;

        /// <summary>Shows the line; when duration is above 0 it hides after that many seconds.</summary>
        public void ShowText(string line, float duration)
        {
            StopHideRoutine();

            if (text != null)
            {
                text.text = line;
            }

            if (panel != null)
            {
                panel.SetActive(true);
            }

            if (duration > 0f)
            {
                _hideRoutine = StartCoroutine(HideAfter(duration));
            }
        }

        public void Hide()
        {
            StopHideRoutine();

            if (panel != null)
            {
                panel.SetActive(false);
            }
        }

        private IEnumerator HideAfter(float duration)
        {
            yield return new WaitForSeconds(duration);
            _hideRoutine = null;
            Hide();
        }

        private void StopHideRoutine()
        {
            if (_hideRoutine != null)
            {
                StopCoroutine(_hideRoutine);
                _hideRoutine = null;
            }
        }
    }
}
