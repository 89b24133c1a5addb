/*
 * Shows one answered multiple-choice question as a collapsible recap row: a tappable summary line
 * that, when expanded, reveals the numbered question, its options, a correct/incorrect status line
 * and spawned feedback rows. Setup copies the record's flags into fields, builds a summary at
 * runtime if none is assigned, fills the texts, spawns table rows (for results-only records) and
 * remark blocks, then starts collapsed. Taps on the summary call SetExpanded, which toggles the
 * detail, rewrites the summary hint and forces a layout rebuild. Spawned rows are tracked in one
 * list, so each Setup and OnDestroy removes the previous batch.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dalvania.ScenarioSimplified.UI
{
    public class QuestionRecapUI : MonoBehaviour
    {
        [Header("Summary (collapsed)")]
        [Tooltip("Tappable summary row. Created at runtime if left empty.")]
        [SerializeField] private Button summaryButton;
        [SerializeField] private TextMeshProUGUI summaryText;

        [Tooltip("Optional status icon Image.")]
        [SerializeField] private Image statusIcon;

        [Tooltip("Index 0 = correct sprite, index 1 = incorrect sprite. Icon color is left unchanged.")]
        [SerializeField] private Sprite[] statusSprites;

        [Header("Detail (expanded)")]
        [Tooltip("Wraps question/options/status/feedback. If empty, those fields are toggled individually.")]
        [SerializeField] private GameObject detailRoot;
        [SerializeField] private TextMeshProUGUI recapHeaderText;
        [SerializeField] private TextMeshProUGUI questionText;
        [SerializeField] private TextMeshProUGUI optionsText;
        [SerializeField] private TextMeshProUGUI statusText;

        [Header("Status Colors")]
        [SerializeField] private Color correctColor = new Color(0.1f, 0.45f, 0.2f, 1f);
        [SerializeField] private Color incorrectColor = new Color(0.75f, 0.15f, 0.15f, 1f);
        [SerializeField] private Color resultsColor = new Color(0f, 0.51f, 1f, 1f);

        [Header("Feedback")]
        [Tooltip("Parent for spawned RemarkBlockUI rows (should have Vertical Layout Group)")]
        [SerializeField] private Transform feedbackContainer;
        [SerializeField] private RemarkBlockUI remarkBlockPrefab;

        [Header("Result Table")]
        [Tooltip("Prefab for one investigation/results table row (MCQTableRowUI).")]
        [SerializeField] private MCQTableRowUI tableRowPrefab;

        private bool _isExpanded;
        private bool _isCorrect;
        /// <summary>
        /// Results-only records hide the number, options, status text and icon, and get a results
        /// table above their remarks.
        /// </summary>
        private bool _isResultsOnly;
        private int _displayNumber;
        private bool _showRecapHeader;
        /// <summary>
        /// Set once a runtime summary has been built, so repeated Setup calls on a reused row add
        /// no second Summary object.
        /// </summary>
        private bool _runtimeSummaryCreated;
        /// <summary>
        /// Holds every spawned remark block and table row, all children of feedbackContainer, so
        /// ClearFeedback can destroy them as one batch.
        /// </summary>
        private readonly List<GameObject> _spawnedBlocks = new List<GameObject>();

        public bool IsExpanded => _isExpanded;

        private void Awake()
        {
            // Wiring here lets an Inspector-assigned button work before Setup; the listener is
            // removed before it is added, so Setup wiring it again does not double it.
            WireSummaryButton();
        }

        private void OnDestroy()
        {
            if (summaryButton != null)
            {
                summaryButton.onClick.RemoveListener(OnSummaryClicked);
            }

            // The spawned rows are tracked only in _spawnedBlocks, so they are destroyed here
            // along with this component.
            ClearFeedback();
        }

        public void Setup(MCQAnswerRecord record, int displayNumber, bool showRecapHeader)
        {
            var mcq = record.Mcq;
            // A record without a question hides the whole row and leaves earlier content and state
            // untouched.
            if (mcq == null)
            {
                gameObject.SetActive(false);
                return;
            }

            _isResultsOnly = record.IsResultsOnly;
            _displayNumber = displayNumber;
            _isCorrect = record.IsCorrect;
            _showRecapHeader = showRecapHeader;

            // Order matters: the summary must exist before it is wired and its text written, and
            // the fields above must be set first because RefreshSummaryText and ApplyStatusIcon
            // read them rather than the record.
            EnsureSummaryUi();
            WireSummaryButton();
            RefreshSummaryText();
            ApplyStatusIcon();

            if (recapHeaderText != null)
            {
                recapHeaderText.gameObject.SetActive(showRecapHeader && !_isResultsOnly);
                if (showRecapHeader && !_isResultsOnly)
                    recapHeaderText.text = "Recap:";
            }

            if (questionText != null)
            {
                // Results-only questions are shown unnumbered; others read like "3. What ..." for
                // displayNumber 3.
                questionText.text = _isResultsOnly ? mcq.questionText : $"{displayNumber}. {mcq.questionText}";
            }

            if (optionsText != null)
            {
                optionsText.text = _isResultsOnly ? string.Empty : BuildOptionsList(mcq.choices);
                optionsText.gameObject.SetActive(!_isResultsOnly);
            }

            if (statusText != null)
            {
                if (_isResultsOnly)
                {
                    statusText.text = string.Empty;
                    statusText.gameObject.SetActive(false);
                }
                else if (record.IsCorrect)
                {
                    statusText.gameObject.SetActive(true);
                    statusText.text = $"Correct: {mcq.CorrectAnswerText}";
                    statusText.color = correctColor;
                }
                else
                {
                    statusText.gameObject.SetActive(true);
                    // A negative index shows "Incorrect: No Answer Given", since that message is
                    // non-empty; an index outside the choice list yields an empty string, which
                    // falls back to naming the correct answer instead.
                    string selectedText = record.PlayerChoiceIndex < 0
                        ? "No Answer Given"
                        : GetChoiceText(mcq, record.PlayerChoiceIndex);

                    statusText.text = string.IsNullOrEmpty(selectedText)
                        ? $"Incorrect — Correct: {mcq.CorrectAnswerText}"
                        : $"Incorrect: {selectedText}";

                    statusText.color = incorrectColor;
                }
            }

            // Destroys rows from any earlier Setup, because this component can be set up again for
            // another record.
            ClearFeedback();

            // Results-only records get table rows first, then remarks beneath them in the same
            // container; other records get remarks only.
            if (_isResultsOnly)
            {
                BuildResultTable(mcq.GetDisplayTable());
                BuildFeedback(mcq.remarkBlocks);
            }
            else
            {
                BuildFeedback(mcq.remarkBlocks);
            }

            gameObject.SetActive(true);
            // Every Setup ends collapsed; this also applies visibility to the fields set above and
            // rebuilds the layout.
            SetExpanded(false);
        }

        /// <summary>
        /// Public so a containing list can open or close rows; the summary hint depends on the
        /// state, so it is refreshed here as well.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
            _isExpanded = expanded;
            ApplyExpandedState();
            RefreshSummaryText();
            RebuildLayout();
        }

        private void OnSummaryClicked()
        {
            SetExpanded(!_isExpanded);
        }

        private void ApplyExpandedState()
        {
            // With a detailRoot, one toggle hides everything inside it; the header is reapplied on
            // expand because Setup may have set its visibility separately.
            if (detailRoot != null)
            {
                detailRoot.SetActive(_isExpanded);
                if (_isExpanded && recapHeaderText != null)
                    recapHeaderText.gameObject.SetActive(_showRecapHeader && !_isResultsOnly);
            }
            else
            {
                // Without a detailRoot each detail field is toggled on its own; options and status
                // stay hidden for results-only records even when expanded, matching Setup.
                if (recapHeaderText != null)
                    recapHeaderText.gameObject.SetActive(_isExpanded && _showRecapHeader && !_isResultsOnly);
                SetActiveSafe(questionText, _isExpanded);
                SetActiveSafe(optionsText, _isExpanded && !_isResultsOnly);
                SetActiveSafe(statusText, _isExpanded && !_isResultsOnly);
                if (feedbackContainer != null)
                    feedbackContainer.gameObject.SetActive(_isExpanded);
            }
        }

        private void ApplyStatusIcon()
        {
            if (statusIcon == null)
            {
                return;
            }

            if (_isResultsOnly)
            {
                statusIcon.gameObject.SetActive(false);
                return;
            }

            // Index 0 is correct and 1 incorrect; a missing array, a too-short array or a null
            // entry hides the icon rather than leaving an earlier sprite visible.
            int index = _isCorrect ? 0 : 1;
            Sprite sprite = statusSprites != null && index < statusSprites.Length ? statusSprites[index] : null;

            if (sprite != null)
            {
                statusIcon.sprite = sprite;
                statusIcon.gameObject.SetActive(true);
            }
            else
            {
                statusIcon.gameObject.SetActive(false);
            }
        }

        private void RefreshSummaryText()
        {
            if (summaryText == null)
            {
                return;
            }

            // Results-only rows read "Results (tap to expand)"; question rows read e.g. "Question
            // 2 – Incorrect (tap to expand explanation)", with the hint switching to "tap to
            // collapse" when open.
            if (_isResultsOnly)
            {
                string hint = _isExpanded ? "tap to collapse" : "tap to expand";
                summaryText.text = $"Results ({hint})";
                summaryText.color = resultsColor;
                return;
            }

            string status = _isCorrect ? "Correct" : "Incorrect";
            string expandHint = _isExpanded ? "tap to collapse" : "tap to expand explanation";
            summaryText.text = $"Question {_displayNumber} – {status} ({expandHint})";
            summaryText.color = _isCorrect ? correctColor : incorrectColor;
        }

        private void WireSummaryButton()
        {
            if (summaryButton == null)
            {
                return;
            }

            // Removing before adding keeps exactly one listener however often this runs.
            summaryButton.onClick.RemoveListener(OnSummaryClicked);
            summaryButton.onClick.AddListener(OnSummaryClicked);
        }

        private void EnsureSummaryUi()
        {
            // Nothing is built when both references are assigned; otherwise one summary object is
            // made, and only the missing reference is filled from it.
            if (summaryText != null && summaryButton != null)
            {
                return;
            }

            if (_runtimeSummaryCreated)
            {
                return;
            }

            // The generated row is placed first among this object's children, stretched across the
            // top at 48 units tall, with a LayoutElement so a parent layout group gives it 40 to
            // 48 units of height.
            var layoutObject = new GameObject("Summary", typeof(RectTransform));
            var layoutRt = layoutObject.GetComponent<RectTransform>();
            layoutRt.SetParent(transform, false);
            layoutRt.SetAsFirstSibling();
            layoutRt.anchorMin = new Vector2(0f, 1f);
            layoutRt.anchorMax = new Vector2(1f, 1f);
            layoutRt.pivot = new Vector2(0.5f, 1f);
            layoutRt.sizeDelta = new Vector2(0f, 48f);

            var layoutElement = layoutObject.AddComponent<LayoutElement>();
            layoutElement.minHeight = 40f;
            layoutElement.preferredHeight = 48f;
            layoutElement.flexibleWidth = 1f;

            // A nearly transparent Image is the button's target graphic, so the whole row receives
            // taps without visibly drawing anything.
            var hit = layoutObject.AddComponent<Image>();
            hit.color = new Color(1f, 1f, 1f, 0.001f);

            var button = layoutObject.AddComponent<Button>();
            button.targetGraphic = hit;
            button.transition = Selectable.Transition.None;

            var textObject = new GameObject("SummaryText", typeof(RectTransform));
            var textRt = textObject.GetComponent<RectTransform>();
            textRt.SetParent(layoutRt, false);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(8f, 0f);
            textRt.offsetMax = new Vector2(-8f, 0f);

            var text = textObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = 28;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.enableWordWrapping = true;
            // The text ignores raycasts so taps reach the Image and button behind it.
            text.raycastTarget = false;

            if (summaryButton == null)
            {
                summaryButton = button;
            }

            if (summaryText == null)
            {
                summaryText = text;
            }

            _runtimeSummaryCreated = true;
        }

        private void RebuildLayout()
        {
            // Forcing the canvas update and then rebuilding both this rect and its parent applies
            // the new height at once, so siblings in a parent layout move in the same frame.
            Canvas.ForceUpdateCanvases();

            if (transform is RectTransform rt)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }

            if (transform.parent is RectTransform parentRt)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(parentRt);
            }
        }

        private void BuildFeedback(IList<ScenarioRemarkBlock> blocks)
        {
            // Missing blocks, container or prefab simply yield no feedback.
            if (blocks == null || feedbackContainer == null || remarkBlockPrefab == null)
            {
                return;
            }

            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                if (block == null)
                {
                    continue;
                }

                // A block is spawned whenever it has non-empty text or an image, whatever its
                // type; RemarkBlockUI then decides which of the two to show. Null blocks and
                // blocks with neither are skipped.
                if ((block.type == RemarkBlockType.Text && !string.IsNullOrEmpty(block.text))
                    || (block.type == RemarkBlockType.Image && block.image != null)
                    || !string.IsNullOrEmpty(block.text) || block.image != null)
                {
                    var spawned = Instantiate(remarkBlockPrefab, feedbackContainer);
                    spawned.Setup(block);
                    _spawnedBlocks.Add(spawned.gameObject);
                }
            }
        }

        private void BuildResultTable(SimpleMCQTableData data)
        {
            if (data == null || feedbackContainer == null || tableRowPrefab == null)
            {
                return;
            }

            // Table rows need vertical stacking, so the container gets a VerticalLayoutGroup if it
            // lacks one.
            EnsureFeedbackLayout();

            // Without declared columns the width is the longest row, e.g. rows of 2 and 3 cells
            // give cols = 3; if it is still 0, nothing is drawn.
            int cols = data.ColumnCount;
            if (cols <= 0)
            {
                for (int r = 0; r < data.RowCount; r++)
                {
                    var row = data.rows[r];
                    if (row?.cells != null && row.cells.Count > cols)
                    {
                        cols = row.cells.Count;
                    }
                }
            }

            if (cols <= 0)
            {
                return;
            }

            // A header row appears only when the data declares columns, so tables measured from
            // row lengths have none.
            if (data.ColumnCount > 0)
            {
                var headerCells = new List<string>(cols);
                for (int c = 0; c < cols; c++)
                {
                    headerCells.Add(data.GetHeader(c));
                }

                SpawnTableRow(headerCells, isHeader: true);
            }

            for (int r = 0; r < data.RowCount; r++)
            {
                var rowCells = new List<string>(cols);
                for (int c = 0; c < cols; c++)
                {
                    rowCells.Add(data.GetCell(r, c));
                }

                SpawnTableRow(rowCells, isHeader: false);
            }
        }

        private void SpawnTableRow(List<string> cells, bool isHeader)
        {
            var row = Instantiate(tableRowPrefab, feedbackContainer);
            // Activated explicitly so the row shows even if the prefab is saved inactive.
            row.gameObject.SetActive(true);
            row.Setup(cells, isHeader);
            _spawnedBlocks.Add(row.gameObject);
        }

        /// <summary>
        /// Stack rows vertically.
        /// </summary>
        private void EnsureFeedbackLayout()
        {
            if (feedbackContainer == null)
            {
                return;
            }

            var layout = feedbackContainer.GetComponent<VerticalLayoutGroup>();
            if (layout == null)
            {
                layout = feedbackContainer.gameObject.AddComponent<VerticalLayoutGroup>();
            }

            // Rows span the container's width, keep their own preferred heights and sit with no
            // gaps.
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 0f;
        }

        private void ClearFeedback()
        {
            for (int i = 0; i < _spawnedBlocks.Count; i++)
            {
                // The null check skips rows already destroyed elsewhere; Destroy takes effect at
                // the end of the frame, while the list is emptied now.
                if (_spawnedBlocks[i] != null)
                {
                    Destroy(_spawnedBlocks[i]);
                }
            }

            _spawnedBlocks.Clear();
        }

        private static void SetActiveSafe(Component component, bool active)
        {
            if (component != null)
            {
                component.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Produces one bulleted line per choice, e.g. choices "A" and "B" become "- A" and "- B"
        /// on two lines; null or empty input gives an empty string.
        /// </summary>
        private static string BuildOptionsList(List<string> choices)
        {
            if (choices == null || choices.Count == 0)
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < choices.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append('\n');
                }

                builder.Append("- ");
                builder.Append(choices[i]);
            }

            return builder.ToString();
        }

        private static string GetChoiceText(SimpleMCQData mcq, int choiceIndex)
        {
            // Returns empty for a null question, null choices or an out-of-range index; Setup
            // treats empty as no usable selection.
            if (mcq?.choices == null || choiceIndex < 0 || choiceIndex >= mcq.choices.Count)
            {
                return string.Empty;
            }

            return mcq.choices[choiceIndex];
        }
    }
}
