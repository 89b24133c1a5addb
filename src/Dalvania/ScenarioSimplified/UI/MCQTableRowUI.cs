/*
 * Builds one table row by instantiating a text cell per string under cellContainer, with bold text
 * for header rows. Calling Setup again destroys the previous cells first, so a row object can be
 * reused.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Dalvania.ScenarioSimplified.UI
{
    /// <summary>
    /// One row of an MCQ results table: one text per cell, header cells bold.
    /// </summary>
    public class MCQTableRowUI : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Parent for the spawned cells (should have a Horizontal Layout Group).")]
        [SerializeField] private Transform cellContainer;
        [Tooltip("Prefab for one cell.")]
        [SerializeField] private TextMeshProUGUI cellPrefab;

        private readonly List<GameObject> _spawnedCells = new List<GameObject>();

        public void Setup(List<string> cells, bool isHeader)
        {
            for (int i = 0; i < _spawnedCells.Count; i++)
            {
                if (_spawnedCells[i] != null)
                    Destroy(_spawnedCells[i]);
            }
            _spawnedCells.Clear();

            // The old cells are destroyed before these checks, so a null list or a missing
            // reference leaves the row empty rather than showing stale text.
            if (cells == null || cellContainer == null || cellPrefab == null) return;

            for (int i = 0; i < cells.Count; i++)
            {
                var cell = Instantiate(cellPrefab, cellContainer);
                cell.gameObject.SetActive(true);
                // A null cell string is shown as empty text.
                cell.text = cells[i] ?? string.Empty;
                cell.fontStyle = isHeader ? FontStyles.Bold : FontStyles.Normal;
                _spawnedCells.Add(cell.gameObject);
            }
        }
    }
}
