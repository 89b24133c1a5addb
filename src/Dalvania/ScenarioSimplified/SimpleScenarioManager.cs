using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Dalvania.UI;

namespace Dalvania.ScenarioSimplified
{
    /// <summary>
    /// Central controller for the simplified nurse ↔ patient scenario system.
    /// 
    /// PIPELINE: Nurse intro → Tabbed Q&A dialogue → optional examine → MCQ phase.
    /// 
    /// All scenario data lives in SimpleScenarioSO assets — no code changes needed per scenario.
    /// 
    /// ─── SETUP ───
    /// 1. Drag a ScenarioSetup prefab into the scene (you can keep several and
    ///    activate only the one you need).
    /// 2. Assign a SimpleScenarioSO in the Inspector on that setup.
    /// 3. Call BeginScenario from your game controller.
    /// 
    /// Only ONE ScenarioSetup is active at a time. The manager always controls
    /// whichever setup was last passed to BeginScenario.
    /// 
    /// ─── HOW IT WORKS ───
    /// 1. BeginScenario loads data and tells the Nurse to show openingLine.
    /// 2. The UI adapter shows a "Continue" button. When clicked, DismissNurseIntro()
    ///    hides the nurse and transitions to the Tabbed Dialogue.
    /// 3. The Tabbed UI asks for tab data via OnTabbedPhaseStarted.
    ///    When a button is clicked, the UI calls AnswerQuestion() and
    ///    the manager fires OnQuestionAnswered so the UI can display the text.
    /// 4. When all tabs are complete, OnContinueReady fires.
    /// 5. The UI calls ProceedToMCQ() to move to the MCQ phase.
    /// 6. When the last MCQ is answered, OnScenarioComplete fires.
    /// </summary>
    public class SimpleScenarioManager : MonoBehaviour
    {
        // ════════════════════════════════════════════════════════════
        //  INSPECTOR REFERENCES
        // ════════════════════════════════════════════════════════════

        [Header("Player Reference")]
        [Tooltip("The PlayerLookController on the player. Drag from the scene.")]
        [SerializeField] private PlayerLookController playerLookController;

        // ════════════════════════════════════════════════════════════
        //  SINGLETON
        // ════════════════════════════════════════════════════════════

        public static SimpleScenarioManager Instance { get; private set; }

        // ════════════════════════════════════════════════════════════
        //  PUBLIC EVENTS — the UI adapter subscribes to these
        // ════════════════════════════════════════════════════════════

        /// <summary>Nurse intro is showing. Passes the line text.</summary>
        public event Action<string> OnNurseIntroStarted;

        /// <summary>
        /// Tabbed dialogue is ready. Passes the tab definitions
        /// so the UI can build buttons and panels.
        /// </summary>
        public event Action<List<SimpleTabData>> OnTabbedPhaseStarted;

        /// <summary>
        /// A question was answered. Passes tab index, question index,
        /// and the text to display. UI updates the patient response panel.
        /// </summary>
        public event Action<int, int, string> OnQuestionAnswered;

        /// <summary>
        /// A summary tab's content was updated. Passes the combined summary text.
        /// </summary>
        public event Action<string> OnSummaryUpdated;

        /// <summary>All information tabs are complete — player can continue.</summary>
        public event Action OnContinueReady;

        /// <summary>
        /// Examine phase started. Passes the header text and the audio clip.
        /// </summary>
        public event Action<string, AudioClip> OnExamineStarted;

        /// <summary>MCQ is ready to display. UI should show the question + choices.</summary>
        public event Action<SimpleMCQData> OnMCQStarted;

        /// <summary>Answer feedback — passed whether answer correct, plus the correct answer text.</summary>
        public event Action<bool, string> OnMCQAnswered;

        /// <summary>Should show a result image. UI fades it in.</summary>
        public event Action<Sprite, string> OnShowImage;

        /// <summary>Image should be dismissed (fade out).</summary>
        public event Action OnImageDismissed;

        /// <summary>Entire scenario is finished.</summary>
        public event Action OnScenarioComplete;

        /// <summary>Whenever the current phase changes.</summary>
        public event Action<ScenarioPhase> OnPhaseChanged;

        // ════════════════════════════════════════════════════════════
        //  PUBLIC STATE
        // ════════════════════════════════════════════════════════════

        public ScenarioPhase CurrentPhase => _currentPhase;
        public SimpleScenarioSO ActiveScenario => _activeScenario;
        public ScenarioSetup ActiveSetup => _activeSetup;
        public int CurrentMCQIndex => _currentMCQIndex;

