/*
 * Authored data for one patient case, stored as a ScriptableObject asset created from the Unity
 * Create menu, with serializable tab and question records nested inside it. The lookup methods
 * return null for a null list or an out-of-range index rather than throwing, so callers must check
 * the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalvania.ScenarioSimplified
{
    /// <summary>
    /// One patient case: the opening line, the tabs of history taking, the optional examine and the
    /// MCQs. Played by SimpleScenarioManager.
    /// </summary>
    [CreateAssetMenu(fileName = "New Scenario", menuName = "Dalvania/Simple Scenario", order = 1)]
    public class SimpleScenarioSO : ScriptableObject
    {
        [Header("Case")]
        [Tooltip("Case name shown in the scenario info panel and progress screens.")]
        public string scenarioTitle;

        [Header("Opening")]
        public OpeningSpeaker openingSpeaker;
        public string openingLine;
        [Tooltip("Seconds the opening line stays in the speech bubble (0 or less keeps it until dismissed).")]
        public float lineDisplayDuration;

        [Header("Tabs")]
        public List<SimpleTabData> tabs = new List<SimpleTabData>();

        [Header("Examine")]
        public ExamineMode examineMode;
        public string examineHeader;
        public AudioClip examineAudioClip;

        [Header("MCQs")]
        public List<SimpleMCQData> mcqs = new List<SimpleMCQData>();

        /// <summary>
        /// This returns 0 rather than throwing when mcqs is null, so loops bounded by it simply do
        /// not run.
        /// </summary>
        public int MCQCount => mcqs != null ? mcqs.Count : 0;

        /// <summary>Returns null if index is out of range.</summary>
        public SimpleTabData GetTab(int index)
        {
            // Checking null first keeps the Count read from throwing, and negative indexes are
            // rejected as well as ones past the end. Example: with 3 tabs, GetTab(3) and
            // GetTab(-1) both return null.
            if (tabs == null || index < 0 || index >= tabs.Count)
                return null;
            return tabs[index];
        }

        /// <summary>Returns null if index is out of range.</summary>
        public SimpleMCQData GetMCQ(int index)
        {
            // The same guards as GetTab apply here, to mcqs.
            if (mcqs == null || index < 0 || index >= mcqs.Count)
                return null;
            return mcqs[index];
        }
    }

    [Serializable]
    public class SimpleTabData
    {
        public string tabName;
        public TabType tabType;
        [Tooltip("Tabs are shown in ascending display order.")]
        public int displayOrder;

        [Tooltip("Question tabs: the questions the player can ask.")]
        public List<SimpleQuestionData> questions = new List<SimpleQuestionData>();

        /// <summary>
        /// This holds the other tab's name as plain text with no reference to the tab itself, so
        /// renaming that tab's tabName leaves this value stale.
        /// </summary>
        [Tooltip("Summary tabs: the name of the question tab whose answers are summarised.")]
        public string linkedTabName;

        [Tooltip("Static list tabs: one entry per line.")]
        public List<string> entries = new List<string>();
    }

    [Serializable]
    public class SimpleQuestionData
    {
        public string questionText;
        public string answerText;
        [Tooltip("Seconds the answer stays in the patient's speech bubble (0 or less keeps it).")]
        public float answerDisplayDuration;
        [Tooltip("Text added to the linked summary tab once this question is asked.")]
        public string summaryContribution;
    }
}
