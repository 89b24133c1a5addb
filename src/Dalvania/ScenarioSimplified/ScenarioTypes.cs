namespace Dalvania.ScenarioSimplified
{
    /// <summary>Where the scenario pipeline currently is.</summary>
    public enum ScenarioPhase
    {
        Inactive,
        NurseIntro,
        TabbedDialogue,
        Examine,
        MCQPhase,
        ShowingImage,
        Complete
    }

    /// <summary>How a tab presents its content.</summary>
    public enum TabType
    {
        Question,
        Summary,
        StaticList
    }

    /// <summary>Who delivers the opening line.</summary>
    public enum OpeningSpeaker
    {
        Nurse,
        Patient,
        UI
    }

    /// <summary>Whether a standalone examine comes between the tabs and the MCQs.</summary>
    public enum ExamineMode
    {
        None,
        Examine
    }

    /// <summary>Whether an MCQ's images or examine come before the question or after the answer.</summary>
    public enum MCQImageTiming
    {
        ShowBefore,
        ShowAfter
    }

    /// <summary>What a remark block shows.</summary>
    public enum RemarkBlockType
    {
        Text,
        Image
    }
}