        /// <summary>
        /// This is null when there is no active scenario.
        /// </summary>
        public SimpleMCQData CurrentMCQ =>
            _activeScenario != null ? _activeScenario.GetMCQ(_currentMCQIndex) : null;

        /// <summary>
        /// This is still true in the Complete phase, and only EndScenario makes it false.
        /// </summary>
        public bool IsActive => _currentPhase != ScenarioPhase.Inactive;

        /// <summary>
        /// True when the player can go back to the previous MCQ.
        /// Available in MCQPhase and ShowingImage (except on the first question).
        /// </summary>
        public bool CanGoToPreviousMCQ =>
            _currentMCQIndex > 0 &&
            (_currentPhase == ScenarioPhase.MCQPhase ||
             _currentPhase == ScenarioPhase.ShowingImage);

        /// <summary>
        /// True if the player previously submitted an answer for <paramref name="questionIndex"/>.
        /// </summary>
        public bool TryGetMCQPlayerChoice(int questionIndex, out int choiceIndex) =>
            _mcqPlayerChoices.TryGetValue(questionIndex, out choiceIndex);

        // ════════════════════════════════════════════════════════════
        //  INTERNAL STATE
        // ════════════════════════════════════════════════════════════

        private ScenarioSetup _activeSetup;
        private SimpleScenarioSO _activeScenario;
        private ScenarioPhase _currentPhase = ScenarioPhase.Inactive;

        // Tabbed phase: per-tab question tracking
        private Dictionary<int, HashSet<int>> _answeredQuestions = new Dictionary<int, HashSet<int>>();

        // MCQ phase
        private int _currentMCQIndex;
        private int _mcqCorrectCount;
        /// <summary>
        /// Each MCQ adds to this once, on its first scored answer. It is the denominator for
        /// GetMCQResult.
        /// </summary>
        private int _mcqAnsweredCount;

        /// <summary>
        /// MCQs we have already submitted a scored answer for. Changing an answer must not
        /// increment <see cref="_mcqAnsweredCount"/> again or run the image pipeline twice.
        /// </summary>
        private readonly HashSet<int> _scoredMCQIndices = new HashSet<int>();

        /// <summary>Last choice index per MCQ (for back-navigation highlight; scoreboard uses scored only).</summary>
        private readonly Dictionary<int, int> _mcqPlayerChoices = new Dictionary<int, int>();

        // Image state
        private bool _awaitingQuestionAfterImage;

        // Examine state: whether the current examine belongs to a single MCQ,
        // and whether that MCQ's question is still to be shown afterwards
        private bool _examineIsPerMcq;
        /// <summary>
        /// This is set only for a per-MCQ examine shown before its question. It tells
        /// DismissExamine to show the question rather than move on.
        /// </summary>
        private bool _awaitingQuestionAfterExamine;

        /// <summary>
        /// This is the position in the current MCQ's image carousel, and it is reset to 0 whenever
        /// a sequence starts or ends.
        /// </summary>
        private int _currentImageIndex;

        // Summary tracking: source tab name -> combined text
        private Dictionary<string, string> _summaryTexts = new Dictionary<string, string>();

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, and the first instance stays in place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // The instance is cleared only when this object owns it, so a destroyed duplicate
            // cannot null out the live manager.
            if (Instance == this) Instance = null;
        }

        // ════════════════════════════════════════════════════════════
        //  SCENARIO LIFECYCLE
        // ════════════════════════════════════════════════════════════

        /// <summary>Begin a scenario using the provided setup.</summary>
        public void BeginScenario(ScenarioSetup setup)
        {
            if (setup == null || setup.ScenarioData == null)
            {
                Debug.LogError("[SimpleScenarioManager] Cannot start scenario — setup or data is null.");
                return;
            }

            // The previous setup's nurse and patient are hidden before _activeSetup is replaced,
            // because EndScenario hides through the current reference.
            if (_currentPhase != ScenarioPhase.Inactive)
                EndScenario();

            _activeSetup = setup;
            _activeScenario = setup.ScenarioData;
            _answeredQuestions.Clear();
            _summaryTexts.Clear();
            _currentMCQIndex = 0;
            _mcqCorrectCount = 0;
            _mcqAnsweredCount = 0;
            _scoredMCQIndices.Clear();
            _mcqPlayerChoices.Clear();
            _awaitingQuestionAfterImage = false;
            _examineIsPerMcq = false;
            _awaitingQuestionAfterExamine = false;
            _currentImageIndex = 0;

            // Initialize answer tracking for question tabs only
            for (int i = 0; i < _activeScenario.tabs.Count; i++)
            {
                if (_activeScenario.tabs[i].tabType == TabType.Question)
                    _answeredQuestions[i] = new HashSet<int>();
            }

            Debug.Log($"[SimpleScenarioManager] Starting scenario: {_activeScenario.scenarioTitle}");

            // Disable player look controls while engaged in scenario
            if (playerLookController != null) playerLookController.DisableControls();

            StartNurseIntro();
        }

