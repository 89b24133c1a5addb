namespace Dalvania.ScenarioSimplified
{
    /// <summary>Score of the MCQ phase, as SimpleScenarioManager.GetMCQResult reports it.</summary>
    public class MCQResult
    {
        public int CorrectCount { get; set; }
        public int TotalAsked { get; set; }
        public int ScorePercent { get; set; }
        public int StarCount { get; set; }
        public string Grade { get; set; }

        /// <summary>e.g. "75%".</summary>
        public string PercentDisplay => $"{ScorePercent}%";

        /// <summary>e.g. "Questions Correct 3/4".</summary>
        public string QuestionsCorrectDisplay => $"Questions Correct {CorrectCount}/{TotalAsked}";
    }

    /// <summary>One MCQ's row in the review: the player's choice, or a results-only table entry.</summary>
    public class MCQAnswerRecord
    {
        public int QuestionIndex { get; set; }
        public SimpleMCQData Mcq { get; set; }
        public int PlayerChoiceIndex { get; set; }
        public bool IsCorrect { get; set; }
        public bool IsResultsOnly { get; set; }
    }

    /// <summary>Percent and star rules shared by the score, review and progress screens.</summary>
    public static class ProgressRating
    {
        /// <summary>done * 100 / total in integer division, 0 when total is 0 or less, clamped to 0..100.</summary>
        public static int GetCompletionPercent(int done, int total)
        {
            if (total <= 0) return 0;
            int percent = done * 100 / total;
            return percent < 0 ? 0 : (percent > 100 ? 100 : percent);
        }

        /// <summary>One star per full 20%, 0..5 (100% gives 5).</summary>
        public static int GetStarCountForPercent(int percent)
        {
            int stars = percent / 20;
            return stars < 0 ? 0 : (stars > 5 ? 5 : stars);
        }
    }
}
