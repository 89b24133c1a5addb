/*
 * Drives the on-screen side of a simplified scenario by listening to SimpleScenarioManager events
 * and, for each phase (opening line, tabbed questioning, examine, multiple-choice questions,
 * images, completion), calling HideAll and then showing only what that phase needs. One Continue
 * button is reused across phases, and OnContinueClicked reads the manager's CurrentPhase to choose
 * the manager call, so the manager owns progression and this class reflects it. Tabs and content
 * are spawned from prefabs and tracked in lists so they can be destroyed on rebuild. After
 * completion, Review, Continue, Ward and Next Patient can first be diverted through a feedback
 * panel whose prompt counts persist in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalvania.ScenarioSimplified;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dalvania.ScenarioSimplified.UI
{
    /// <summary>
    /// Inspector references are checked for null, directly or through a guard, before use, so a
    /// missing panel or button leaves that piece of UI out instead of throwing.
    /// </summary>
    public class SimpleScenarioUI : MonoBehaviour
    {
        /// <summary>
        /// Tab buttons and question rows are instantiated under tabContainer and contentContainer
        /// at runtime and destroyed by ClearTabs and ClearContent; only instances tracked in the
        /// spawned lists are destroyed, so children placed there by hand stay.
        /// </summary>
        [Header("Tabbed Dialogue")]
        [Tooltip("Root panel for the entire tabbed dialogue UI")]
        [SerializeField] private GameObject tabbedDialoguePanel;
        [Tooltip("Parent transform for tab buttons")]
        [SerializeField] private Transform tabContainer;
        [Tooltip("Prefab for a single tab button")]
        [SerializeField] private TabButtonUI tabButtonPrefab;
        [Tooltip("Parent transform for tab content (questions, summary, etc.)")]
        [SerializeField] private Transform contentContainer;
        [Tooltip("Prefab for a clickable question row")]
        [SerializeField] private QuestionRowUI questionRowPrefab;
        [Tooltip("ScrollRect for the content area")]
        [SerializeField] private ScrollRect contentScrollRect;

        [Header("Summary & Static List")]
        [Tooltip("Text element used for Summary tab content")]
        [SerializeField] private TextMeshProUGUI summaryText;
        [Tooltip("Panel containing the summary text")]
        [SerializeField] private GameObject summaryPanel;
        /// <summary>
        /// Only the first TextMeshProUGUI found by GetComponentInChildren on each spawned entry
        /// receives the entry text.
        /// </summary>
        [Tooltip("Prefab for a static list entry (GameObject with a TextMeshProUGUI component)")]
        [SerializeField] private GameObject staticListEntryPrefab;

        [Header("Opening Dialogue (UI mode)")]
        [Tooltip("Panel shown when Opening Speaker is UI. Displays the opening line on screen.")]
        [SerializeField] private GameObject openingDialoguePanel;
        [Tooltip("Text element for the opening line when Opening Speaker is UI")]
        [SerializeField] private TextMeshProUGUI openingDialogueText;
        [Tooltip("Continue button on the opening dialogue panel. Dismisses the opening; the universal Continue stays hidden until this is pressed.")]
        [SerializeField] private Button openingDialogueContinueButton;

        [Header("Examine")]
        [Tooltip("Panel shown during the examine phase")]
        [SerializeField] private GameObject examinePanel;
        [Tooltip("Header text on the examine panel")]
        [SerializeField] private TextMeshProUGUI examineHeaderText;
        /// <summary>
        /// When left empty, PlayExamineAudio first looks for an AudioSource on this GameObject,
        /// adds one only if none exists, and stores it here for reuse.
        /// </summary>
        [Tooltip("AudioSource used to play the examine clip. Optional — one will be added if missing.")]
        [SerializeField] private AudioSource examineAudioSource;
        [Tooltip("Background / other AudioSource whose volume is ducked while examine audio plays.")]
        [SerializeField] private AudioSource backgroundAudioSource;
        /// <summary>
        /// Has no initializer, so it is 0 unless set in the Inspector, which mutes the background
        /// source during the examine phase.
        /// </summary>
        [Tooltip("Volume applied to the background AudioSource during examine.")]
        [SerializeField] private float examineBackgroundVolume;
        /// <summary>
        /// Applied by StopExamineAudio, which runs on every HideAll, so each phase change resets
        /// the background to this level rather than to whatever volume the source had before
        /// examine.
        /// </summary>
        [Tooltip("Volume restored on the background AudioSource when leaving examine (e.g. entering MCQ).")]
        [SerializeField] private float normalBackgroundVolume = 1f;

        [Header("MCQ")]
        [Tooltip("The MCQ panel component")]
        [SerializeField] private MCQPanelUI mcqPanel;
        /// <summary>
        /// Shown only in the MCQ and image phases by UpdateMcqPreviousButton, and hidden together
        /// with the Continue button by HideContinueButton.
        /// </summary>
        [Tooltip("Goes back one MCQ question. Disabled on the first question.")]
        [SerializeField] private Button mcqPreviousButton;

        [Header("Continue Button (Universal)")]
        [Tooltip("Single continue button used across all phases. Behavior adapts based on the current scenario phase.")]
        [SerializeField] private Button continueButton;
        [Tooltip("Text on the continue button")]
        [SerializeField] private TextMeshProUGUI continueButtonText;

        [Header("Complete")]
        [Tooltip("Panel shown when the scenario is complete")]
        [SerializeField] private GameObject completePanel;
        [Tooltip("Text on the complete panel (e.g. Scenario Complete!)")]
        [SerializeField] private TextMeshProUGUI completeText;
        [Tooltip("Opens the Review panel on the Result (score) page")]
        [SerializeField] private Button completeReviewButton;
        [Tooltip("Dismisses the complete panel and re-enables player controls")]
        [SerializeField] private Button completeContinueButton;

        [Header("Review")]
        [Tooltip("Review panel with Result and Remarks pages")]
        [SerializeField] private ReviewPanelUI reviewPanel;
        /// <summary>
        /// Ward and Next Patient are always toggled together through the showPostComplete flag of
        /// UpdateExitButtons.
        /// </summary>
        [Tooltip("Returns the player to the ward and shows the departments panel. Shown once the scenario complete panel appears (department flow active).")]
        [SerializeField] private Button returnToWardButton;
        [Tooltip("Abandons the current scenario and returns to the main menu. Shown during scenario play; hidden once the complete panel appears.")]
        [SerializeField] private Button returnToHomeButton;
        [Tooltip("Starts the next case in the current department. Shown once the scenario complete panel appears (department flow active).")]
        [SerializeField] private Button nextPatientButton;

        [Header("First-Time Info")]
        [Tooltip("One-time help panel shown the first time a scenario reaches the tabbed phase.")]
        [SerializeField] private GameObject infoPanel;
        [Tooltip("Dismisses the info panel and marks it as seen in PlayerPrefs.")]
        [SerializeField] private Button resumeCaseButton;

        [Header("Player Feedback")]
        [Tooltip("Panel that asks the player for free-text feedback after qualifying case completions.")]
        [SerializeField] private GameObject playerFeedbackPanel;
        [Tooltip("Free-text input on the player feedback panel.")]
        [SerializeField] private TMP_InputField playerFeedbackInput;
        [Tooltip("Submit / Skip button on the player feedback panel.")]
        [SerializeField] private Button playerFeedbackButton;
        [Tooltip("Label on the player feedback button (Resume Case / Skip).")]
        [SerializeField] private TextMeshProUGUI playerFeedbackButtonText;

        /// <summary>
        /// Set to 1 when Resume Case is pressed; any non-zero value stops TryShowFirstTimeInfoPanel
        /// from showing the panel again on this device.
        /// </summary>
        private const string HasSeenScenarioInfoPanelKey = "HasSeenScenarioInfoPanel";
        /// <summary>
        /// Highest feedback index written locally; SavePlayerFeedbackAsync combines it with the
        /// cloud count to pick the next 1-based index.
        /// </summary>
        private const string PlayerFeedbackCountPrefsKey = "PlayerFeedbackCount";
        /// <summary>
        /// Completed-case count at which the last feedback prompt was handled, so the same count
        /// never prompts twice.
        /// </summary>
        private const string PlayerFeedbackLastPromptCompletedKey = "PlayerFeedbackLastPromptCompleted";
        /// <summary>
        /// Shown when feedback text is present or the prompt is mandatory; SkipLabel is shown for
        /// an optional prompt with empty input.
        /// </summary>
        private const string ResumeCaseLabel = "Resume Case";
        private const string SkipLabel = "Skip";

        /// <summary>
        /// The post-completion action the player asked for while the feedback panel intercepted it,
        /// replayed by ExecutePendingFeedbackAction once the panel closes. None means no prompt is
        /// open and makes the feedback button do nothing.
        /// </summary>
        private enum PendingFeedbackAction
        {
            None,
            Review,
            NextPatient,
            Continue,
            ReturnToWard
        }

        /// <summary>
        /// Spawned tab buttons in display order; ClearTabs destroys and clears them on each
        /// rebuild.
        /// </summary>
        private List<TabButtonUI> _spawnedTabs = new List<TabButtonUI>();
        /// <summary>
        /// Every GameObject spawned into contentContainer for the current tab, question rows
        /// included; ClearContent destroys these.
        /// </summary>
        private List<GameObject> _spawnedContent = new List<GameObject>();
        /// <summary>
        /// Question rows of the active tab only, indexed by question index because
        /// RenderQuestionAnswerTab adds them in question order. The rows are destroyed through
        /// _spawnedContent, so this list only references them.
        /// </summary>
        private List<QuestionRowUI> _spawnedQuestionRows = new List<QuestionRowUI>();
        /// <summary>
        /// Captured when the tabbed phase starts and used to look up tab definitions by original
        /// index.
        /// </summary>
        private SimpleScenarioSO _activeScenario;
        /// <summary>
        /// Original index of the tab whose content is shown; -1 until the first SelectTab.
        /// </summary>
        private int _activeTabIndex = -1;
        private PendingFeedbackAction _pendingFeedbackAction = PendingFeedbackAction.None;
        /// <summary>
        /// True only for the prompt at the first completed case, where the button needs non-blank
        /// text.
        /// </summary>
        private bool _playerFeedbackMandatory;
        /// <summary>
        /// Set while feedback is being saved so repeated clicks during the await are ignored and
        /// the button is disabled.
        /// </summary>
        private bool _playerFeedbackBusy;
        /// <summary>
        /// Completed count that triggered the open prompt; persisted by
        /// MarkPlayerFeedbackPromptHandled and then reset to 0.
        /// </summary>
        private int _playerFeedbackPromptCompletedCount;

        private void Start()
        {
            // Starting from a fully hidden UI means only panels enabled by a manager event ever
            // appear.
            HideAll();

            if (continueButton != null)
                continueButton.onClick.AddListener(OnContinueClicked);
            if (mcqPreviousButton != null)
                mcqPreviousButton.onClick.AddListener(OnMcqPreviousClicked);
            if (openingDialogueContinueButton != null)
                openingDialogueContinueButton.onClick.AddListener(OnOpeningDialogueContinueClicked);
            if (completeReviewButton != null)
                completeReviewButton.onClick.AddListener(OnCompleteReviewClicked);
            if (completeContinueButton != null)
                completeContinueButton.onClick.AddListener(OnCompleteContinueClicked);
            if (resumeCaseButton != null)
                resumeCaseButton.onClick.AddListener(OnResumeCaseClicked);
            // Exit buttons start hidden; each phase handler decides through UpdateExitButtons
            // which ones to show.
            if (returnToWardButton != null)
            {
                returnToWardButton.onClick.AddListener(ReturnToWard);
                returnToWardButton.gameObject.SetActive(false);
            }
            if (returnToHomeButton != null)
            {
                returnToHomeButton.onClick.AddListener(ReturnToHome);
                returnToHomeButton.gameObject.SetActive(false);
            }
            if (nextPatientButton != null)
            {
                nextPatientButton.onClick.AddListener(GoToNextPatient);
                nextPatientButton.gameObject.SetActive(false);
            }

            if (infoPanel != null)
            {
                infoPanel.SetActive(false);
            }

            if (playerFeedbackButton != null)
                playerFeedbackButton.onClick.AddListener(OnPlayerFeedbackButtonClicked);
            if (playerFeedbackInput != null)
                playerFeedbackInput.onValueChanged.AddListener(OnPlayerFeedbackInputChanged);
            if (playerFeedbackPanel != null)
                playerFeedbackPanel.SetActive(false);

            // Retried here because Unity runs OnEnable before Start, and
            // SimpleScenarioManager.Instance may not be set yet at that point; if it is still null
            // now, no handlers are attached until the component is enabled again.
            TrySubscribe();
        }

        private void OnEnable()
        {
            TrySubscribe();
        }

        private void OnDisable()
        {
            // Unsubscribes only if TrySubscribe succeeded, so a disable before any subscription
            // leaves the manager untouched. Unity calls OnDisable before OnDestroy for an active
            // object, so this is also where manager events are released on destruction.
            var manager = SimpleScenarioManager.Instance;
            if (manager != null && _subscribed)
            {
                UnsubscribeFromEvents(manager);
                _subscribed = false;
            }
        }

        /// <summary>
        /// Guards against double subscription between OnEnable and Start and records whether
        /// OnDisable has anything to remove.
        /// </summary>
        private bool _subscribed;

        private void TrySubscribe()
        {
            if (_subscribed) return;

            var manager = SimpleScenarioManager.Instance;
            if (manager == null) return;

            SubscribeToEvents(manager);
            _subscribed = true;
        }

        /// <summary>
        /// The ten handlers added here must match UnsubscribeFromEvents one for one; a handler
        /// added here but not removed there would stay attached to the manager after this component
        /// is disabled.
        /// </summary>
        private void SubscribeToEvents(SimpleScenarioManager manager)
        {
            manager.OnNurseIntroStarted += HandleNurseIntro;
            manager.OnTabbedPhaseStarted += HandleTabbedPhase;
            manager.OnQuestionAnswered += HandleQuestionAnswered;
            manager.OnSummaryUpdated += HandleSummaryUpdated;
            manager.OnContinueReady += HandleContinueReady;
            manager.OnExamineStarted += HandleExamineStarted;
            manager.OnMCQStarted += HandleMCQStarted;
            manager.OnShowImage += HandleShowImage;
            manager.OnImageDismissed += HandleImageDismissed;
            manager.OnScenarioComplete += HandleScenarioComplete;
        }

        private void UnsubscribeFromEvents(SimpleScenarioManager manager)
        {
            manager.OnNurseIntroStarted -= HandleNurseIntro;
            manager.OnTabbedPhaseStarted -= HandleTabbedPhase;
            manager.OnQuestionAnswered -= HandleQuestionAnswered;
            manager.OnSummaryUpdated -= HandleSummaryUpdated;
            manager.OnContinueReady -= HandleContinueReady;
            manager.OnExamineStarted -= HandleExamineStarted;
            manager.OnMCQStarted -= HandleMCQStarted;
            manager.OnShowImage -= HandleShowImage;
            manager.OnImageDismissed -= HandleImageDismissed;
            manager.OnScenarioComplete -= HandleScenarioComplete;
        }

        // --- Event Handlers ---

        private void HandleNurseIntro(string openingText)
        {
            // In UI mode the opening line gets its own panel and its own Continue button;
            // otherwise the universal Continue is shown and OnContinueClicked dismisses the intro
            // for the NurseIntro phase. A null opening line becomes empty text.
            HideAll();

            // The speaker setting comes from the manager's active scenario, not from the event;
            // with no manager or scenario the non-UI path is taken.
            var scenario = SimpleScenarioManager.Instance?.ActiveScenario;
            if (scenario != null && scenario.openingSpeaker == OpeningSpeaker.UI)
            {
                if (openingDialoguePanel != null)
                {
                    openingDialoguePanel.SetActive(true);
                }
                if (openingDialogueText != null)
                {
                    openingDialogueText.text = openingText ?? string.Empty;
                }

                // Continue stays hidden; the opening panel's Continue button is the dismissal.
                UpdateExitButtons(showHome: true, showPostComplete: false);
                return;
            }

            ShowContinueButton("Continue");
            UpdateExitButtons(showHome: true, showPostComplete: false);
        }

        private void OnOpeningDialogueContinueClicked()
        {
            var manager = SimpleScenarioManager.Instance;
            // Ignores clicks once the phase has moved past NurseIntro, so a late or repeated press
            // cannot dismiss another phase.
            if (manager == null || manager.CurrentPhase != ScenarioPhase.NurseIntro)
            {
                return;
            }

            manager.DismissNurseIntro();
        }

        private void HandleTabbedPhase(List<SimpleTabData> tabs)
        {
            HideAll();
            // Stored so later tab clicks and summary refreshes can resolve tabs, since the event
            // passes only the list.
            _activeScenario = SimpleScenarioManager.Instance?.ActiveScenario;

            if (tabbedDialoguePanel != null)
            {
                tabbedDialoguePanel.SetActive(true);
            }

            BuildTabButtons(tabs);

            // SelectTab takes an original index, so 0 highlights the tab that was first in the
            // incoming list, which may not be the first button after sorting by displayOrder.
            if (tabs != null && tabs.Count > 0)
            {
                SelectTab(0);
            }

            // While the first-time info panel is open, Continue and Home stay hidden, so the
            // player must press Resume Case, and OnResumeCaseClicked then restores them.
            if (TryShowFirstTimeInfoPanel())
            {
                HideContinueButton();
                UpdateExitButtons(showHome: false, showPostComplete: false);
                return;
            }

            ShowContinueButton("Continue");
            UpdateExitButtons(showHome: true, showPostComplete: false);
        }

        private bool TryShowFirstTimeInfoPanel()
        {
            if (infoPanel == null)
            {
                return false;
            }

            // A missing key reads as 0 and shows the panel; any stored non-zero value means it was
            // already dismissed.
            if (PlayerPrefs.GetInt(HasSeenScenarioInfoPanelKey, 0) != 0)
            {
                return false;
            }

            infoPanel.SetActive(true);
            return true;
        }

        private void OnResumeCaseClicked()
        {
            if (infoPanel != null)
            {
                infoPanel.SetActive(false);
            }

            // Save writes PlayerPrefs to disk immediately, so the seen flag survives an abrupt
            // exit.
            PlayerPrefs.SetInt(HasSeenScenarioInfoPanelKey, 1);
            PlayerPrefs.Save();

            ShowContinueButton("Continue");
            UpdateExitButtons(showHome: true, showPostComplete: false);
        }

        private void HandleQuestionAnswered(int tabIndex, int questionIndex, string answerText)
        {
            // Only the visible tab's rows exist, so answers for other tabs are ignored here; those
            // rows read IsQuestionAnswered when their tab is rendered again.
            if (_activeTabIndex != tabIndex) return;

            // The bounds check also covers an empty row list, for example when the prefab or
            // container is missing and no rows were spawned.
            if (questionIndex < 0 || questionIndex >= _spawnedQuestionRows.Count) return;

            var row = _spawnedQuestionRows[questionIndex];
            if (row != null)
            {
                row.SetAnswered(true);
            }
        }

        private void HandleSummaryUpdated(string summaryText)
        {
            // The passed summary text is not used directly; if the visible tab is a Summary tab it
            // is rebuilt, and RenderSummaryTab asks the manager for its linked tab's text.
            if (_activeScenario != null && _activeTabIndex >= 0)
            {
                var tab = _activeScenario.GetTab(_activeTabIndex);
                if (tab != null && tab.tabType == TabType.Summary)
                {
                    RefreshTabContent(_activeTabIndex);
                }
            }
        }

        private void HandleContinueReady()
        {
            ShowContinueButton("Continue");
        }

        private void HandleExamineStarted(string header, AudioClip audioClip)
        {
            // HideAll runs StopExamineAudio, which restores the normal background volume, so the
            // examine volume has to be applied after it, as below.
            HideAll();

            if (examinePanel != null)
            {
                examinePanel.SetActive(true);
            }

            if (examineHeaderText != null)
            {
                examineHeaderText.text = header ?? string.Empty;
            }

            PlayExamineAudio(audioClip);

            SetBackgroundVolume(examineBackgroundVolume);

            ShowContinueButton("Continue");
            // UpdateMcqPreviousButton reads the manager's CurrentPhase at this moment and shows
            // the button only for the MCQ or image phases.
            UpdateMcqPreviousButton();
            UpdateExitButtons(showHome: true, showPostComplete: false);
        }

        private void HandleMCQStarted(SimpleMCQData mcq)
        {
            HideAll();

            SimpleScenarioManager manager = SimpleScenarioManager.Instance;
            // -1 means nothing preselected; a choice the manager has stored for the current MCQ
            // index is restored instead, so revisiting a question shows the earlier pick.
            int currentSelection = -1;
            if (manager != null && manager.TryGetMCQPlayerChoice(manager.CurrentMCQIndex, out int savedChoice))
            {
                currentSelection = savedChoice;
            }

            if (mcqPanel != null)
            {
                mcqPanel.gameObject.SetActive(true);
                mcqPanel.ShowQuestion(mcq, currentSelection);
            }

            ShowContinueButton("Continue");
            UpdateMcqPreviousButton();
            UpdateExitButtons(showHome: true, showPostComplete: false);
        }

        /// <summary>
        /// Unlike the other phase handlers this does not call HideAll, so the MCQ panel stays up
        /// and ShowImage changes its content; only the examine panel and examine audio are cleared,
        /// which also restores the background volume.
        /// </summary>
        private void HandleShowImage(Sprite image, string headline)
        {
            // MCQ-sourced image phases are now a distinct explanation/image phase, not the examine panel.
            StopExamineAudio();

            if (examinePanel != null)
            {
                examinePanel.SetActive(false);
            }

            if (mcqPanel != null)
            {
                mcqPanel.gameObject.SetActive(true);
                mcqPanel.ShowImage(image, headline);
            }

            ShowContinueButton("Continue");
            UpdateMcqPreviousButton();
        }

        private void HandleImageDismissed()
        {
            // Only hides the image inside the MCQ panel; the next phase's handler decides what
            // else changes.
            if (mcqPanel != null)
            {
                mcqPanel.HideImage();
            }
        }

        private void HandleScenarioComplete()
        {
            HideAll();

            if (completePanel != null)
            {
                completePanel.SetActive(true);
            }
            if (completeText != null)
            {
                completeText.text = "Scenario Complete!";
            }

            // Home is hidden from here on; Ward and Next Patient appear only when a department
            // with at least one scenario is active.
            UpdateExitButtons(showHome: false, showPostComplete: HasActiveDepartmentFlow());
        }

        private void OnCompleteReviewClicked()
        {
            // When a feedback prompt is due the review is deferred, and
            // ExecutePendingFeedbackAction runs it after the panel is submitted or skipped.
            if (TryBeginPlayerFeedback(PendingFeedbackAction.Review))
            {
                return;
            }

            ExecuteCompleteReview();
        }

        private void OnCompleteContinueClicked()
        {
            if (TryBeginPlayerFeedback(PendingFeedbackAction.Continue))
            {
                return;
            }

            ExecuteCompleteContinue();
        }

        /// <summary>
        /// Result page Continue (review flow) — advances to the Remarks page.
        /// </summary>
        private void OnReviewResultContinue()
        {
            SimpleScenarioManager manager = SimpleScenarioManager.Instance;
            if (reviewPanel == null || manager == null)
            {
                return;
            }

            // Answer records are fetched when the player advances, so the Remarks page shows the
            // manager's state at that moment.
            reviewPanel.ShowRemarks(manager.GetMCQAnswerRecords());
        }

        private void OnReviewRemarksPrevious()
        {
            if (reviewPanel != null)
            {
                reviewPanel.ShowResultPage();
            }
        }

        private void OnReviewRemarksContinue()
        {
            if (reviewPanel != null)
            {
                reviewPanel.Hide();
            }
            // The scenario is finished only when the player leaves the Remarks page, since
            // ExecuteCompleteReview does not call FinishScenario; Ward and Next Patient are hidden
            // from this point.
            UpdateExitButtons(showHome: false, showPostComplete: false);
            SimpleScenarioManager.Instance?.FinishScenario();
        }

        /// <summary>
        /// Like ReturnToWard, goes through TryBeginPlayerFeedback first, so a due prompt is shown
        /// before ExecuteGoToNextPatient runs.
        /// </summary>
        public void GoToNextPatient()
        {
            if (TryBeginPlayerFeedback(PendingFeedbackAction.NextPatient))
            {
                return;
            }

            ExecuteGoToNextPatient();
        }

        public void ReturnToWard()
        {
            if (TryBeginPlayerFeedback(PendingFeedbackAction.ReturnToWard))
            {
                return;
            }

            ExecuteReturnToWard();
        }

        public void ReturnToHome()
        {
            // Unlike Ward and Next Patient, leaving for home skips the feedback prompt and calls
            // EndScenario instead of FinishScenario.
            HideAll();

            SimpleScenarioManager.Instance?.EndScenario();

            if (DepartmentManager.Instance != null)
            {
                DepartmentManager.Instance.ReturnToHome();
            }
            else
            {
                Debug.LogWarning("[SimpleScenarioUI] Return to Home pressed but DepartmentManager.Instance is null.");
            }
        }

        private static bool HasActiveDepartmentFlow()
        {
            // A department with a ScenarioCount of 0 counts as no department flow, so the
            // post-complete buttons stay hidden.
            return DepartmentManager.Instance != null
                && DepartmentManager.Instance.ActiveDepartment != null
                && DepartmentManager.Instance.ActiveDepartment.ScenarioCount > 0;
        }

        /// <summary>
        /// Home is shown during scenario play.
        /// </summary>
        private void UpdateExitButtons(bool showHome, bool showPostComplete)
        {
            // Every button's active state is set outright on each call, so callers pass the full
            // desired set rather than toggling.
            if (returnToHomeButton != null)
            {
                returnToHomeButton.gameObject.SetActive(showHome);
            }
            if (returnToWardButton != null)
            {
                returnToWardButton.gameObject.SetActive(showPostComplete);
            }
            if (nextPatientButton != null)
            {
                nextPatientButton.gameObject.SetActive(showPostComplete);
            }
        }

        /// <summary>
        /// Prompt when total completed cases (across all departments) is 1, 6, 11, ... and not yet prompted for that count.
        /// </summary>
        private static bool TryGetPlayerFeedbackPromptCount(out int completed)
        {
            // Worked example: with 6 completed cases, (6 - 1) % 5 is 0, so a prompt is due unless
            // 6 is already stored as the last prompted count; with 7, 6 % 5 is 1 and no prompt
            // appears. A count of 0 never prompts, and without DepartmentManager the method
            // returns false.
            completed = 0;
            if (DepartmentManager.Instance == null)
            {
                return false;
            }

            DepartmentManager.Instance.GetOverallCompletedAndTotal(out completed, out _);
            if (completed < 1 || (completed - 1) % 5 != 0)
            {
                return false;
            }

            // A missing key reads as 0, which can never equal a qualifying count, so the first
            // qualifying count always prompts.
            int lastPromptCompleted = PlayerPrefs.GetInt(PlayerFeedbackLastPromptCompletedKey, 0);
            return completed != lastPromptCompleted;
        }

        /// <summary>
        /// Shows the player feedback panel when a 1st / 6th / 11th completion is reached.
        /// The first prompt (case #1) is mandatory; later prompts can be skipped.
        /// </summary>
        /// <returns>True when feedback is required before the requested action.</returns>
        private bool TryBeginPlayerFeedback(PendingFeedbackAction action)
        {
            if (playerFeedbackPanel == null || action == PendingFeedbackAction.None)
            {
                return false;
            }

            if (!TryGetPlayerFeedbackPromptCount(out int completed))
            {
                return false;
            }

            // The requested action and triggering count are captured now so the button handler can
            // finish the job later, after the complete panel is hidden below.
            _pendingFeedbackAction = action;
            _playerFeedbackPromptCompletedCount = completed;
            _playerFeedbackMandatory = completed == 1;
            _playerFeedbackBusy = false;

            if (completePanel != null)
            {
                completePanel.SetActive(false);
            }

            // Exit and Continue buttons are hidden so the feedback panel is the only way forward
            // until it closes.
            UpdateExitButtons(showHome: false, showPostComplete: false);
            HideContinueButton();

            if (playerFeedbackInput != null)
            {
                // SetTextWithoutNotify does not fire onValueChanged, so the button state is
                // refreshed explicitly right after.
                playerFeedbackInput.SetTextWithoutNotify(string.Empty);
            }

            RefreshPlayerFeedbackButtonState();
            playerFeedbackPanel.SetActive(true);
            return true;
        }

        private void MarkPlayerFeedbackPromptHandled()
        {
            // A count of 0 means no prompt is pending, so nothing is written.
            if (_playerFeedbackPromptCompletedCount <= 0)
            {
                return;
            }

            PlayerPrefs.SetInt(PlayerFeedbackLastPromptCompletedKey, _playerFeedbackPromptCompletedCount);
            PlayerPrefs.Save();
            _playerFeedbackPromptCompletedCount = 0;
        }

        private void OnPlayerFeedbackInputChanged(string _)
        {
            RefreshPlayerFeedbackButtonState();
        }

        private void RefreshPlayerFeedbackButtonState()
        {
            // Mandatory prompt: the label stays Resume Case and the button works only with
            // non-blank text. Optional prompt: the label switches between Resume Case and Skip,
            // and the button works whenever no save is running.
            bool hasText = HasPlayerFeedbackText();

            if (playerFeedbackButtonText != null)
            {
                if (_playerFeedbackMandatory)
                {
                    playerFeedbackButtonText.text = ResumeCaseLabel;
                }
                else
                {
                    playerFeedbackButtonText.text = hasText ? ResumeCaseLabel : SkipLabel;
                }
            }

            if (playerFeedbackButton != null)
            {
                if (_playerFeedbackMandatory)
                {
                    playerFeedbackButton.interactable = hasText && !_playerFeedbackBusy;
                }
                else
                {
                    playerFeedbackButton.interactable = !_playerFeedbackBusy;
                }
            }
        }

        private bool HasPlayerFeedbackText()
        {
            if (playerFeedbackInput == null)
            {
                return false;
            }

            // Whitespace-only input counts as empty, so it neither satisfies a mandatory prompt
            // nor gets saved.
            return !string.IsNullOrWhiteSpace(playerFeedbackInput.text);
        }

        /// <summary>
        /// Runs as an async void button listener; the busy flag, set before the first await, is
        /// what blocks a second click while the save is in flight.
        /// </summary>
        private async void OnPlayerFeedbackButtonClicked()
        {
            if (_playerFeedbackBusy || _pendingFeedbackAction == PendingFeedbackAction.None)
            {
                return;
            }

            bool hasText = HasPlayerFeedbackText();
            // Checked here as well as through interactable, so a mandatory prompt with blank text
            // does nothing.
            if (_playerFeedbackMandatory && !hasText)
            {
                return;
            }

            _playerFeedbackBusy = true;
            RefreshPlayerFeedbackButtonState();

            // Skipping an optional prompt saves nothing but still marks the prompt handled below,
            // so it does not reappear for this count.
            if (hasText)
            {
                string feedbackText = playerFeedbackInput.text.Trim();
                await SavePlayerFeedbackAsync(feedbackText);
            }

            MarkPlayerFeedbackPromptHandled();

            // The action is copied and cleared before it runs, so anything it triggers sees no
            // pending feedback.
            PendingFeedbackAction action = _pendingFeedbackAction;
            _pendingFeedbackAction = PendingFeedbackAction.None;
            _playerFeedbackBusy = false;

            if (playerFeedbackPanel != null)
            {
                playerFeedbackPanel.SetActive(false);
            }

            if (playerFeedbackInput != null)
            {
                playerFeedbackInput.SetTextWithoutNotify(string.Empty);
            }

            ExecutePendingFeedbackAction(action);
        }

        /// <summary>
        /// Saves feedback using a shared 1-based index (local PlayerPrefs + cloud).
        /// </summary>
        private async Task SavePlayerFeedbackAsync(string text)
        {
            // Worked example: local count 2 and cloud count 3 give nextIndex 4; taking the maximum
            // keeps indices from repeating when one side is behind. A failed cloud read leaves
            // cloudCount at 0 and falls back to the local count.
            int localCount = PlayerPrefs.GetInt(PlayerFeedbackCountPrefsKey, 0);
            int cloudCount = 0;

            // FindFirstObjectByType searches the loaded scene on each save; without a sync object
            // only the local index advances and the text itself is not stored.
            ProfileCloudSync sync = FindFirstObjectByType<ProfileCloudSync>();
            if (sync != null)
            {
                try
                {
                    cloudCount = await sync.GetFeedbackCount();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[SimpleScenarioUI] Failed to read FeedbackCount: {ex.Message}");
                }
            }

            int nextIndex = Math.Max(localCount, cloudCount) + 1;

            if (sync == null)
            {
                PlayerPrefs.SetInt(PlayerFeedbackCountPrefsKey, nextIndex);
                PlayerPrefs.Save();
                Debug.LogWarning("[SimpleScenarioUI] ProfileCloudSync not found; feedback index kept locally only.");
                return;
            }

            try
            {
                // The local count is updated only after the cloud save completes, so when it
                // throws PlayerPrefs keeps its old value and the next save computes the same
                // index.
                await sync.SaveFeedback(nextIndex, text);
                PlayerPrefs.SetInt(PlayerFeedbackCountPrefsKey, nextIndex);
                PlayerPrefs.Save();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[SimpleScenarioUI] Failed to save feedback to cloud: {ex}");
            }
        }

        private void ExecutePendingFeedbackAction(PendingFeedbackAction action)
        {
            // None, or any value not listed, runs nothing.
            switch (action)
            {
                case PendingFeedbackAction.Review:
                    ExecuteCompleteReview();
                    break;
                case PendingFeedbackAction.Continue:
                    ExecuteCompleteContinue();
                    break;
                case PendingFeedbackAction.NextPatient:
                    ExecuteGoToNextPatient();
                    break;
                case PendingFeedbackAction.ReturnToWard:
                    ExecuteReturnToWard();
                    break;
            }
        }

        private void ExecuteCompleteReview()
        {
            SimpleScenarioManager manager = SimpleScenarioManager.Instance;
            if (manager == null || reviewPanel == null)
            {
                return;
            }

            // Title and department fall back to empty strings when the scenario or active
            // department is absent.
            string caseName = manager.ActiveScenario != null
                ? manager.ActiveScenario.scenarioTitle
                : string.Empty;
            string departmentName = DepartmentManager.Instance != null
                && DepartmentManager.Instance.ActiveDepartment != null
                ? DepartmentManager.Instance.ActiveDepartment.departmentName
                : string.Empty;
            // Records the feedback-submitted analytics event when the review opens, whether or not
            // the feedback panel was shown. The case is the one just finished (DepartmentManager has
            // already moved on to the next one); the department falls back to empty when
            // DepartmentManager is absent.
            AnalyticsManager.Instance?.TrackFeedbackSubmitted(caseName, departmentName);

            if (completePanel != null)
            {
                completePanel.SetActive(false);
            }

            // The three callbacks drive the rest of the review: result Continue opens Remarks,
            // Remarks Previous returns to the result page, and Remarks Continue closes the review
            // and finishes the scenario.
            var result = manager.GetMCQResult();
            reviewPanel.ShowResult(
                result,
                OnReviewResultContinue,
                OnReviewRemarksPrevious,
                OnReviewRemarksContinue);
        }

        private void ExecuteCompleteContinue()
        {
            if (completePanel != null)
            {
                completePanel.SetActive(false);
            }

            // Finishes the scenario directly, without opening the review.
            SimpleScenarioManager.Instance?.FinishScenario();
        }

        private void ExecuteGoToNextPatient()
        {
            // UI is cleared and the scenario finished before DepartmentManager moves on, so
            // nothing from the finished case is left on screen.
            HideAll();

            SimpleScenarioManager.Instance?.FinishScenario();

            if (DepartmentManager.Instance != null)
            {
                DepartmentManager.Instance.GoToNextPatient();
            }
            else
            {
                Debug.LogWarning("[SimpleScenarioUI] Next Patient pressed but DepartmentManager.Instance is null.");
            }
        }

        private void ExecuteReturnToWard()
        {
            HideAll();

            SimpleScenarioManager.Instance?.FinishScenario();

            if (DepartmentManager.Instance != null)
            {
                DepartmentManager.Instance.ReturnToWard();
            }
            else
            {
                Debug.LogWarning("[SimpleScenarioUI] Return to Ward pressed but DepartmentManager.Instance is null.");
            }
        }

        /// <summary>
        /// Continue button routes to the correct phase action based on the current phase.
        /// </summary>
        private void OnContinueClicked()
        {
            var manager = SimpleScenarioManager.Instance;
            if (manager == null) return;

            // Each phase maps to one manager call; any phase not listed leaves the button doing
            // nothing.
            switch (manager.CurrentPhase)
            {
                case ScenarioPhase.NurseIntro:
                    manager.DismissNurseIntro();
                    break;

                case ScenarioPhase.TabbedDialogue:
                    manager.ProceedToMCQ();
                    break;

                case ScenarioPhase.Examine:
                    manager.DismissExamine();
                    break;

                case ScenarioPhase.MCQPhase:
                    var mcq = manager.CurrentMCQ;
                    // A question flagged dontAnswer skips submission; otherwise the panel's
                    // selection is submitted, or -1 when nothing is selected or the panel is
                    // missing. ContinueAfterMCQResult runs in both cases.
                    if (mcq == null || !mcq.dontAnswer)
                    {
                        int selectedIndex = mcqPanel != null && mcqPanel.HasSelection
                            ? mcqPanel.SelectedChoiceIndex
                            : -1;
                        manager.SubmitMCQAnswer(selectedIndex);
                    }
                    manager.ContinueAfterMCQResult();
                    break;

                case ScenarioPhase.ShowingImage:
                    manager.DismissImage();
                    break;
            }
        }

        private void OnMcqPreviousClicked()
        {
            SimpleScenarioManager manager = SimpleScenarioManager.Instance;
            // Returns early when the manager reports no earlier question, matching the button's
            // disabled state.
            if (manager == null || !manager.CanGoToPreviousMCQ)
            {
                return;
            }

            var mcq = manager.CurrentMCQ;
            // A choice made on the current question is submitted, as Continue would, before
            // leaving it; with no selection or a dontAnswer question nothing is submitted.
            if (manager.CurrentPhase == ScenarioPhase.MCQPhase && mcq != null && !mcq.dontAnswer
                && mcqPanel != null && mcqPanel.HasSelection)
            {
                manager.SubmitMCQAnswer(mcqPanel.SelectedChoiceIndex);
            }

            manager.GoToPreviousMCQ();
        }

        private void UpdateMcqPreviousButton()
        {
            if (mcqPreviousButton == null)
            {
                return;
            }

            SimpleScenarioManager manager = SimpleScenarioManager.Instance;
            // The button is visible in both MCQ and image phases but clickable only when the
            // manager reports an earlier question.
            bool inMcqFlow = manager != null
                && (manager.CurrentPhase == ScenarioPhase.MCQPhase || manager.CurrentPhase == ScenarioPhase.ShowingImage);

            mcqPreviousButton.gameObject.SetActive(inMcqFlow);
            mcqPreviousButton.interactable = inMcqFlow && manager.CanGoToPreviousMCQ;
        }

        private void ShowContinueButton(string text)
        {
            if (continueButton != null)
            {
                continueButton.gameObject.SetActive(true);
                continueButton.interactable = true;
            }
            if (continueButtonText != null)
            {
                continueButtonText.text = text;
            }
        }

        private void HideContinueButton()
        {
            if (continueButton != null)
            {
                continueButton.gameObject.SetActive(false);
            }
            // Hiding Continue also hides Previous, so HideAll clears both; handlers that need
            // Previous call UpdateMcqPreviousButton after showing Continue.
            HideMcqPreviousButton();
        }

        private void HideMcqPreviousButton()
        {
            if (mcqPreviousButton != null)
            {
                mcqPreviousButton.gameObject.SetActive(false);
            }
        }

        // --- Tabs ---

        private void BuildTabButtons(List<SimpleTabData> tabs)
        {
            // Old buttons are cleared first, so a null list or missing prefab leaves the tab bar
            // empty.
            ClearTabs();

            if (tabs == null || tabContainer == null || tabButtonPrefab == null) return;

            // Sort by displayOrder
            var sorted = new List<(int originalIndex, SimpleTabData tab)>();
            // Each entry keeps its index in the incoming list, which buttons report back on click
            // and which GetTab and the manager use. List.Sort is not stable, so tabs with equal
            // displayOrder have no guaranteed relative order.
            for (int i = 0; i < tabs.Count; i++)
            {
                sorted.Add((i, tabs[i]));
            }
            sorted.Sort((a, b) => a.tab.displayOrder.CompareTo(b.tab.displayOrder));

            for (int i = 0; i < sorted.Count; i++)
            {
                var (origIndex, tab) = sorted[i];
                var tabBtn = Instantiate(tabButtonPrefab, tabContainer);
                tabBtn.Initialize(origIndex, tab.tabName, OnTabClicked);
                _spawnedTabs.Add(tabBtn);
            }
        }

        private void OnTabClicked(int tabIndex)
        {
            SelectTab(tabIndex);
        }

        private void SelectTab(int tabIndex)
        {
            _activeTabIndex = tabIndex;

            for (int i = 0; i < _spawnedTabs.Count; i++)
            {
                // Highlighting matches each button's stored original index, not its position in
                // _spawnedTabs.
                _spawnedTabs[i].SetSelected(_spawnedTabs[i].TabIndex == tabIndex);
            }

            RefreshTabContent(tabIndex);
        }

        private void RefreshTabContent(int tabIndex)
        {
            // ClearContent also empties the question-row list, so rows of the previous tab can no
            // longer be marked by HandleQuestionAnswered.
            ClearContent();

            if (_activeScenario == null) return;

            var tab = _activeScenario.GetTab(tabIndex);
            if (tab == null) return;

            // The summary panel is hidden before every render, and only RenderSummaryTab turns it
            // back on.
            if (summaryPanel != null)
            {
                summaryPanel.SetActive(false);
            }

            switch (tab.tabType)
            {
                case TabType.Question:
                    RenderQuestionAnswerTab(tabIndex, tab);
                    break;
                case TabType.Summary:
                    RenderSummaryTab(tab);
                    break;
                case TabType.StaticList:
                    RenderStaticListTab(tab);
                    break;
            }

            // Scroll to top
            if (contentScrollRect != null)
            {
                contentScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        private void RenderQuestionAnswerTab(int tabIndex, SimpleTabData tab)
        {
            if (tab.questions == null || contentContainer == null || questionRowPrefab == null) return;

            var manager = SimpleScenarioManager.Instance;
            _spawnedQuestionRows.Clear();

            for (int i = 0; i < tab.questions.Count; i++)
            {
                var question = tab.questions[i];
                // Answered state comes from the manager, so revisiting a tab shows rows already
                // asked.
                bool isAnswered = manager != null && manager.IsQuestionAnswered(tabIndex, i);

                var row = Instantiate(questionRowPrefab, contentContainer);
                // The row receives the string returned by
                // ScenarioPlayerIdentity.ResolveQuestionText, not the raw questionText.
                string resolvedQuestionText = ScenarioPlayerIdentity.ResolveQuestionText(question.questionText);
                row.Initialize(tabIndex, i, resolvedQuestionText, isAnswered, OnQuestionClicked);
                _spawnedContent.Add(row.gameObject);
                _spawnedQuestionRows.Add(row);
            }
        }

        private void RenderSummaryTab(SimpleTabData tab)
        {
            if (summaryPanel == null || summaryText == null) return;

            summaryPanel.SetActive(true);

            var manager = SimpleScenarioManager.Instance;
            // With no manager, no linked tab name, or empty summary text, the placeholder message
            // is shown.
            if (manager != null && !string.IsNullOrEmpty(tab.linkedTabName))
            {
                string summary = manager.GetSummaryText(tab.linkedTabName);
                summaryText.text = string.IsNullOrEmpty(summary) ? "No information gathered yet." : summary;
            }
            else
            {
                summaryText.text = "No information gathered yet.";
            }
        }

        private void RenderStaticListTab(SimpleTabData tab)
        {
            if (tab.entries == null || contentContainer == null || staticListEntryPrefab == null) return;

            for (int i = 0; i < tab.entries.Count; i++)
            {
                var entry = Instantiate(staticListEntryPrefab, contentContainer);
                var textComponent = entry.GetComponentInChildren<TextMeshProUGUI>();
                if (textComponent != null)
                {
                    textComponent.text = tab.entries[i];
                }
                _spawnedContent.Add(entry);
            }
        }

        private void OnQuestionClicked(int tabIndex, int questionIndex)
        {
            // Clicking only forwards to the manager; the row is marked answered through
            // HandleQuestionAnswered, not here.
            SimpleScenarioManager.Instance?.AnswerQuestion(tabIndex, questionIndex);
        }

        // --- Panel Management ---

        private void HideAll()
        {
            // Stopping examine audio here also restores the background volume, so every phase
            // change ends the ducking.
            StopExamineAudio();

            if (openingDialoguePanel != null) openingDialoguePanel.SetActive(false);
            if (tabbedDialoguePanel != null) tabbedDialoguePanel.SetActive(false);
            if (examinePanel != null) examinePanel.SetActive(false);
            if (mcqPanel != null) mcqPanel.Hide();
            if (completePanel != null) completePanel.SetActive(false);
            if (reviewPanel != null) reviewPanel.Hide();
            if (infoPanel != null) infoPanel.SetActive(false);
            if (playerFeedbackPanel != null) playerFeedbackPanel.SetActive(false);
            // Exit buttons and Continue are hidden too; each phase handler shows what it needs
            // after calling HideAll.
            UpdateExitButtons(false, false);
            HideContinueButton();
        }

        private void PlayExamineAudio(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            if (examineAudioSource == null)
            {
                examineAudioSource = GetComponent<AudioSource>();
            }

            if (examineAudioSource == null)
            {
                examineAudioSource = gameObject.AddComponent<AudioSource>();
            }

            // Stopping first makes a new clip start from its beginning even if another clip is
            // still playing.
            examineAudioSource.Stop();
            examineAudioSource.clip = clip;
            examineAudioSource.Play();
        }

        private void StopExamineAudio()
        {
            if (examineAudioSource != null && examineAudioSource.isPlaying)
            {
                examineAudioSource.Stop();
            }

            // Restore the ducked background music for every non-examine phase.
            SetBackgroundVolume(normalBackgroundVolume);
        }

        private void SetBackgroundVolume(float volume)
        {
            if (backgroundAudioSource != null)
            {
                backgroundAudioSource.volume = volume;
            }
        }

        // --- Cleanup ---

        private void ClearTabs()
        {
            // Null entries are skipped because Unity objects compare equal to null once destroyed,
            // for example during scene teardown.
            for (int i = 0; i < _spawnedTabs.Count; i++)
            {
                if (_spawnedTabs[i] != null)
                    Destroy(_spawnedTabs[i].gameObject);
            }
            _spawnedTabs.Clear();
        }

        private void ClearContent()
        {
            for (int i = 0; i < _spawnedContent.Count; i++)
            {
                if (_spawnedContent[i] != null)
                    Destroy(_spawnedContent[i]);
            }
            _spawnedContent.Clear();
            // Question rows were destroyed through _spawnedContent above, so this only drops the
            // references.
            _spawnedQuestionRows.Clear();
        }

        private void OnDestroy()
        {
            // Spawned UI is destroyed, then the button listeners added in Start are removed.
            ClearTabs();
            ClearContent();

            if (continueButton != null)
                continueButton.onClick.RemoveListener(OnContinueClicked);
            if (mcqPreviousButton != null)
                mcqPreviousButton.onClick.RemoveListener(OnMcqPreviousClicked);
            if (openingDialogueContinueButton != null)
                openingDialogueContinueButton.onClick.RemoveListener(OnOpeningDialogueContinueClicked);
            if (completeReviewButton != null)
                completeReviewButton.onClick.RemoveListener(OnCompleteReviewClicked);
            if (completeContinueButton != null)
                completeContinueButton.onClick.RemoveListener(OnCompleteContinueClicked);
            if (resumeCaseButton != null)
                resumeCaseButton.onClick.RemoveListener(OnResumeCaseClicked);
            if (returnToWardButton != null)
                returnToWardButton.onClick.RemoveListener(ReturnToWard);
            if (returnToHomeButton != null)
                returnToHomeButton.onClick.RemoveListener(ReturnToHome);
            if (nextPatientButton != null)
            {
                nextPatientButton.onClick.RemoveListener(GoToNextPatient);
            }
        }
    }
}