        /// <summary>Reset everything so the scenario can be restarted.</summary>
        public void EndScenario()
        {
            // Ensure scene cleanup when an in-progress scenario is aborted
            if (_activeSetup != null)
            {
                if (_activeSetup.Nurse != null) _activeSetup.Nurse.Hide();
                if (_activeSetup.Patient != null) _activeSetup.Patient.Hide();
            }

            _activeSetup = null;
            _activeScenario = null;
            _answeredQuestions.Clear();
            _summaryTexts.Clear();
            _mcqCorrectCount = 0;
            _mcqAnsweredCount = 0;
            _scoredMCQIndices.Clear();
            _mcqPlayerChoices.Clear();
            if (playerLookController != null) playerLookController.EnableControls();
            SetPhase(ScenarioPhase.Inactive);
        }

        // ════════════════════════════════════════════════════════════
        //  NURSE INTRO
        // ════════════════════════════════════════════════════════════

        private void StartNurseIntro()
        {
            SetPhase(ScenarioPhase.NurseIntro);

            string text = _activeScenario.openingLine;

            switch (_activeScenario.openingSpeaker)
            {
                case OpeningSpeaker.Patient:
                    if (playerLookController != null && _activeSetup.PatientLookTarget != null)
                        playerLookController.LookAt(_activeSetup.PatientLookTarget, -1f);
                    if (_activeSetup.Patient != null && !string.IsNullOrEmpty(text))
                        _activeSetup.Patient.ShowText(text, _activeScenario.lineDisplayDuration);
                    break;

                case OpeningSpeaker.UI:
                    if (playerLookController != null && _activeSetup.PatientLookTarget != null)
                        playerLookController.LookAt(_activeSetup.PatientLookTarget, -1f);
                    break;

                case OpeningSpeaker.Nurse:
                default:
                    // Look at the nurse while she speaks.
                    if (playerLookController != null && _activeSetup.NurseLookTarget != null)
                        playerLookController.LookAt(_activeSetup.NurseLookTarget, -1f);
                    if (_activeSetup.Nurse != null && !string.IsNullOrEmpty(text))
                        _activeSetup.Nurse.ShowText(text, _activeScenario.lineDisplayDuration);
                    break;
            }

            // This event fires for every speaker, including UI, and even when the text is empty.
            OnNurseIntroStarted?.Invoke(text);
        }

        /// <summary>Called by UI when the player clicks "Continue" on the nurse intro.</summary>
        public void DismissNurseIntro()
        {
            // The phase guard makes extra Continue clicks do nothing.
            if (_currentPhase != ScenarioPhase.NurseIntro) return;

            if (_activeSetup.Nurse != null) _activeSetup.Nurse.Hide();
            if (_activeSetup.Patient != null) _activeSetup.Patient.Hide();

            // Reset rotation back to the patient so the player still faces the patient
            // when going into the Tabbed Dialogue.
            if (playerLookController != null && _activeSetup.PatientLookTarget != null)
                playerLookController.LookAt(_activeSetup.PatientLookTarget, -1f);

            StartTabbedDialogue();
        }

        // ════════════════════════════════════════════════════════════
        //  TABBED Q&A PHASE
        // ════════════════════════════════════════════════════════════

        private void StartTabbedDialogue()
        {
            SetPhase(ScenarioPhase.TabbedDialogue);
            OnTabbedPhaseStarted?.Invoke(_activeScenario.tabs);
        }

