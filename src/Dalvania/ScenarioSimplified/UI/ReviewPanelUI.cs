/*
 * Drives a two-page end-of-quiz panel. ShowResult stores three caller callbacks, fills the score
 * text and star images from an MCQResult, and opens the Result page. ShowRemarks then rebuilds one
 * recap row per answer record under the scroll content and opens the Remarks page. The three
 * buttons are wired once in Awake to private handlers that invoke whichever callbacks the latest
 * ShowResult stored. Spawned recap rows are tracked in a list and destroyed on rebuild, on Hide
 * and on destroy.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dalvania.ScenarioSimplified.UI
{
    /// <summary>
    /// Result &amp; Remarks pages — quiz score and per-question breakdown.
    /// </summary>
    public class ReviewPanelUI : MonoBehaviour
    {
        [Header("Pages")]
        [Tooltip("Root of the Result / Score page")]
        [SerializeField] private GameObject resultPage;
        [Tooltip("Root of the Remarks page")]
        [SerializeField] private GameObject remarksPage;

        [Header("Result")]
        [Tooltip("Shows percentage only, e.g. 75%")]
        [SerializeField] private TextMeshProUGUI scoreText;
        [Tooltip("Shows Questions Correct X/Y")]
        [SerializeField] private TextMeshProUGUI questionsCorrectText;
        [SerializeField] private TextMeshProUGUI gradeText;
        [Tooltip("Five star Images left-to-right. Earned stars are shown; the rest are hidden.")]
        [SerializeField] private Image[] starImages;
        [SerializeField] private Button resultContinueButton;

        [Header("Remarks")]
        [Tooltip("Optional title on the Remarks page (e.g. Question Review)")]
        [SerializeField] private TextMeshProUGUI remarksTitleText;
        [SerializeField] private ScrollRect remarksScrollRect;
        [Tooltip("Scroll content root — needs Vertical Layout Group + Content Size Fitter (Vertical Preferred)")]
        [SerializeField] private Transform remarksContent;
        [SerializeField] private QuestionRecapUI questionRecapPrefab;
        [SerializeField] private Button remarksPreviousButton;
        [SerializeField] private Button remarksContinueButton;

        /// <summary>
        /// Holds every recap instantiated by BuildRecaps so ClearRecaps can destroy them, keeping
        /// rows from piling up across repeated ShowRemarks calls.
        /// </summary>
        private readonly List<QuestionRecapUI> _spawnedRecaps = new List<QuestionRecapUI>();

        /// <summary>
        /// These three callbacks are set by ShowResult and read by the button handlers; until
        /// ShowResult runs they are null and a click does nothing.
        /// </summary>
        private System.Action _onResultContinue;
        private System.Action _onRemarksPrevious;
        private System.Action _onRemarksContinue;

        private void Awake()
        {
            // Buttons are bound to private handler methods instead of the callbacks themselves, so
            // a later ShowResult can swap callbacks without re-registering listeners, and
            // OnDestroy can remove the same method groups.
            if (resultContinueButton != null)
            {
                resultContinueButton.onClick.AddListener(HandleResultContinue);
            }

            if (remarksPreviousButton != null)
            {
                remarksPreviousButton.onClick.AddListener(HandleRemarksPrevious);
            }

            if (remarksContinueButton != null)
            {
                remarksContinueButton.onClick.AddListener(HandleRemarksContinue);
            }
        }

        private void OnDestroy()
        {
            if (resultContinueButton != null)
            {
                resultContinueButton.onClick.RemoveListener(HandleResultContinue);
            }

            if (remarksPreviousButton != null)
            {
                remarksPreviousButton.onClick.RemoveListener(HandleRemarksPrevious);
            }

            if (remarksContinueButton != null)
            {
                remarksContinueButton.onClick.RemoveListener(HandleRemarksContinue);
            }

            ClearRecaps();
        }

        /// <summary>
        /// Shows the panel, fills the score fields and switches to the Result page.
        /// </summary>
        public void ShowResult(MCQResult result, System.Action onResultContinue, System.Action onRemarksPrevious, System.Action onRemarksContinue)
        {
            _onResultContinue = onResultContinue;
            _onRemarksPrevious = onRemarksPrevious;
            _onRemarksContinue = onRemarksContinue;
            gameObject.SetActive(true);

            // With zero questions asked there is no meaningful score, so the percentage shows
            // "N/A" and the correct-count text is blanked.
            bool hasScore = result.TotalAsked > 0;

            if (scoreText != null)
            {
                scoreText.text = hasScore ? result.PercentDisplay : "N/A";
            }

            if (questionsCorrectText != null)
            {
                questionsCorrectText.text = hasScore ? result.QuestionsCorrectDisplay : string.Empty;
            }

            if (gradeText != null)
            {
                // The grade label is always cleared and hidden, whatever the result.
                gradeText.text = string.Empty;
                gradeText.gameObject.SetActive(false);
            }

            ApplyStarRating(result.StarCount);

            ShowResultPage();
        }

        private void ApplyStarRating(int starCount)
        {
            if (starImages == null)
            {
                return;
            }

            // Star i is shown only when i < starCount: with five images and a count of 3, indices
            // 0 to 2 show and 3 to 4 hide. A count of 0 or less hides all, and a count above the
            // array length shows all; null slots are skipped.
            for (int i = 0; i < starImages.Length; i++)
            {
                if (starImages[i] == null)
                {
                    continue;
                }

                starImages[i].gameObject.SetActive(i < starCount);
            }
        }

        /// <summary>
        /// Builds the answer recap and switches to the Remarks page.
        /// </summary>
        public void ShowRemarks(IList<MCQAnswerRecord> answers)
        {
            if (remarksTitleText != null)
            {
                // Overwrites any title set in the inspector with a fixed string each time.
                remarksTitleText.text = "Feedback";
            }

            BuildRecaps(answers);
            ShowRemarksPage();
        }

        public void ShowResultPage()
        {
            if (resultPage != null)
            {
                resultPage.SetActive(true);
            }

            if (remarksPage != null)
            {
                remarksPage.SetActive(false);
            }
        }

        public void ShowRemarksPage()
        {
            if (resultPage != null)
            {
                resultPage.SetActive(false);
            }

            if (remarksPage != null)
            {
                remarksPage.SetActive(true);
            }

            // Forces a layout pass so the content size fitter has measured freshly spawned rows
            // before the scroll position is reset; otherwise the reset would apply to the old
            // content height.
            Canvas.ForceUpdateCanvases();

            if (remarksScrollRect != null)
            {
                // In ScrollRect a vertical normalized position of 1 is the top, so the list always
                // opens at its first row.
                remarksScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        public void Hide()
        {
            // Rows are destroyed before the panel is deactivated, so a later ShowRemarks starts
            // from an empty list.
            ClearRecaps();
            gameObject.SetActive(false);
        }

        private void BuildRecaps(IList<MCQAnswerRecord> answers)
        {
            // Clearing runs before the null checks, so a call with null answers or a missing
            // prefab leaves the list empty rather than showing the previous rows.
            ClearRecaps();

            if (answers == null || remarksContent == null || questionRecapPrefab == null)
            {
                return;
            }

            int visibleIndex = 0;
            for (int i = 0; i < answers.Count; i++)
            {
                QuestionRecapUI recap = Instantiate(questionRecapPrefab, remarksContent);
                MCQAnswerRecord record = answers[i];
                // Results-only records get number 0 and don't advance the counter; records
                // [normal, results-only, normal] are numbered 1, 0, 2.
                int questionNumber = record.IsResultsOnly ? 0 : ++visibleIndex;
                recap.Setup(record, questionNumber, false);
                _spawnedRecaps.Add(recap);
            }
        }

        private void ClearRecaps()
        {
            for (int i = 0; i < _spawnedRecaps.Count; i++)
            {
                QuestionRecapUI recap = _spawnedRecaps[i];
                // Rows already destroyed elsewhere compare equal to null under Unity's object
                // rules and are skipped.
                if (recap == null)
                {
                    continue;
                }

                Destroy(recap.gameObject);
            }

            // Emptied even though Destroy takes effect at the end of the frame, so no stale
            // references stay tracked.
            _spawnedRecaps.Clear();
        }

        private void HandleResultContinue()
        {
            _onResultContinue?.Invoke();
        }

        private void HandleRemarksPrevious()
        {
            _onRemarksPrevious?.Invoke();
        }

        private void HandleRemarksContinue()
        {
            _onRemarksContinue?.Invoke();
        }
    }
}
