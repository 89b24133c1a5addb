/*
 * Serializable data for one multiple-choice question and the extras shown around it: an examine
 * clip, result images, a results table and remark blocks, with a timing choice for the examine and
 * the images. The read-only helpers guard against null lists and out-of-range indexes and return
 * empty strings, null or zero instead of throwing. UI code such as MCQPanelUI can therefore read
 * authored data without its own checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalvania.ScenarioSimplified
{
    /// <summary>One multiple-choice question with its optional examine, result images, results table and remarks.</summary>
    [Serializable]
    public class SimpleMCQData
    {
        [Header("Question")]
        public string questionText;
        public List<string> choices = new List<string>();
        /// <summary>
        /// This is a zero-based index into choices. A value outside the list makes
        /// CorrectAnswerText empty rather than throwing.
        /// </summary>
        public int correctAnswerIndex;
        [Tooltip("Shown without being answered or scored.")]
        public bool dontAnswer;
        [Tooltip("Ends the scenario after this question, even when more follow.")]
        public bool isLastQuestion;

        [Header("Examine")]
        public string examineHeader;
        public AudioClip examineAudioClip;
        public MCQImageTiming examineTiming;

        [Header("Result Images")]
        public string resultImageHeadline;
        public List<Sprite> resultImages = new List<Sprite>();
        public MCQImageTiming imageTiming;

        [Header("Results Table")]
        [Tooltip("Show the results table with the question and as a results entry in the review.")]
        public bool showAsTable;
        /// <summary>
        /// GetDisplayTable substitutes an empty table whenever this field is null.
        /// </summary>
        public SimpleMCQTableData resultsTable = new SimpleMCQTableData();

        [Header("Remarks")]
        public List<ScenarioRemarkBlock> remarkBlocks = new List<ScenarioRemarkBlock>();

        /// <summary>The correct choice's text; empty when the index is out of range.</summary>
        public string CorrectAnswerText =>
            choices != null && correctAnswerIndex >= 0 && correctAnswerIndex < choices.Count
                ? choices[correctAnswerIndex]
                : string.Empty;

        public bool HasExamineAudio => examineAudioClip != null;

        public int ResultImageCount => resultImages != null ? resultImages.Count : 0;

        public bool HasResultImage => ResultImageCount > 0;

        public Sprite GetResultImage(int index) =>
            resultImages != null && index >= 0 && index < resultImages.Count ? resultImages[index] : null;

        public bool ShouldShowAsTable => showAsTable;

        /// <summary>Never null: an empty table when none is set.</summary>
        public SimpleMCQTableData GetDisplayTable() => resultsTable ?? new SimpleMCQTableData();
    }

    [Serializable]
    public class SimpleMCQTableData
    {
        public List<string> headers = new List<string>();
        public List<SimpleMCQTableRow> rows = new List<SimpleMCQTableRow>();

        public int ColumnCount => headers != null ? headers.Count : 0;

        public int RowCount => rows != null ? rows.Count : 0;

        /// <summary>
        /// A table with headers but no rows, or rows but no headers, still counts as having
        /// content.
        /// </summary>
        public bool HasContent => ColumnCount > 0 || RowCount > 0;

        /// <summary>
        /// A null header string reads as empty, as a null cell does in GetCell, so callers never
        /// receive null text.
        /// </summary>
        public string GetHeader(int column) =>
            headers != null && column >= 0 && column < headers.Count ? headers[column] ?? string.Empty : string.Empty;

        /// <summary>Empty when the row or the cell is missing.</summary>
        public string GetCell(int row, int column)
        {
            // The row bound comes from RowCount, which is 0 when rows is null, so a null list
            // returns empty before rows is indexed. Example: with 2 rows, GetCell(2, 0) returns
            // empty, and a null row entry also returns empty through the ?. access.
            if (row < 0 || row >= RowCount) return string.Empty;
            List<string> cells = rows[row]?.cells;
            return cells != null && column >= 0 && column < cells.Count ? cells[column] ?? string.Empty : string.Empty;
        }
    }

    [Serializable]
    public class SimpleMCQTableRow
    {
        public List<string> cells = new List<string>();
    }

    /// <summary>One block of a question's remarks: text or an image.</summary>
    [Serializable]
    public class ScenarioRemarkBlock
    {
        public RemarkBlockType type;
        public string text;
        public Sprite image;
    }
}