        /// <summary>
        /// Called by UI when the player clicks a question button in a tab panel.
        /// Each question can only be answered once.
        /// </summary>
        public void AnswerQuestion(int tabIndex, int questionIndex)
        {
            if (_currentPhase != ScenarioPhase.TabbedDialogue) return;
            if (_activeScenario == null) return;

            var tab = _activeScenario.GetTab(tabIndex);
            if (tab == null || tab.tabType != TabType.Question) return;
            // Out-of-range question indices are ignored before any state changes.
            if (questionIndex < 0 || questionIndex >= tab.questions.Count) return;

            // Already answered? Silently ignore (UI should have disabled the button,
            // but just in case)
            if (!_answeredQuestions.ContainsKey(tabIndex))
                _answeredQuestions[tabIndex] = new HashSet<int>();

            // Each question counts once. Repeated clicks return without firing any event, so the
            // answered counts can never exceed the question count.
            if (_answeredQuestions[tabIndex].Contains(questionIndex)) return;

            _answeredQuestions[tabIndex].Add(questionIndex);

            var q = tab.questions[questionIndex];

            // Show the patient's response text in the patient panel
            if (_activeSetup.Patient != null && !string.IsNullOrEmpty(q.answerText))
            {
                _activeSetup.Patient.ShowText(q.answerText, q.answerDisplayDuration);

                // Re-enforce look-at in case the patient panel UI triggered a focus shift
                // (e.g. button selection or pointer interaction changed the cursor state)
                if (playerLookController != null && _activeSetup.PatientLookTarget != null)
                    playerLookController.LookAt(_activeSetup.PatientLookTarget, -1f);
            }

            // This event fires even when the patient is missing or the answer text is empty, so
            // the UI always gets the indices.
            OnQuestionAnswered?.Invoke(tabIndex, questionIndex, q.answerText);

            // Update summary if this question has a contribution
            if (!string.IsNullOrEmpty(q.summaryContribution))
                UpdateSummary(tab.tabName, tabIndex);

            // This is checked after every answer. OnContinueReady fires on the answer that
            // completes the last question tab.
            CheckContinueReady();
        }

        /// <summary>Whether a specific question has already been answered.</summary>
        public bool IsQuestionAnswered(int tabIndex, int questionIndex)
        {
            return _answeredQuestions.ContainsKey(tabIndex) &&
                   _answeredQuestions[tabIndex].Contains(questionIndex);
        }

        /// <summary>How many questions the player has answered in a tab.</summary>
        public int GetAnsweredCount(int tabIndex)
        {
            if (!_answeredQuestions.ContainsKey(tabIndex)) return 0;
            return _answeredQuestions[tabIndex].Count;
        }

        /// <summary>Whether all questions in a tab have been answered.</summary>
        public bool IsTabComplete(int tabIndex)
        {
            var tab = _activeScenario?.GetTab(tabIndex);
            if (tab == null || tab.tabType != TabType.Question) return false;
            if (!_answeredQuestions.ContainsKey(tabIndex)) return false;
            // A question tab with no questions counts as complete.
            return _answeredQuestions[tabIndex].Count >= tab.questions.Count;
        }

        /// <summary>Get the current summary text for a summary tab (by tab name).</summary>
        public string GetSummaryText(string linkedTabName)
        {
            if (_summaryTexts.TryGetValue(linkedTabName, out var text))
                return text;
            return string.Empty;
        }

        /// <summary>
        /// Called by UI when the player clicks the "Continue" button outside the
        /// dialogue containers. Moves into the next phase — either a standalone
        /// examine (audio icon dialog) or the MCQ pipeline.
        /// </summary>
        public void ProceedToMCQ()
        {
            // Only the phase is checked here, not whether the tabs are complete.
            if (_currentPhase != ScenarioPhase.TabbedDialogue) return;

            // Hide patient speech UI
            if (_activeSetup.Patient != null) _activeSetup.Patient.Hide();

            // ── Insert examine phase if configured ──
            if (_activeScenario.examineMode == ExamineMode.Examine)
            {
                StartExaminePhase();
                return;
            }

            BeginMCQPhase();
        }

        private void StartExaminePhase()
        {
            // The flag is cleared so DismissExamine treats this as the standalone examine and
            // starts the MCQs at index 0.
            _examineIsPerMcq = false;
            _awaitingQuestionAfterExamine = false;
            SetPhase(ScenarioPhase.Examine);
            OnExamineStarted?.Invoke(
                _activeScenario.examineHeader,
                _activeScenario.examineAudioClip);
        }

