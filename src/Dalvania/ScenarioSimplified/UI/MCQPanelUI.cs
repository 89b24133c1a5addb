/*
 * Builds the MCQ panel at runtime: one choice row per answer and, when the question asks for it,
 * one table row for the headers and one per data line. Every spawned row is tracked so the next
 * ShowQuestion can destroy it. The selection lives in _selectedIndex, is set from the caller's
 * starting index or by a row click, and is read back through HasSelection and SelectedChoiceIndex.
 * The question view and the image view share the panel, toggled by ShowImage and HideImage.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dalvania.ScenarioSimplified.UI
{
    /// <summary>
    /// MCQ panel: the question, one selectable row per choice, an optional results table, and the
    /// result image that SimpleScenarioUI shows in the image phase.
    /// </summary>
    public class MCQPanelUI : MonoBehaviour
    {
        [Header("Question")]
        [Tooltip("Wraps the question, choices and table; hidden while an image shows.")]
        [SerializeField] private GameObject questionRoot;
        [SerializeField] private TextMeshProUGUI questionText;

        [Header("Choices")]
        [SerializeField] private Transform choiceContainer;
        [SerializeField] private MCQChoiceRowUI choiceRowPrefab;

        [Header("Results Table")]
        [SerializeField] private Transform tableContainer;
        [SerializeField] private MCQTableRowUI tableRowPrefab;

        [Header("Image")]
        [SerializeField] private GameObject imageRoot;
        [SerializeField] private Image image;
        [SerializeField] private TextMeshProUGUI imageHeadlineText;

        private readonly List<MCQChoiceRowUI> _spawnedChoices = new List<MCQChoiceRowUI>();
        private readonly List<GameObject> _spawnedTableRows = new List<GameObject>();
        /// <summary>
        /// A value of -1 means nothing is selected, and HasSelection relies on every real index
        /// being 0 or more.
        /// </summary>
        private int _selectedIndex = -1;

        public bool HasSelection => _selectedIndex >= 0;

        public int SelectedChoiceIndex => _selectedIndex;

        /// <summary>Shows the question and its choices; a selectedIndex of 0 or more starts selected.</summary>
        public void ShowQuestion(SimpleMCQData mcq, int selectedIndex)
        {
            // Clearing first destroys the previous question's rows and resets the selection. A
            // null mcq therefore leaves an empty panel rather than stale choices.
            Clear();
            HideImage();

            if (mcq == null) return;

            if (questionText != null)
            {
                questionText.text = mcq.questionText;
            }

            int choiceCount = mcq.choices != null ? mcq.choices.Count : 0;
            // An out-of-range starting index drops to -1. Example: with 4 choices, selectedIndex 4
            // or -2 gives no selection, while 2 selects the third row.
            _selectedIndex = selectedIndex >= 0 && selectedIndex < choiceCount ? selectedIndex : -1;

            if (choiceContainer != null && choiceRowPrefab != null)
            {
                for (int i = 0; i < choiceCount; i++)
                {
                    var row = Instantiate(choiceRowPrefab, choiceContainer);
                    row.gameObject.SetActive(true);
                    row.SetLabel(mcq.choices[i], true);
                    row.SetSelected(i == _selectedIndex);
                    // The for loop's i is one variable shared by every closure, so without this
                    // per-iteration copy each click listener would capture the final count.
                    int choiceIndex = i;
                    if (row.Button != null)
                    {
                        row.Button.onClick.AddListener(() => Select(choiceIndex));
                    }
                    _spawnedChoices.Add(row);
                }
            }

            if (mcq.ShouldShowAsTable)
            {
                BuildTable(mcq.GetDisplayTable());
            }
        }

        public void ShowImage(Sprite sprite, string headline)
        {
            if (questionRoot != null) questionRoot.SetActive(false);
            if (imageRoot != null) imageRoot.SetActive(true);

            if (image != null)
            {
                image.sprite = sprite;
                image.preserveAspect = true;
            }

            if (imageHeadlineText != null)
            {
                imageHeadlineText.text = headline ?? string.Empty;
            }
        }

        public void HideImage()
        {
            if (imageRoot != null) imageRoot.SetActive(false);
            if (questionRoot != null) questionRoot.SetActive(true);
        }

        public void Hide()
        {
            HideImage();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// This refreshes the highlight on every spawned row, not just the clicked one, so at most
        /// one row shows as selected.
        /// </summary>
        private void Select(int choiceIndex)
        {
            _selectedIndex = choiceIndex;
            for (int i = 0; i < _spawnedChoices.Count; i++)
            {
                _spawnedChoices[i].SetSelected(i == choiceIndex);
            }
        }

        private void BuildTable(SimpleMCQTableData table)
        {
            // Nothing is spawned when the table has neither headers nor rows, or when the
            // container or prefab is unassigned.
            if (tableContainer == null || tableRowPrefab == null || !table.HasContent) return;

            int cols = table.ColumnCount;
            // The header row is spawned first so it sits at the top of the container. It is built
            // through GetHeader, so null header strings become empty.
            if (cols > 0)
            {
                var headerCells = new List<string>(cols);
                for (int c = 0; c < cols; c++)
                {
                    headerCells.Add(table.GetHeader(c));
                }
                SpawnTableRow(headerCells, true);
            }

            for (int r = 0; r < table.RowCount; r++)
            {
                // A null row entry spawns an empty row rather than being skipped, which keeps the
                // spawned data rows equal to RowCount.
                SpawnTableRow(table.rows[r]?.cells ?? new List<string>(), false);
            }
        }

        private void SpawnTableRow(List<string> cells, bool isHeader)
        {
            var row = Instantiate(tableRowPrefab, tableContainer);
            row.gameObject.SetActive(true);
            row.Setup(cells, isHeader);
            _spawnedTableRows.Add(row.gameObject);
        }

        private void Clear()
        {
            for (int i = 0; i < _spawnedChoices.Count; i++)
            {
                if (_spawnedChoices[i] != null)
                    Destroy(_spawnedChoices[i].gameObject);
            }
            _spawnedChoices.Clear();

            for (int i = 0; i < _spawnedTableRows.Count; i++)
            {
                if (_spawnedTableRows[i] != null)
                    Destroy(_spawnedTableRows[i]);
            }
            _spawnedTableRows.Clear();
            _selectedIndex = -1;
        }
    }
}