        /// <summary>
        /// Examine belonging to a single MCQ. When <paramref name="awaitingQuestion"/> is true
        /// the MCQ itself is shown after the examine is dismissed; otherwise the flow moves on.
        /// </summary>
        private void StartPerMcqExamine(SimpleMCQData mcq, bool awaitingQuestion)
        {
            _examineIsPerMcq = true;
            _awaitingQuestionAfterExamine = awaitingQuestion;
            SetPhase(ScenarioPhase.Examine);
            OnExamineStarted?.Invoke(mcq.examineHeader, mcq.examineAudioClip);
        }

        /// <summary>
        /// Called by the UI when the player clicks the continue arrow at the top
        /// of the examine dialog. Transitions into the MCQ pipeline, or continues
        /// the current MCQ's flow for a per-MCQ examine.
        /// </summary>
        public void DismissExamine()
        {
            if (_currentPhase != ScenarioPhase.Examine) return;

            if (!_examineIsPerMcq)
            {
                BeginMCQPhase();
                return;
            }

            // The per-MCQ flags are read and then cleared before anything else runs. The calls
            // below can start another per-MCQ examine that sets them again, and clearing them
            // afterwards would wipe that new state.
            var mcq = _activeScenario.GetMCQ(_currentMCQIndex);
            bool awaitingQuestion = _awaitingQuestionAfterExamine;
            _examineIsPerMcq = false;
            _awaitingQuestionAfterExamine = false;

            if (mcq == null)
            {
                CompleteScenario();
                return;
            }

            // The examine came before the question. A ShowBefore image still has to appear, and
            // only after it does the question itself get shown.
            if (awaitingQuestion)
            {
                if (mcq.HasResultImage && mcq.imageTiming == MCQImageTiming.ShowBefore)
                {
                    _awaitingQuestionAfterImage = true;
                    BeginImageSequence(mcq);
                    return;
                }

                SetPhase(ScenarioPhase.MCQPhase);
                OnMCQStarted?.Invoke(mcq);
                return;
            }

            // The examine came after the answer. The order is answer, then examine, then ShowAfter
            // image, then the next MCQ.
            if (mcq.HasResultImage && mcq.imageTiming == MCQImageTiming.ShowAfter)
            {
                _awaitingQuestionAfterImage = false;
                BeginImageSequence(mcq);
                return;
            }

            // The phase is set first because ShowCurrentMCQ never sets it itself. OnMCQStarted for
            // the next question must fire while the phase is already MCQPhase.
            SetPhase(ScenarioPhase.MCQPhase);
            AdvanceToNextMCQ(mcq);
        }

        private void BeginMCQPhase()
        {
            // Both entry routes into the MCQs start at index 0, whether they come straight from
            // the dialogue or after the standalone examine.
            _currentMCQIndex = 0;
            StartMCQPhase();
        }

        // ════════════════════════════════════════════════════════════
        //  MCQ PHASE
        // ════════════════════════════════════════════════════════════

        private void StartMCQPhase()
        {
            SetPhase(ScenarioPhase.MCQPhase);
            ShowCurrentMCQ();
        }

        private void ShowCurrentMCQ()
        {
            var mcq = _activeScenario.GetMCQ(_currentMCQIndex);
            if (mcq == null)
            {
                CompleteScenario();
                return;
            }

            // An examine shown before the question takes priority over a ShowBefore image. That
            // image is then shown from DismissExamine once the examine is closed.
            if (mcq.HasExamineAudio && mcq.examineTiming == MCQImageTiming.ShowBefore)
            {
                // Examine first, then the question after it's dismissed
                StartPerMcqExamine(mcq, true);
                return;
            }

            if (mcq.HasResultImage && mcq.imageTiming == MCQImageTiming.ShowBefore)
            {
                // Show image first, then the question after it's dismissed
                _awaitingQuestionAfterImage = true;
                BeginImageSequence(mcq);
            }
            else
            {
                OnMCQStarted?.Invoke(mcq);
            }
        }

        /// <summary>Called by UI when the player clicks an answer choice.</summary>
        public void SubmitMCQAnswer(int choiceIndex)
        {
            // Answers are rejected while an image or an examine is open.
            if (_currentPhase != ScenarioPhase.MCQPhase) return;

            var mcq = _activeScenario.GetMCQ(_currentMCQIndex);
            if (mcq == null) return;
            // dontAnswer=true: MCQ is shown but cannot be answered here.
            if (mcq.dontAnswer) return;

            // A choice index that matches no valid answer simply counts as incorrect.
            bool correct = choiceIndex == mcq.correctAnswerIndex;

            // An MCQ that was already scored is being answered again, which happens after going
            // back. Only the correct count may change here. The answered count and the scored set
            // stay as they are, and nothing advances, so the result and image pipeline never runs
            // twice for one question.
            if (_scoredMCQIndices.Contains(_currentMCQIndex))
            {
                if (_mcqPlayerChoices.TryGetValue(_currentMCQIndex, out int oldChoice))
                {
                    // Picking the same choice again only re-sends the feedback, and the score is
                    // left unchanged.
                    if (oldChoice == choiceIndex)
                    {
                        OnMCQAnswered?.Invoke(correct, mcq.CorrectAnswerText);
                        return;
                    }

                    // The correct count is adjusted by comparing the old choice with the new one.
                    // Correct to wrong is -1, wrong to correct is +1, and wrong to a different
                    // wrong choice changes nothing.
                    bool wasCorrect = oldChoice == mcq.correctAnswerIndex;
                    // The clamp keeps the count from going below zero if it ever gets out of step
                    // with the recorded choices.
                    if (wasCorrect && !correct)
                        _mcqCorrectCount = Mathf.Max(0, _mcqCorrectCount - 1);
                    else if (!wasCorrect && correct)
                        _mcqCorrectCount++;
                }

                _mcqPlayerChoices[_currentMCQIndex] = choiceIndex;
                OnMCQAnswered?.Invoke(correct, mcq.CorrectAnswerText);
                return;
            }

            // This is the first scored answer for this index, so it is counted exactly once here.
            // Both the scored set and the choices map are written, so later answers take the path
            // above.
            _scoredMCQIndices.Add(_currentMCQIndex);
            _mcqAnsweredCount++;
            if (correct) _mcqCorrectCount++;
            _mcqPlayerChoices[_currentMCQIndex] = choiceIndex;

            // Answering never advances by itself. The next step comes only from
            // ContinueAfterMCQResult, DismissImage or DismissExamine.
            OnMCQAnswered?.Invoke(correct, mcq.CorrectAnswerText);

            // Even if there's a feedback image, advancement to the next MCQ is decided
            // and executed explicitly in ContinueAfterMCQResult() or DismissImage().
        }

        /// <summary>
        /// Go back to the previous MCQ. Only allowed from MCQPhase or ShowingImage.
        /// </summary>
        public void GoToPreviousMCQ()
        {
            if (!CanGoToPreviousMCQ) return;

            // If currently showing an image, dismiss it first
            if (_currentPhase == ScenarioPhase.ShowingImage)
            {
                // The open image is closed and its carousel state is reset before the index moves.
                // Otherwise DismissImage would go on with the wrong question's images.
                OnImageDismissed?.Invoke();
                _awaitingQuestionAfterImage = false;
                _currentImageIndex = 0;
            }

            // CanGoToPreviousMCQ guarantees the index is at least 1 here, so the result is 0 or
            // more.
            _currentMCQIndex--;
            var mcq = _activeScenario.GetMCQ(_currentMCQIndex);
            // If no MCQ is found, the index stays decremented and the phase is left unchanged.
            if (mcq == null) return;

            if (mcq.HasExamineAudio && mcq.examineTiming == MCQImageTiming.ShowBefore)
            {
                StartPerMcqExamine(mcq, true);
                return;
            }

            // Going back replays the result images whether they were set to ShowBefore or
            // ShowAfter. The awaiting flag makes the question reappear afterwards instead of
            // moving on to the next MCQ.
            if (mcq.HasResultImage)
            {
                _awaitingQuestionAfterImage = true;
                BeginImageSequence(mcq);
                return;
            }

            // The UI handles completed vs. incomplete visuals
            SetPhase(ScenarioPhase.MCQPhase);
            OnMCQStarted?.Invoke(mcq);
        }

        /// <summary>
        /// Get scoring summary after MCQPhase. Returns correct count, total asked,
        /// score percent, star count, and an empty grade.
        /// </summary>
        public MCQResult GetMCQResult()
        {
            // The total counts scored MCQs only. Unreached MCQs and dontAnswer MCQs are left out,
            // not the full MCQCount.
            int total = _mcqAnsweredCount;
            int correct = _mcqCorrectCount;
            // Integer division truncates the percentage. For example, 2 correct out of 3 gives 66.
            // With nothing answered, the percentage and the stars are both 0.
            int pct = total > 0 ? (correct * 100) / total : 0;

            return new MCQResult
            {
                CorrectCount = correct,
                TotalAsked = total,
                ScorePercent = pct,
                StarCount = total > 0 ? ProgressRating.GetStarCountForPercent(pct) : 0,
                Grade = string.Empty
            };
        }

        /// <summary>
        /// One row per MCQ after scenario completion (for score / review UI).
        /// Includes results-only table MCQs and MCQs answered with a score recorded.
        /// </summary>
        public List<MCQAnswerRecord> GetMCQAnswerRecords()
        {
            var list = new List<MCQAnswerRecord>();
            if (_activeScenario == null) return list;

            for (int i = 0; i < _activeScenario.MCQCount; i++)
            {
                var mcq = _activeScenario.GetMCQ(i);
                if (mcq == null) continue;

                // A results-only table row is listed whether or not it was answered, and it takes
                // precedence over a scored answer for the same index.
                if (mcq.ShouldShowAsTable && mcq.GetDisplayTable().HasContent)
                {
                    list.Add(new MCQAnswerRecord
                    {
                        QuestionIndex = i,
                        Mcq = mcq,
                        PlayerChoiceIndex = -1,
                        IsCorrect = false,
                        IsResultsOnly = true
                    });
                }
                else if (_scoredMCQIndices.Contains(i) && _mcqPlayerChoices.TryGetValue(i, out int choice))
                {
                    list.Add(new MCQAnswerRecord
                    {
                        QuestionIndex = i,
                        Mcq = mcq,
                        PlayerChoiceIndex = choice,
                        IsCorrect = choice == mcq.correctAnswerIndex,
                        IsResultsOnly = false
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Called by UI when continuing past an MCQ result — either starts the
        /// MCQ's examine, shows its feedback image, or advances to the next MCQ.
        /// </summary>
        public void ContinueAfterMCQResult()
        {
            if (_currentPhase != ScenarioPhase.MCQPhase) return;

            var currentMCQ = _activeScenario.GetMCQ(_currentMCQIndex);
            if (currentMCQ == null) return;

            // The result is not required to exist before continuing. An examine set to ShowAfter
            // comes before a ShowAfter image, and that image is then started from DismissExamine.
            if (currentMCQ.HasExamineAudio && currentMCQ.examineTiming == MCQImageTiming.ShowAfter)
            {
                StartPerMcqExamine(currentMCQ, false);
                return;
            }

            if (currentMCQ.HasResultImage && currentMCQ.imageTiming == MCQImageTiming.ShowAfter)
            {
                _awaitingQuestionAfterImage = false;
                BeginImageSequence(currentMCQ);
            }
            else
            {
                AdvanceToNextMCQ(currentMCQ);
            }
        }

        // ════════════════════════════════════════════════════════════
        //  IMAGE SEQUENCE (shared by Before and After timing)
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Called by UI when player clicks the X on the image.
        /// Advances to the next image in the MCQ's carousel, or finishes the image.
        /// </summary>
        public void DismissImage()
        {
            if (_currentPhase != ScenarioPhase.ShowingImage) return;

            var mcq = _activeScenario.GetMCQ(_currentMCQIndex);
            if (mcq == null) return;

            int nextIndex = _currentImageIndex + 1;

            // Each call moves one image forward in the carousel. For example, with 3 images the
            // dismissals show image 1, then image 2, and the third dismissal ends the sequence.
            if (nextIndex < mcq.ResultImageCount)
            {
                // More images in the carousel — show the next one without re-entering MCQPhase
                _currentImageIndex = nextIndex;
                var nextSprite = mcq.GetResultImage(_currentImageIndex);
                OnShowImage?.Invoke(nextSprite, mcq.resultImageHeadline);
            }
            else
            {
                // All images done — dismiss and move on
                OnImageDismissed?.Invoke();
                _currentImageIndex = 0;

                // The flag is set for ShowBefore images and when going back. When it is set, the
                // question is shown now; otherwise the flow moves on to the next MCQ.
                if (_awaitingQuestionAfterImage)
                {
                    _awaitingQuestionAfterImage = false;
                    SetPhase(ScenarioPhase.MCQPhase);
                    OnMCQStarted?.Invoke(mcq);
                }
                else
                {
                    // The phase is set before advancing because ShowCurrentMCQ relies on it
                    // already being MCQPhase.
                    SetPhase(ScenarioPhase.MCQPhase);
                    AdvanceToNextMCQ(mcq);
                }
            }
        }

        private void BeginImageSequence(SimpleMCQData mcq)
        {
            _currentImageIndex = 0;
            SetPhase(ScenarioPhase.ShowingImage);
            OnShowImage?.Invoke(mcq.GetResultImage(0), mcq.resultImageHeadline);
        }

        // ════════════════════════════════════════════════════════════
        //  INTERNAL HELPERS
        // ════════════════════════════════════════════════════════════

        private void AdvanceToNextMCQ(SimpleMCQData currentMCQ)
        {
            // isLastQuestion ends the scenario early, even when more MCQs follow in the asset.
            if (currentMCQ != null && currentMCQ.isLastQuestion)
            {
                CompleteScenario();
                return;
            }

            _currentMCQIndex++;
            // Past the end, the index is left at MCQCount. After that, CurrentMCQ and
            // CanGoToPreviousMCQ only reflect the Complete phase.
            if (_currentMCQIndex >= _activeScenario.MCQCount)
                CompleteScenario();
            else
                ShowCurrentMCQ();
        }

        private void CompleteScenario()
        {
            // Hide anything still visible from shared UI (dialogue boxes, nurse panel)
            // so the UI adapter can clean itself up without racing with the manager.
            if (_activeSetup != null)
            {
                if (_activeSetup.Nurse != null) _activeSetup.Nurse.Hide();
                if (_activeSetup.Patient != null) _activeSetup.Patient.Hide();
                if (_activeSetup.Animators != null)
                {
                    foreach (var anim in _activeSetup.Animators)
                    {
                        // Every assigned animator has its "Close" bool cleared. Null entries are
                        // skipped.
                        if (anim != null) anim.SetBool("Close", false);
                    }
                }
            }

            if (playerLookController != null) playerLookController.EnableControls();

            // The phase is set before the event so that completion handlers already see Complete.
            SetPhase(ScenarioPhase.Complete);
            OnScenarioComplete?.Invoke();
            Debug.Log($"[SimpleScenarioManager] Scenario '{_activeScenario?.scenarioTitle}' completed!");
        }

        /// <summary>Called by UI when the player dismisses the results/completion screen.</summary>
        public void FinishScenario()
        {
            // This method only logs. The phase stays Complete until EndScenario or BeginScenario
            // is called.
            if (_currentPhase != ScenarioPhase.Complete) return;
            Debug.Log($"[SimpleScenarioManager] Scenario '{_activeScenario?.scenarioTitle}' finished.");
        }
        /// <summary>Build a concatenated summary string for a given tab's summary contributions.</summary>
        private void UpdateSummary(string sourceTabName, int sourceTabIndex)
        {
            var tab = _activeScenario.GetTab(sourceTabIndex);
            if (tab == null) return;

            var sb = new StringBuilder();
            bool first = true;
            for (int q = 0; q < tab.questions.Count; q++)
            {
                if (_answeredQuestions.ContainsKey(sourceTabIndex) &&
                    _answeredQuestions[sourceTabIndex].Contains(q))
                {
                    if (!string.IsNullOrEmpty(tab.questions[q].summaryContribution))
                    {
                        // A single space separates contributions. Empty contributions are skipped,
                        // so no doubled spaces appear.
                        if (!first) sb.Append(" ");
                        sb.Append(tab.questions[q].summaryContribution);
                        first = false;
                    }
                }
            }
            string combined = sb.ToString();
            // The summary is keyed by tab name, so tabs that share a name also share one summary
            // entry.
            _summaryTexts[sourceTabName] = combined;
            OnSummaryUpdated?.Invoke(combined);
        }

        private void CheckContinueReady()
        {
            if (AreAllQuestionTabsComplete())
                OnContinueReady?.Invoke();
        }

        /// <summary>
        /// With no question tabs at all, OnContinueReady never fires because no answer ever
        /// triggers it. This query still returns true in that case.
        /// </summary>
        public bool IsContinueEnabled() => AreAllQuestionTabsComplete();

        /// <summary>
        /// Returns true when all information tabs (question tabs) are complete.
        /// Summary and MCQ tabs don't block progression.
        /// </summary>
        private bool AreAllQuestionTabsComplete()
        {
            if (_activeScenario == null) return false;

            for (int i = 0; i < _activeScenario.tabs.Count; i++)
            {
                if (_activeScenario.tabs[i].tabType == TabType.Question && !IsTabComplete(i))
                    return false;
            }

            return true;
        }

        private void SetPhase(ScenarioPhase phase)
        {
            _currentPhase = phase;
            OnPhaseChanged?.Invoke(phase);
        }
    }
}
