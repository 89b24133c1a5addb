/*
 * Runs the hospital-ward flow: picking a department, moving the player between bays with a fade,
 * and keeping each department's case progress in PlayerPrefs, with an optional copy in the cloud.
 * SelectDepartment loads the saved next-case index and shows a warning panel. BeginWard then fades
 * the player to that bay's OUT point and opens the scenario info panel, and BeginCurrentScenario
 * snaps the player to the IN point and starts the scenario. When SimpleScenarioManager reports
 * completion, the case is marked done, its score is stored, the index advances and a snapshot is
 * pushed to the cloud; GoToNextPatient then moves to the next bay or to the all-cases-complete
 * platform. The active config, department, case index and the _isTransitioning flag are shared by
 * every entry point, and the flag makes overlapping requests return early.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Dalvania.Departments;
using Dalvania.ScenarioSimplified;

public class DepartmentManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance and cleared in OnDestroy. ClearLocalProgressIfAvailable
    /// falls back to a scene search when it is null.
    /// </summary>
    public static DepartmentManager Instance { get; private set; }

    /// <summary>
    /// Moved by every transition coroutine and by TransitionToBayIn. Those paths dereference it
    /// directly; only TransitionToAllCaseComplete checks it for null first.
    /// </summary>
    [Header("Player")]
    [Tooltip("The player GameObject to teleport.")]
    [SerializeField] private GameObject player;

    /// <summary>
    /// Optional overlay. It is switched on before the first wait and off after the second, so the
    /// teleport happens while it covers the screen.
    /// </summary>
    [Header("Transition")]
    [Tooltip("Full-screen transition image used during teleport.")]
    [SerializeField] private GameObject transitionImage;
    /// <summary>
    /// Passed to WaitForSeconds before the player is moved.
    /// </summary>
    [Tooltip("Duration in seconds the transition stays before teleport.")]
    [SerializeField] private float transitionInDuration = 1f;
    /// <summary>
    /// Passed to WaitForSeconds after the player is moved and before the overlay hides and
    /// _isTransitioning clears.
    /// </summary>
    [Tooltip("Duration in seconds the transition stays after teleport.")]
    [SerializeField] private float transitionOutDuration = 1f;

    [Header("UI Panels")]
    [Tooltip("The departments selection panel (main menu departments list).")]
    [SerializeField] private GameObject departmentsPanel;
    /// <summary>
    /// Hidden together with departmentsPanel when a department is selected. No other code in this
    /// class shows it again.
    /// </summary>
    [SerializeField] private GameObject departments1Panel;
    [Tooltip("Root main menu shown when returning home. Assign the same object as DalvaniaManager.mainMenu.")]
    [SerializeField] private GameObject mainMenu;
    [Tooltip("The 'Before You Begin' warning panel root. Can start disabled — DepartmentManager enables it.")]
    [SerializeField] private GameObject wardsWarningPanel;
    [Tooltip("The Scenario Info panel that shows case number, name, bay, and Begin Scenario button.")]
    [SerializeField] private ScenarioInfoPanelUI scenarioInfoPanel;

    /// <summary>
    /// The panel's two buttons are bound by WireAllCasesCompleteButtons in Awake and again on every
    /// ShowAllCasesCompletePanel.
    /// </summary>
    [Header("All Cases Complete")]
    [Tooltip("Shown after Next Patient when every case in the ward is finished.")]
    [SerializeField] private GameObject allCasesCompletePanel;
    [Tooltip("Opens the standalone ward cases review panel for the active ward.")]
    [SerializeField] private Button reviewWardProgressButton;
    [Tooltip("Returns to the departments list so the player can choose another ward.")]
    [SerializeField] private Button playAnotherWardButton;
    [Tooltip("Standalone review panel (not My Progress). Auto-found if left empty.")]
    [SerializeField] private WardCasesReviewUI wardCasesReviewUI;

    [Header("Ward Already Complete Notice")]
    [Tooltip("Short notice shown when selecting a department that is already fully complete. Auto-hides after the duration below.")]
    [SerializeField] private GameObject wardAlreadyCompleteNotice;
    [Tooltip("Seconds before the ward-already-complete notice hides itself.")]
    [SerializeField] private float wardAlreadyCompleteNoticeDuration = 3f;

    /// <summary>
    /// Resolved in Start by ResolveDefaultBayDepartment.
    /// </summary>
    [Tooltip("Bay parent shown at start before any department is selected. Defaults to Cardiology if left empty.")]
    [SerializeField] private DepartmentSceneConfig defaultBayDepartment;

    [Header("Ward Return")]
    [Tooltip("World position the player is teleported to when pressing Return to Ward or Return to Home.")]
    [SerializeField] private Transform wardReturnPosition;

    /// <summary>
    /// Filled lazily by CacheDepartmentConfigs only while it is empty. Once it has entries it is
    /// never rebuilt, so configs created later are not picked up.
    /// </summary>
    [Header("Department Bays")]
    [Tooltip("All department scene configs. Used to show only the selected department's bays. Leave empty to auto-find every DepartmentSceneConfig in the scene.")]
    [SerializeField] private System.Collections.Generic.List<DepartmentSceneConfig> allDepartmentConfigs = new System.Collections.Generic.List<DepartmentSceneConfig>();

    /// <summary>
    /// Cached by ResolveProfileCloudSync after the first successful lookup.
    /// </summary>
    [Header("Cloud Sync")]
    [Tooltip("Optional. Used to push/pull department progress. Auto-found if left empty.")]
    [SerializeField] private ProfileCloudSync profileCloudSync;

    /// <summary>
    /// The ward being played. SelectDepartment sets it and ReturnToHome clears it; ReturnToWard
    /// leaves it in place.
    /// </summary>
    private DepartmentSceneConfig _activeConfig;
    private DepartmentScenarioData _activeDepartment;
    /// <summary>
    /// Zero-based index of the case in progress. It also selects the bay, because bay getters on
    /// the config are called with the same index.
    /// </summary>
    private int _currentCaseIndex;
    /// <summary>
    /// Set only by the three transition coroutines, for the whole fade. TransitionToBayIn is
    /// instant and never sets it.
    /// </summary>
    private bool _isTransitioning;
    /// <summary>
    /// Handle of the pending auto-hide, kept so a repeated show or an explicit hide can stop the
    /// old timer.
    /// </summary>
    private Coroutine _wardAlreadyCompleteNoticeRoutine;

    /// <summary>Department being played (null when idle on main menu). Ward UI subscribes here.</summary>
    public DepartmentScenarioData ActiveDepartment => _activeDepartment;

    /// <summary>
    /// Null whenever ActiveDepartment is null; both are assigned and cleared together.
    /// </summary>
    public DepartmentSceneConfig ActiveConfig => _activeConfig;

    public int CurrentCaseIndex => _currentCaseIndex;

    /// <summary>1-based case number.</summary>
    public int CurrentCaseNumber => _currentCaseIndex + 1;

    /// <summary>1-based bay number.</summary>
    public int CurrentBayNumber => _currentCaseIndex + 1;

    /// <summary>
    /// Null when idle. It also returns whatever GetScenario returns for an index past the end, for
    /// example after the last case completes.
    /// </summary>
    public SimpleScenarioSO CurrentScenarioData =>
        _activeDepartment != null ? _activeDepartment.GetScenario(_currentCaseIndex) : null;

    /// <summary>
    /// Falls back to an empty string so log lines and the analytics calls never receive null.
    /// </summary>
    public string CurrentCaseName => CurrentScenarioData != null
        ? CurrentScenarioData.scenarioTitle
        : "";

    /// <summary>Fires when the player has arrived at a bay OUT position.
    /// Consumers (e.g. WardCardUI) can use this to keep a visible case
    /// card in sync.</summary>
    public event Action<DepartmentScenarioData, int> OnArrivedAtBay;

    /// <summary>Fires when a patient interview scenario actually begins (after warning → bay IN).</summary>
    public event Action<SimpleScenarioSO> OnScenarioStarted;

    /// <summary>Fires immediately after progress is persisted for a completed case.</summary>
    public event Action<DepartmentScenarioData, int> OnProgressSaved;

    /// <summary>
    /// Keeps a single live manager. A second instance destroys its whole GameObject, not just this
    /// component, and returns before it can bind the buttons.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        WireAllCasesCompleteButtons();
    }

    /// <summary>
    /// Safe to call repeatedly, because BindButton replaces the click event instead of adding to
    /// it.
    /// </summary>
    private void WireAllCasesCompleteButtons()
    {
        BindButton(reviewWardProgressButton, OnReviewWardProgress);
        BindButton(playAnotherWardButton, OnPlayAnotherWard);
    }

    /// <summary>
    /// Assigning a fresh ButtonClickedEvent drops every existing listener on that button, including
    /// any added in the inspector, so only the given action runs on click.
    /// </summary>
    private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button == null)
        {
            return;
        }

        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
    }

    /// <summary>
    /// Only subscribes if SimpleScenarioManager already exists at enable time; Start repeats the
    /// subscription in case it did not.
    /// </summary>
    private void OnEnable()
    {
        if (SimpleScenarioManager.Instance != null)
        {
            SimpleScenarioManager.Instance.OnScenarioComplete += HandleScenarioComplete;
        }
    }

    private void OnDisable()
    {
        if (SimpleScenarioManager.Instance != null)
        {
            SimpleScenarioManager.Instance.OnScenarioComplete -= HandleScenarioComplete;
        }
    }

    /// <summary>
    /// The identity check stops a destroyed duplicate from clearing the reference held by the real
    /// instance.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Unsubscribing before subscribing means the handler stays attached exactly once, whether or
    /// not OnEnable already attached it.
    /// </summary>
    private void Start()
    {
        if (SimpleScenarioManager.Instance != null)
        {
            SimpleScenarioManager.Instance.OnScenarioComplete -= HandleScenarioComplete;
            SimpleScenarioManager.Instance.OnScenarioComplete += HandleScenarioComplete;
        }

        CacheDepartmentConfigs();
        // With no inspector default and no config named Cardiology, a null is passed and every
        // department's bays are hidden.
        ApplyDepartmentBayVisibility(ResolveDefaultBayDepartment());
    }

    /// <summary>Called by a department's button. Hooks the selected department
    /// to this manager, loads the saved ward progress, and shows the
    /// "Before You Begin" warning panel. Actual movement happens in
    /// <see cref="BeginWard"/> once the user acknowledges.</summary>
    public void SelectDepartment(DepartmentSceneConfig sceneConfig)
    {
        // Each check returns early and leaves the active department unchanged, so a rejected
        // selection does not disturb a ward already in play.
        if (sceneConfig == null)
        {
            Debug.LogError("[DepartmentManager] SelectDepartment called with null sceneConfig.");
            return;
        }

        DepartmentScenarioData data = sceneConfig.DepartmentData;
        if (data == null)
        {
            Debug.LogError("[DepartmentManager] DepartmentSceneConfig has no DepartmentData assigned.");
            return;
        }

        if (data.ScenarioCount == 0)
        {
            Debug.LogWarning($"[DepartmentManager] Department '{data.departmentName}' has no scenarios.");
            return;
        }

        if (_isTransitioning)
        {
            Debug.LogWarning("[DepartmentManager] Already transitioning, ignoring SelectDepartment call.");
            return;
        }

        // A finished ward is refused here, so the saved index read below is always lower than
        // ScenarioCount whenever the panel is shown.
        if (IsWardFullyComplete(data))
        {
            Debug.Log($"[DepartmentManager] '{data.departmentName}' is fully complete — blocking re-entry.");
            ShowWardAlreadyCompleteNotice();
            return;
        }

        _activeConfig = sceneConfig;
        _activeDepartment = data;

        // Done before the warning panel opens, so only this ward's bays are visible behind it.
        ApplyDepartmentBayVisibility(sceneConfig);

        // Reads the same key that HandleScenarioComplete writes. Example: two cases finished
        // earlier gives index 2, shown as Case 3 at Bay 3. A negative stored value is treated as
        // 0.
        _currentCaseIndex = PlayerPrefs.GetInt(data.ProgressKey, 0);
        if (_currentCaseIndex < 0) _currentCaseIndex = 0;
        SimpleScenarioSO scenario = data.GetScenario(_currentCaseIndex);
        string scenarioTitle = scenario != null ? scenario.scenarioTitle : "Unknown";
        Debug.Log($"[DepartmentManager] Selected '{data.departmentName}', " +
                  $"Case {CurrentCaseNumber}: '{scenarioTitle}' at Bay {CurrentBayNumber}. Showing warning panel.");

        HideWardAlreadyCompleteNotice();
        HideAllCasesCompletePanel();

        if (departmentsPanel != null) departmentsPanel.SetActive(false);
        if (departments1Panel != null) departments1Panel.SetActive(false);

        // Without a warning panel the flow skips straight to BeginWard, so the player is
        // teleported with no confirmation step.
        if (wardsWarningPanel != null)
        {
            wardsWarningPanel.SetActive(true);
        }
        else
        {
            Debug.LogWarning("[DepartmentManager] wardsWarningPanel is not assigned! Falling back to immediate bay OUT transition.");
            BeginWard();
        }
    }

    /// <summary>Called by the warning panel's Continue button. Hides the
    /// warning panel and transitions the player to the current bay OUT.</summary>
    public void BeginWard()
    {
        if (_activeConfig == null || _activeDepartment == null)
        {
            Debug.LogError("[DepartmentManager] No active department/config to begin ward from.");
            return;
        }

        if (_isTransitioning)
        {
            Debug.LogWarning("[DepartmentManager] Already transitioning, ignoring BeginWard call.");
            return;
        }

        // Checked again because saved progress can change between selection and Continue, for
        // example when ApplySnapshot runs during a cloud sync. The warning panel is swapped back
        // to the departments list.
        if (IsWardFullyComplete(_activeDepartment))
        {
            Debug.Log($"[DepartmentManager] BeginWard blocked — '{_activeDepartment.departmentName}' is fully complete.");
            if (wardsWarningPanel != null)
            {
                wardsWarningPanel.SetActive(false);
            }
            if (departmentsPanel != null)
            {
                departmentsPanel.SetActive(true);
            }

            ShowWardAlreadyCompleteNotice();
            return;
        }

        // Resolved before the warning panel is hidden, so a missing bay leaves the panel on screen
        // instead of leaving the player with no UI.
        Transform bayOutPos = _activeConfig.GetBayOutPosition(_currentCaseIndex);
        if (bayOutPos == null)
        {
            Debug.LogError($"[DepartmentManager] Bay OUT position is null at index {_currentCaseIndex} " +
                           $"for department '{_activeDepartment.departmentName}'.");
            return;
        }

        if (wardsWarningPanel != null)
        {
            wardsWarningPanel.SetActive(false);
        }

        Debug.Log($"[DepartmentManager] Begin Ward — transitioning to Bay {CurrentBayNumber} OUT.");
        // The coroutine ends by calling ShowScenarioInfoPanel, which is what brings up the Begin
        // Scenario button that leads to BeginCurrentScenario.
        StartCoroutine(TransitionToBayOut(bayOutPos));
    }

    /// <summary>Called by the scenario info panel's Begin Scenario button.
    /// Teleports the player to the current bay IN position and starts the
    /// ScenarioSetup component for that scenario.</summary>
    public void BeginCurrentScenario()
    {
        if (_activeConfig == null || _activeDepartment == null)
        {
            Debug.LogError("[DepartmentManager] No active department/config to begin scenario from.");
            return;
        }

        if (_isTransitioning)
        {
            Debug.LogWarning("[DepartmentManager] Already transitioning, ignoring BeginCurrentScenario call.");
            return;
        }

        ScenarioSetup setup = _activeConfig.GetScenarioSetup(_currentCaseIndex);
        if (setup == null)
        {
            Debug.LogError($"[DepartmentManager] ScenarioSetup is not assigned at index {_currentCaseIndex} " +
                           $"for department '{_activeDepartment.departmentName}'.");
            return;
        }

        Transform bayInPos = _activeConfig.GetBayInPosition(_currentCaseIndex);
        if (bayInPos == null)
        {
            Debug.LogError($"[DepartmentManager] Bay IN position is null at index {_currentCaseIndex} " +
                           $"for department '{_activeDepartment.departmentName}'.");
            return;
        }

        if (scenarioInfoPanel != null)
        {
            scenarioInfoPanel.Hide();
        }

        Debug.Log($"[DepartmentManager] Beginning scenario: '{CurrentCaseName}' — transitioning to bay IN.");
        // No fade here: the move and the StartScenario call happen in the same frame.
        TransitionToBayIn(bayInPos, setup);
    }

    // ──────────────────────────────────────────────
    //  PROGRESS LIFECYCLE (Multi-Department)
    // ──────────────────────────────────────────────
    //
    //  Implements the "ward.progress" lifecycle:
    //    Start         → open 0, show SCENARIO INFO for case 1 (bay 1)
    //    Begin         → (ScenarioSetup.StartScenario runs)
    //    Complete      → SimpleScenarioManager.OnScenarioComplete fires
    //                    → HandleScenarioComplete saves ward.progress
    //    Next patient  → open saved index, move to next bay OUT
    //    Re-entry      → reads saved index automatically
    //
    //  CURRENT SCENARIO INDEX MAPPING:
    //    currentCaseIndex == 0                    → Case 1 → Bay 1
    //    currentCaseIndex == 1                    → Case 2 → Bay 2
    //    currentCaseIndex >= ScenarioCount        → All Cases Complete

    /// <summary>Returns the saved "next case to play" index (= count of
    /// completed cases) for the given department. Returns 0 if nothing
    /// has been saved yet.</summary>
    public int GetProgress(DepartmentScenarioData department)
    {
        if (department == null) return 0;
        return PlayerPrefs.GetInt(department.ProgressKey, 0);
    }

    /// <summary>True when every configured case in the department has been finished.</summary>
    public bool IsWardFullyComplete(DepartmentScenarioData department)
    {
        if (department == null || department.ScenarioCount <= 0) return false;
        return GetProgress(department) >= department.ScenarioCount;
    }

    /// <summary>
    /// Triggers the lazy scene search on first access, so callers see the same list this manager
    /// uses for bays and sync.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DepartmentSceneConfig> AllDepartmentConfigs
    {
        get
        {
            CacheDepartmentConfigs();
            return allDepartmentConfigs;
        }
    }

    /// <summary>Total playable cases for a department — bays in the scene when available.</summary>
    public int GetTotalScenarioCount(DepartmentSceneConfig config)
    {
        if (config == null)
        {
            return 0;
        }

        if (config.BayCount > 0)
        {
            return config.BayCount;
        }

        return config.DepartmentData != null ? config.DepartmentData.ScenarioCount : 0;
    }

    /// <summary>
    /// Reads the per-case flag that MarkScenarioCompleted writes as 1. A missing key reads as 0,
    /// which counts as not done.
    /// </summary>
    public bool IsScenarioCompleted(DepartmentScenarioData department, int index)
    {
        if (department == null || index < 0)
        {
            return false;
        }

        return PlayerPrefs.GetInt(department.GetCaseCompletedKey(index), 0) == 1;
    }

    /// <summary>
    /// Counts per-case flags up to the data asset's ScenarioCount. The config overload below counts
    /// up to the bay-based total instead.
    /// </summary>
    public int GetCompletedCount(DepartmentScenarioData department)
    {
        if (department == null)
        {
            return 0;
        }

        int total = department.ScenarioCount;
        int completed = 0;
        for (int i = 0; i < total; i++)
        {
            if (IsScenarioCompleted(department, i))
            {
                completed++;
            }
        }

        return completed;
    }

    /// <summary>
    /// Uses GetTotalScenarioCount, so the number of flags counted matches the total shown for the
    /// same config.
    /// </summary>
    public int GetCompletedCount(DepartmentSceneConfig config)
    {
        if (config == null || config.DepartmentData == null)
        {
            return 0;
        }

        DepartmentScenarioData department = config.DepartmentData;
        int total = GetTotalScenarioCount(config);
        int completed = 0;
        for (int i = 0; i < total; i++)
        {
            if (IsScenarioCompleted(department, i))
            {
                completed++;
            }
        }

        return completed;
    }

    /// <summary>
    /// Sums the bay-based total and the completed count over every cached config that has data.
    /// Configs without data add nothing to either figure.
    /// </summary>
    public void GetOverallCompletedAndTotal(out int completed, out int total)
    {
        completed = 0;
        total = 0;

        CacheDepartmentConfigs();
        if (allDepartmentConfigs == null)
        {
            return;
        }

        foreach (DepartmentSceneConfig config in allDepartmentConfigs)
        {
            if (config == null || config.DepartmentData == null)
            {
                continue;
            }

            total += GetTotalScenarioCount(config);
            completed += GetCompletedCount(config);
        }
    }

    /// <summary>
    /// Saves immediately, so the flag is kept even if the app closes before the progress index is
    /// written.
    /// </summary>
    public void MarkScenarioCompleted(DepartmentScenarioData department, int index)
    {
        if (department == null || index < 0)
        {
            return;
        }

        PlayerPrefs.SetInt(department.GetCaseCompletedKey(index), 1);
        PlayerPrefs.Save();
    }

    /// <summary>Saves the final interview score for a case (0–100 as correct/asked).</summary>
    public void SaveScenarioScore(DepartmentScenarioData department, int index, int correct, int asked)
    {
        if (department == null || index < 0)
        {
            return;
        }

        PlayerPrefs.SetInt(department.GetCaseCorrectKey(index), Mathf.Max(0, correct));
        PlayerPrefs.SetInt(department.GetCaseAskedKey(index), Mathf.Max(0, asked));
        PlayerPrefs.Save();
    }

    /// <summary>True when a score has been recorded for this case.</summary>
    public bool GetScenarioScore(DepartmentScenarioData department, int index, out int correct, out int asked)
    {
        correct = 0;
        asked = 0;
        if (department == null || index < 0)
        {
            return false;
        }

        if (!PlayerPrefs.HasKey(department.GetCaseAskedKey(index)))
        {
            return false;
        }

        correct = PlayerPrefs.GetInt(department.GetCaseCorrectKey(index), 0);
        asked = PlayerPrefs.GetInt(department.GetCaseAskedKey(index), 0);
        return true;
    }

    /// <summary>Wipes saved progress for a department.</summary>
    public void ResetProgress(DepartmentScenarioData department)
    {
        if (department == null) return;
        PlayerPrefs.SetInt(department.ProgressKey, 0);
        PlayerPrefs.Save();
        Debug.Log($"[DepartmentManager] Progress reset for '{department.departmentName}'.");
    }

    /// <summary>Clears saved progress for every registered department (local only).</summary>
    public void ClearAllLocalProgress()
    {
        CacheDepartmentConfigs();
        if (allDepartmentConfigs == null)
        {
            return;
        }

        foreach (DepartmentSceneConfig config in allDepartmentConfigs)
        {
            if (config == null || config.DepartmentData == null)
            {
                continue;
            }

            DepartmentScenarioData department = config.DepartmentData;
            PlayerPrefs.DeleteKey(department.ProgressKey);

            // Uses the larger of bay count and scenario count so that keys written under either
            // numbering are removed.
            int count = Mathf.Max(GetTotalScenarioCount(config), department.ScenarioCount);
            for (int i = 0; i < count; i++)
            {
                PlayerPrefs.DeleteKey(department.GetCaseCompletedKey(i));
                PlayerPrefs.DeleteKey(department.GetCaseCorrectKey(i));
                PlayerPrefs.DeleteKey(department.GetCaseAskedKey(i));
            }
        }

        PlayerPrefs.Save();

        // Only the in-memory index is reset; the active department and config stay selected.
        if (_activeDepartment != null)
        {
            _currentCaseIndex = 0;
        }

        Debug.Log("[DepartmentManager] Cleared all local department progress.");
    }

    /// <summary>Clears local progress via the active manager. Safe when no manager exists yet (e.g. Profile).</summary>
    public static void ClearLocalProgressIfAvailable()
    {
        DepartmentManager manager = Instance;
        if (manager == null)
        {
            manager = FindFirstObjectByType<DepartmentManager>();
        }

        manager?.ClearAllLocalProgress();
    }

    /// <summary>Clears local progress and pushes the empty snapshot to the cloud.</summary>
    public async Task ResetAllProgressAsync()
    {
        ClearAllLocalProgress();

        if (!IsCloudSaveAvailable())
        {
            Debug.Log("[DepartmentManager] Progress reset locally (not signed in; skipped cloud).");
            return;
        }

        ProfileCloudSync sync = ResolveProfileCloudSync();
        if (sync == null)
        {
            Debug.LogWarning("[DepartmentManager] Progress cleared locally, but ProfileCloudSync was not found; cloud not updated.");
            return;
        }

        try
        {
            // Saves an empty snapshot to overwrite the cloud copy instead of merging with it.
            await sync.SaveDepartmentProgress(new DepartmentProgressCloudData());
            Debug.Log("[DepartmentManager] Progress reset locally and in cloud.");
        }
        catch (Exception e)
        {
            Debug.LogError($"[DepartmentManager] Local progress cleared, but cloud reset failed: {e.Message}");
        }
    }

    /// <summary>
    /// Sequence: set the flag, show the overlay, wait, teleport, wait, hide the overlay, clear the
    /// flag, then show the info panel. The flag is cleared before the panel appears, so its buttons
    /// are accepted at once.
    /// </summary>
    private System.Collections.IEnumerator TransitionToBayOut(Transform bayOutPos)
    {
        _isTransitioning = true;

        if (transitionImage != null)
            transitionImage.SetActive(true);

        yield return new WaitForSeconds(transitionInDuration);

        // Disabling the player while its transform is rewritten means components on it, such as a
        // character controller, are not active during the move.
        player.SetActive(false);
        player.transform.position = bayOutPos.position;
        player.transform.rotation = bayOutPos.rotation;
        player.SetActive(true);

        yield return new WaitForSeconds(transitionOutDuration);

        if (transitionImage != null)
            transitionImage.SetActive(false);

        _isTransitioning = false;

        // Arrival at bay OUT shows the Scenario Info panel. No player
        // movement happens until the player presses Begin Scenario.
        ShowScenarioInfoPanel();
    }

    /// <summary>
    /// Unlike the coroutines, this does not touch _isTransitioning or the overlay. The started
    /// event and the analytics call run after StartScenario, in that order.
    /// </summary>
    private void TransitionToBayIn(Transform bayInPos, ScenarioSetup setup)
    {
        player.SetActive(false);
        player.transform.position = bayInPos.position;
        player.transform.rotation = bayInPos.rotation;
        player.SetActive(true);

        // Start the patient/director/chat scenario at the bay IN position.
        setup.StartScenario();
        OnScenarioStarted?.Invoke(CurrentScenarioData);
        AnalyticsManager.Instance?.TrackCaseStarted(CurrentCaseName, _activeDepartment != null ? _activeDepartment.departmentName : string.Empty);
    }

    /// <summary>
    /// OnArrivedAtBay fires even when the panel is not assigned, so listeners still learn the
    /// current department and case index.
    /// </summary>
    private void ShowScenarioInfoPanel()
    {
        if (scenarioInfoPanel != null)
        {
            scenarioInfoPanel.gameObject.SetActive(true);
            scenarioInfoPanel.Show(CurrentCaseNumber, CurrentCaseName, CurrentBayNumber);
        }
        else
        {
            Debug.LogWarning("[DepartmentManager] scenarioInfoPanel is not assigned! Panel won't show.");
        }

        OnArrivedAtBay?.Invoke(_activeDepartment, _currentCaseIndex);
    }

    /// <summary>Fires when a case's interview ends.
    /// Saves ward.progress = currentIndex + 1. For the FIRST patient
    /// this is what writes ward.progress: 0 → 1 (Case 1 complete → open
    /// Case 2).</summary>
    private void HandleScenarioComplete()
    {
        if (_activeDepartment == null) return;

        AnalyticsManager.Instance?.TrackCaseCompleted(CurrentCaseName, _activeDepartment.departmentName);

        // The index is captured before it advances, so the done flag and the score are written for
        // the case that just ended.
        int finishedIndex = _currentCaseIndex;
        MarkScenarioCompleted(_activeDepartment, finishedIndex);

        if (SimpleScenarioManager.Instance != null)
        {
            // The MCQ counts are saved as this case's score. They are skipped only when the
            // scenario manager is gone.
            MCQResult result = SimpleScenarioManager.Instance.GetMCQResult();
            SaveScenarioScore(_activeDepartment, finishedIndex, result.CorrectCount, result.TotalAsked);
        }

        // Example: finishing index 2 of a 3-case ward writes progress 3. That equals
        // ScenarioCount, so the ward now counts as fully complete and SelectDepartment will refuse
        // it.
        int nextIndex = finishedIndex + 1;

        PlayerPrefs.SetInt(_activeDepartment.ProgressKey, nextIndex);
        PlayerPrefs.Save();

        // Advance the in-memory pointer so GoToNextPatient reads the new
        // value without needing a fresh PlayerPrefs roundtrip.
        _currentCaseIndex = nextIndex;

        if (nextIndex >= _activeDepartment.ScenarioCount)
        {
            Debug.Log($"[DepartmentManager] All cases in '{_activeDepartment.departmentName}' completed. " +
                      $"nextIndex={nextIndex} (ward locked).");
        }
        else
        {
            Debug.Log($"[DepartmentManager] Progress saved for '{_activeDepartment.departmentName}': " +
                      $"next case index = {nextIndex}.");
        }

        // Listeners are told after PlayerPrefs.Save, so any progress they read back already
        // includes this case.
        OnProgressSaved?.Invoke(_activeDepartment, nextIndex);
        // Fire-and-forget: the task is discarded. PushProgressToCloudAsync catches its own
        // exceptions, so a cloud failure does not surface here.
        _ = PushProgressToCloudAsync();
    }

    /// <summary>Merges cloud progress into local PlayerPrefs (e.g. after login on another device).</summary>
    public async Task SyncProgressFromCloudAsync()
    {
        if (!IsCloudSaveAvailable())
        {
            return;
        }

        ProfileCloudSync sync = ResolveProfileCloudSync();
        if (sync == null)
        {
            Debug.LogWarning("[DepartmentManager] ProfileCloudSync not found; skipping progress pull.");
            return;
        }

        // The local snapshot is built after the cloud load, and the merged result is written both
        // locally and back to the cloud, so each side ends up holding the union.
        try
        {
            DepartmentProgressCloudData cloud = await sync.LoadDepartmentProgress();
            DepartmentProgressCloudData local = BuildLocalSnapshot();
            DepartmentProgressCloudData merged = MergeSnapshots(local, cloud);
            // ApplySnapshot also reloads _currentCaseIndex for an active ward, so a merge that
            // moves progress forward takes effect in the running session.
            ApplySnapshot(merged);
            await sync.SaveDepartmentProgress(merged);
            Debug.Log("[DepartmentManager] Department progress synced from cloud.");
        }
        catch (Exception e)
        {
            Debug.LogError($"[DepartmentManager] Failed to sync progress from cloud: {e.Message}");
        }
    }

    /// <summary>Pushes current local progress to the cloud after a case completes.</summary>
    public async Task PushProgressToCloudAsync()
    {
        if (!IsCloudSaveAvailable())
        {
            return;
        }

        ProfileCloudSync sync = ResolveProfileCloudSync();
        if (sync == null)
        {
            return;
        }

        try
        {
            DepartmentProgressCloudData snapshot = BuildLocalSnapshot();
            await sync.SaveDepartmentProgress(snapshot);
        }
        catch (Exception e)
        {
            Debug.LogError($"[DepartmentManager] Failed to push progress to cloud: {e.Message}");
        }
    }

    /// <summary>
    /// Builds one entry per cached config that has data. Each entry holds the saved next index plus
    /// one case record for every index up to the bay-based total, with a score only where one was
    /// saved.
    /// </summary>
    private DepartmentProgressCloudData BuildLocalSnapshot()
    {
        DepartmentProgressCloudData snapshot = new DepartmentProgressCloudData();
        CacheDepartmentConfigs();

        if (allDepartmentConfigs == null)
        {
            return snapshot;
        }

        foreach (DepartmentSceneConfig config in allDepartmentConfigs)
        {
            if (config == null || config.DepartmentData == null)
            {
                continue;
            }

            DepartmentScenarioData department = config.DepartmentData;
            int total = GetTotalScenarioCount(config);
            DepartmentProgressEntry entry = new DepartmentProgressEntry
            {
                departmentKey = department.DepartmentKey,
                nextIndex = GetProgress(department),
                cases = new System.Collections.Generic.List<CaseProgressEntry>()
            };

            for (int i = 0; i < total; i++)
            {
                CaseProgressEntry caseEntry = new CaseProgressEntry
                {
                    index = i,
                    done = IsScenarioCompleted(department, i)
                };

                if (GetScenarioScore(department, i, out int correct, out int asked))
                {
                    caseEntry.hasScore = true;
                    caseEntry.correct = correct;
                    caseEntry.asked = asked;
                }

                entry.cases.Add(caseEntry);
            }

            snapshot.departments.Add(entry);
        }

        return snapshot;
    }

    /// <summary>
    /// Writes each entry onto the matching local department. Entries whose key matches no cached
    /// config are skipped.
    /// </summary>
    private void ApplySnapshot(DepartmentProgressCloudData snapshot)
    {
        if (snapshot?.departments == null)
        {
            return;
        }

        CacheDepartmentConfigs();
        if (allDepartmentConfigs == null)
        {
            return;
        }

        foreach (DepartmentProgressEntry entry in snapshot.departments)
        {
            if (entry == null || string.IsNullOrEmpty(entry.departmentKey))
            {
                continue;
            }

            DepartmentScenarioData department = FindDepartmentByKey(entry.departmentKey);
            if (department == null)
            {
                continue;
            }

            // The next index is overwritten with the snapshot's value, clamped at zero, rather
            // than combined with the local one.
            PlayerPrefs.SetInt(department.ProgressKey, Mathf.Max(0, entry.nextIndex));

            if (entry.cases != null)
            {
                foreach (CaseProgressEntry caseEntry in entry.cases)
                {
                    if (caseEntry == null || caseEntry.index < 0)
                    {
                        continue;
                    }

                    // Done flags are only ever set, never cleared, so a case that is false in the
                    // snapshot keeps any local true.
                    if (caseEntry.done)
                    {
                        PlayerPrefs.SetInt(department.GetCaseCompletedKey(caseEntry.index), 1);
                    }

                    // A recorded score replaces the local counts for that case.
                    if (caseEntry.hasScore)
                    {
                        PlayerPrefs.SetInt(department.GetCaseCorrectKey(caseEntry.index), Mathf.Max(0, caseEntry.correct));
                        PlayerPrefs.SetInt(department.GetCaseAskedKey(caseEntry.index), Mathf.Max(0, caseEntry.asked));
                    }
                }
            }
        }

        PlayerPrefs.Save();

        if (_activeDepartment != null)
        {
            _currentCaseIndex = GetProgress(_activeDepartment);
        }
    }

    /// <summary>
    /// Combines two snapshots per department key, ignoring letter case. Local entries are read
    /// first, so when scores tie, the entry already held, usually the local one, wins. Each entry
    /// is cloned on first sight, so the inputs are not modified.
    /// </summary>
    private static DepartmentProgressCloudData MergeSnapshots(DepartmentProgressCloudData local, DepartmentProgressCloudData cloud)
    {
        if (local == null)
        {
            local = new DepartmentProgressCloudData();
        }

        if (cloud == null)
        {
            cloud = new DepartmentProgressCloudData();
        }

        // Keys differing only in letter case merge into one entry; the first spelling seen is
        // kept.
        System.Collections.Generic.Dictionary<string, DepartmentProgressEntry> byKey =
            new System.Collections.Generic.Dictionary<string, DepartmentProgressEntry>(StringComparer.OrdinalIgnoreCase);

        void Ingest(DepartmentProgressCloudData source)
        {
            if (source.departments == null)
            {
                return;
            }

            foreach (DepartmentProgressEntry entry in source.departments)
            {
                if (entry == null || string.IsNullOrEmpty(entry.departmentKey))
                {
                    continue;
                }

                if (!byKey.TryGetValue(entry.departmentKey, out DepartmentProgressEntry existing))
                {
                    byKey[entry.departmentKey] = CloneDepartmentEntry(entry);
                    continue;
                }

                byKey[entry.departmentKey] = MergeDepartmentEntries(existing, entry);
            }
        }

        Ingest(local);
        Ingest(cloud);

        DepartmentProgressCloudData merged = new DepartmentProgressCloudData
        {
            departments = new System.Collections.Generic.List<DepartmentProgressEntry>(byKey.Values)
        };

        return merged;
    }

    private static DepartmentProgressEntry MergeDepartmentEntries(DepartmentProgressEntry a, DepartmentProgressEntry b)
    {
        // Example: a has 3 done cases with nextIndex 3 and b has 2 done with nextIndex 5; a has
        // more done cases, so the merged nextIndex is 3. With equal done counts the larger
        // nextIndex is used.
        int aCompleted = CountCompleted(a);
        int bCompleted = CountCompleted(b);
        int nextIndex = aCompleted == bCompleted
            ? Mathf.Max(a.nextIndex, b.nextIndex)
            : (aCompleted > bCompleted ? a.nextIndex : b.nextIndex);

        // Case records are joined by index, so a case present on only one side is carried over
        // unchanged.
        System.Collections.Generic.Dictionary<int, CaseProgressEntry> casesByIndex =
            new System.Collections.Generic.Dictionary<int, CaseProgressEntry>();

        void IngestCases(DepartmentProgressEntry source)
        {
            if (source.cases == null)
            {
                return;
            }

            foreach (CaseProgressEntry caseEntry in source.cases)
            {
                if (caseEntry == null || caseEntry.index < 0)
                {
                    continue;
                }

                if (!casesByIndex.TryGetValue(caseEntry.index, out CaseProgressEntry existing))
                {
                    casesByIndex[caseEntry.index] = CloneCaseEntry(caseEntry);
                    continue;
                }

                casesByIndex[caseEntry.index] = MergeCaseEntries(existing, caseEntry);
            }
        }

        IngestCases(a);
        IngestCases(b);

        // The key is taken from the first argument, so letter case follows the earlier-ingested
        // snapshot.
        DepartmentProgressEntry merged = new DepartmentProgressEntry
        {
            departmentKey = a.departmentKey,
            nextIndex = Mathf.Max(0, nextIndex),
            cases = new System.Collections.Generic.List<CaseProgressEntry>(casesByIndex.Values)
        };

        return merged;
    }

    /// <summary>
    /// A case counts as done if either side has it done. Scores are never combined: the whole score
    /// from one side is kept.
    /// </summary>
    private static CaseProgressEntry MergeCaseEntries(CaseProgressEntry a, CaseProgressEntry b)
    {
        CaseProgressEntry merged = new CaseProgressEntry
        {
            index = a.index,
            done = a.done || b.done
        };

        if (a.hasScore && b.hasScore)
        {
            // When both sides have a score, the one with the higher percentage from
            // ProgressRating.GetCompletionPercent is kept, and a tie keeps a. A single score is
            // copied from whichever side has it.
            int aPct = ProgressRating.GetCompletionPercent(a.correct, a.asked);
            int bPct = ProgressRating.GetCompletionPercent(b.correct, b.asked);
            CaseProgressEntry best = aPct >= bPct ? a : b;
            merged.hasScore = true;
            merged.correct = best.correct;
            merged.asked = best.asked;
        }
        else if (a.hasScore)
        {
            merged.hasScore = true;
            merged.correct = a.correct;
            merged.asked = a.asked;
        }
        else if (b.hasScore)
        {
            merged.hasScore = true;
            merged.correct = b.correct;
            merged.asked = b.asked;
        }

        return merged;
    }

    /// <summary>
    /// Counts only done flags present in the entry, not nextIndex, so a snapshot listing fewer
    /// cases can report fewer completions.
    /// </summary>
    private static int CountCompleted(DepartmentProgressEntry entry)
    {
        if (entry?.cases == null)
        {
            return 0;
        }

        int count = 0;
        foreach (CaseProgressEntry caseEntry in entry.cases)
        {
            if (caseEntry != null && caseEntry.done)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Deep copy: the case list is rebuilt from fresh CaseProgressEntry objects and null records
    /// are dropped. Later merges can then replace entries without touching the source snapshot.
    /// </summary>
    private static DepartmentProgressEntry CloneDepartmentEntry(DepartmentProgressEntry source)
    {
        DepartmentProgressEntry clone = new DepartmentProgressEntry
        {
            departmentKey = source.departmentKey,
            nextIndex = source.nextIndex,
            cases = new System.Collections.Generic.List<CaseProgressEntry>()
        };

        if (source.cases == null)
        {
            return clone;
        }

        foreach (CaseProgressEntry caseEntry in source.cases)
        {
            if (caseEntry != null)
            {
                clone.cases.Add(CloneCaseEntry(caseEntry));
            }
        }

        return clone;
    }

    private static CaseProgressEntry CloneCaseEntry(CaseProgressEntry source)
    {
        return new CaseProgressEntry
        {
            index = source.index,
            done = source.done,
            hasScore = source.hasScore,
            correct = source.correct,
            asked = source.asked
        };
    }

    /// <summary>
    /// Reads the cached list as it stands and does not fill it; ApplySnapshot calls
    /// CacheDepartmentConfigs before using this.
    /// </summary>
    private DepartmentScenarioData FindDepartmentByKey(string departmentKey)
    {
        if (string.IsNullOrEmpty(departmentKey) || allDepartmentConfigs == null)
        {
            return null;
        }

        foreach (DepartmentSceneConfig config in allDepartmentConfigs)
        {
            if (config?.DepartmentData == null)
            {
                continue;
            }

            if (string.Equals(config.DepartmentData.DepartmentKey, departmentKey, StringComparison.OrdinalIgnoreCase))
            {
                return config.DepartmentData;
            }
        }

        return null;
    }

    /// <summary>
    /// The first scene search result is kept in the serialized field, so later calls skip the
    /// search.
    /// </summary>
    private ProfileCloudSync ResolveProfileCloudSync()
    {
        if (profileCloudSync == null)
        {
            profileCloudSync = FindFirstObjectByType<ProfileCloudSync>();
        }

        return profileCloudSync;
    }

    /// <summary>
    /// Any exception while reading the authentication service is treated as not signed in, so cloud
    /// paths are skipped rather than failing.
    /// </summary>
    private static bool IsCloudSaveAvailable()
    {
        try
        {
            return Unity.Services.Authentication.AuthenticationService.Instance != null
                && Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn;
        }
        catch
        {
            return false;
        }
    }

    // ──────────────────────────────────────────────
    //  NEXT PATIENT / ALL CASES COMPLETE / RETURN TO WARD
    // ──────────────────────────────────────────────

    /// <summary>Called by the scenario info panel "Next Patient" button.
    /// Reads the saved progress index and either transitions to the next bay,
    /// or — when every case is finished — moves the player to the dedicated
    /// All Cases Complete platform and shows the congratulations panel.
    /// The new case info panel only shows AFTER the player arrives at the
    /// next bay (handled inside TransitionToBayOut).</summary>
    public void GoToNextPatient()
    {
        if (_activeConfig == null || _activeDepartment == null)
        {
            Debug.LogWarning("[DepartmentManager] GoToNextPatient called with no active department.");
            return;
        }

        if (_activeDepartment.ScenarioCount == 0)
        {
            Debug.LogWarning($"[DepartmentManager] Department '{_activeDepartment.departmentName}' has no scenarios.");
            return;
        }

        if (_isTransitioning)
        {
            Debug.LogWarning("[DepartmentManager] Already transitioning, ignoring GoToNextPatient call.");
            return;
        }

        // Pull the freshest value from PlayerPrefs. HandleScenarioComplete
        // already wrote it; this just sanity-checks that nothing else has
        // mutated the value out from under us.
        _currentCaseIndex = PlayerPrefs.GetInt(_activeDepartment.ProgressKey, _currentCaseIndex);

        // Example: a 3-case ward whose last case just finished has saved progress 3, so the player
        // goes to the completion platform instead of a fourth bay.
        if (IsWardFullyComplete(_activeDepartment))
        {
            Debug.Log($"[DepartmentManager] Next patient — all cases complete in '{_activeDepartment.departmentName}'.");
            StartCoroutine(TransitionToAllCaseComplete());
            return;
        }

        if (_currentCaseIndex < 0) _currentCaseIndex = 0;

        Transform bayOutPos = _activeConfig.GetBayOutPosition(_currentCaseIndex);
        if (bayOutPos == null)
        {
            Debug.LogError($"[DepartmentManager] Bay OUT position is null at index {_currentCaseIndex} " +
                           $"for department '{_activeDepartment.departmentName}'.");
            return;
        }

        Debug.Log($"[DepartmentManager] Next patient — '{_activeDepartment.departmentName}' " +
                  $"Case {CurrentCaseNumber}: '{CurrentCaseName}' at Bay {CurrentBayNumber}.");

        if (departmentsPanel != null) departmentsPanel.SetActive(false);

        StartCoroutine(TransitionToBayOut(bayOutPos));
    }

    /// <summary>"Review Ward Progress" button handler. Opens the standalone
    /// WardCasesReviewUI while keeping the player on the All Cases Complete
    /// platform. Back / Done in that panel returns here and shows the
    /// congratulations panel again. Never wipes saved progress.</summary>
    public void OnReviewWardProgress()
    {
        if (_activeConfig == null)
        {
            Debug.LogWarning("[DepartmentManager] OnReviewWardProgress: no active config.");
            return;
        }

        WardCasesReviewUI reviewUI = ResolveWardCasesReviewUI();
        if (reviewUI == null)
        {
            Debug.LogError("[DepartmentManager] WardCasesReviewUI not found; cannot review ward cases.");
            return;
        }

        Debug.Log($"[DepartmentManager] Review Ward Progress — opening WardCasesReviewUI " +
                  $"for '{_activeConfig.DepartmentData?.departmentName}'.");

        HideAllCasesCompletePanel();
        reviewUI.Show(_activeConfig, ShowAllCasesCompletePanel);
    }

    /// <summary>"Play Another Ward" button handler. Returns to the departments
    /// list so the player can pick a different ward.</summary>
    public void OnPlayAnotherWard()
    {
        HideAllCasesCompletePanel();
        HideWardCasesReview();
        ReturnToWard();
    }

    /// <summary>
    /// Lookup order: the inspector field, then the static instance, then a scene search that
    /// includes inactive objects. Whatever is found is cached in the field.
    /// </summary>
    private WardCasesReviewUI ResolveWardCasesReviewUI()
    {
        if (wardCasesReviewUI != null)
        {
            return wardCasesReviewUI;
        }

        if (WardCasesReviewUI.Instance != null)
        {
            wardCasesReviewUI = WardCasesReviewUI.Instance;
            return wardCasesReviewUI;
        }

        wardCasesReviewUI = FindFirstObjectByType<WardCasesReviewUI>(FindObjectsInactive.Include);
        return wardCasesReviewUI;
    }

    private void HideWardCasesReview()
    {
        WardCasesReviewUI reviewUI = ResolveWardCasesReviewUI();
        if (reviewUI != null)
        {
            reviewUI.Hide();
        }
    }

    // ──────────────────────────────────────────────
    //  ALL CASES COMPLETE PANEL
    // ──────────────────────────────────────────────

    /// <summary>Shows the All Cases Complete congratulation panel. Safe to
    /// call multiple times — the panel just becomes visible (or stays so).
    /// Wires the Review / Play Another Ward buttons every call so the panel
    /// works even if assigned via the inspector after Awake.</summary>
    public void ShowAllCasesCompletePanel()
    {
        if (allCasesCompletePanel != null)
        {
            allCasesCompletePanel.SetActive(true);
        }
        else
        {
            Debug.LogWarning("[DepartmentManager] allCasesCompletePanel is not assigned.");
        }

        WireAllCasesCompleteButtons();
    }

    /// <summary>Hides the All Cases Complete panel.</summary>
    public void HideAllCasesCompletePanel()
    {
        if (allCasesCompletePanel != null)
        {
            allCasesCompletePanel.SetActive(false);
        }
    }

    // ──────────────────────────────────────────────
    //  WARD ALREADY COMPLETE NOTICE
    // ──────────────────────────────────────────────

    /// <summary>Shows the short ward-already-complete notice and schedules
    /// auto-hide after the configured duration.</summary>
    public void ShowWardAlreadyCompleteNotice()
    {
        if (wardAlreadyCompleteNotice == null)
        {
            Debug.LogWarning("[DepartmentManager] wardAlreadyCompleteNotice is not assigned. " +
                             "Message: You have completed all cases in this ward");
            return;
        }

        wardAlreadyCompleteNotice.SetActive(true);

        if (_wardAlreadyCompleteNoticeRoutine != null)
        {
            StopCoroutine(_wardAlreadyCompleteNoticeRoutine);
        }

        _wardAlreadyCompleteNoticeRoutine = StartCoroutine(HideWardAlreadyCompleteNoticeAfterDelay());
    }

    /// <summary>Hides the ward-already-complete notice immediately.</summary>
    public void HideWardAlreadyCompleteNotice()
    {
        if (_wardAlreadyCompleteNoticeRoutine != null)
        {
            StopCoroutine(_wardAlreadyCompleteNoticeRoutine);
            _wardAlreadyCompleteNoticeRoutine = null;
        }

        if (wardAlreadyCompleteNotice != null)
        {
            wardAlreadyCompleteNotice.SetActive(false);
        }
    }

    /// <summary>
    /// A negative duration is raised to 0, so the notice still hides on the next frame. The handle
    /// is cleared before hiding so the show and hide methods see no pending timer.
    /// </summary>
    private System.Collections.IEnumerator HideWardAlreadyCompleteNoticeAfterDelay()
    {
        yield return new WaitForSeconds(Mathf.Max(0f, wardAlreadyCompleteNoticeDuration));
        _wardAlreadyCompleteNoticeRoutine = null;
        if (wardAlreadyCompleteNotice != null)
        {
            wardAlreadyCompleteNotice.SetActive(false);
        }
    }

    /// <summary>Called by the All Cases Complete panel "Return to Ward" button.
    /// Hides the panel, teleports the player to <see cref="wardReturnPosition"/>,
    /// and shows the departments selection panel again — entering the ward
    /// flow at the same point as a fresh selection.</summary>
    public void ReturnToWard()
    {
        if (_isTransitioning)
        {
            Debug.LogWarning("[DepartmentManager] Already transitioning, ignoring ReturnToWard call.");
            return;
        }

        if (wardReturnPosition == null)
        {
            Debug.LogError("[DepartmentManager] wardReturnPosition is not assigned.");
            return;
        }

        if (scenarioInfoPanel != null) scenarioInfoPanel.Hide();
        if (wardsWarningPanel != null) wardsWarningPanel.SetActive(false);
        HideAllCasesCompletePanel();
        HideWardAlreadyCompleteNotice();
        HideWardCasesReview();

        // The main menu is hidden here; ReturnToHome instead shows it again on arrival.
        if (mainMenu != null) mainMenu.SetActive(false);

        Debug.Log("[DepartmentManager] Returning to ward.");
        StartCoroutine(TransitionToWardReturn(() =>
        {
            if (departmentsPanel != null) departmentsPanel.SetActive(true);
        }));
    }

    /// <summary>Called by the All Cases Complete panel "Back to Main Menu"
    /// button. Hides the panel, teleports the player to
    /// <see cref="wardReturnPosition"/>, shows the main menu home panel,
    /// and disables player input until the player re-enters a department.</summary>
    public void ReturnToHome()
    {
        if (_isTransitioning)
        {
            Debug.LogWarning("[DepartmentManager] Already transitioning, ignoring ReturnToHome call.");
            return;
        }

        if (wardReturnPosition == null)
        {
            Debug.LogError("[DepartmentManager] wardReturnPosition is not assigned.");
            return;
        }

        if (scenarioInfoPanel != null) scenarioInfoPanel.Hide();
        if (wardsWarningPanel != null) wardsWarningPanel.SetActive(false);
        HideAllCasesCompletePanel();
        HideWardAlreadyCompleteNotice();
        HideWardCasesReview();

        if (departmentsPanel != null) departmentsPanel.SetActive(false);

        // Clear the active department AFTER all callers above have read it;
        // SelectDepartment/BeginWard are blocked while transitioning anyway.
        _activeConfig = null;
        _activeDepartment = null;

        Debug.Log("[DepartmentManager] Returning home.");
        StartCoroutine(TransitionToWardReturn(() =>
        {
            // Player input is turned off only after the teleport, and only when a DalvaniaManager
            // with a non-null nonMobInput is found in the scene.
            if (mainMenu != null) mainMenu.SetActive(true);

            DalvaniaManager manager = FindFirstObjectByType<DalvaniaManager>();
            if (manager != null && manager.nonMobInput != null)
            {
                manager.nonMobInput.SetAllInputEnabled(false);
            }
        }));
    }

    /// <summary>Collects every <see cref="DepartmentSceneConfig"/> in the loaded scene(s).
    /// Manual entries in the inspector are preserved if non-empty.</summary>
    private void CacheDepartmentConfigs()
    {
        // An inspector list with any entries, even null ones, is kept as is, and the scene search
        // is skipped.
        if (allDepartmentConfigs != null && allDepartmentConfigs.Count > 0)
        {
            return;
        }

        // Inactive objects are included, so wards whose GameObjects start disabled still get
        // registered.
        allDepartmentConfigs = new System.Collections.Generic.List<DepartmentSceneConfig>(
            FindObjectsByType<DepartmentSceneConfig>(FindObjectsInactive.Include, FindObjectsSortMode.None));
    }

    /// <summary>Which department's bays are visible before the player picks a ward.
    /// Priority: inspector default → Cardiology → none.</summary>
    private DepartmentSceneConfig ResolveDefaultBayDepartment()
    {
        if (defaultBayDepartment != null)
        {
            return defaultBayDepartment;
        }

        CacheDepartmentConfigs();
        if (allDepartmentConfigs == null)
        {
            return null;
        }

        foreach (DepartmentSceneConfig config in allDepartmentConfigs)
        {
            if (config == null || config.DepartmentData == null)
            {
                continue;
            }

            if (string.Equals(config.DepartmentData.departmentName, "Cardiology", StringComparison.OrdinalIgnoreCase))
            {
                return config;
            }
        }

        return null;
    }

    /// <summary>Shows only the chosen department's bay parent and hides every other.
    /// Each DepartmentSceneConfig's own Bay Parent is the single source of truth —
    /// nothing is named here, so new wards work as soon as they have a Bay Parent assigned.</summary>
    private void ApplyDepartmentBayVisibility(DepartmentSceneConfig activeConfig)
    {
        CacheDepartmentConfigs();

        if (allDepartmentConfigs == null || allDepartmentConfigs.Count == 0)
        {
            Debug.LogWarning("[DepartmentManager] No DepartmentSceneConfig instances found for bay visibility.");
            return;
        }

        foreach (DepartmentSceneConfig config in allDepartmentConfigs)
        {
            if (config == null)
            {
                continue;
            }

            config.SetBaysActive(config == activeConfig);
        }

        if (activeConfig != null && activeConfig.BayParent == null)
        {
            Debug.LogWarning($"[DepartmentManager] '{activeConfig.DepartmentData?.departmentName}' has no Bay Parent assigned on its DepartmentSceneConfig.");
        }
    }

    /// <summary>Transition player to the configured ward-return world position.
    /// Runs the given action on arrival (any panel switching the caller needs).</summary>
    private System.Collections.IEnumerator TransitionToWardReturn(System.Action onArrived)
    {
        _isTransitioning = true;

        if (transitionImage != null)
            transitionImage.SetActive(true);

        yield return new WaitForSeconds(transitionInDuration);

        player.SetActive(false);
        player.transform.position = wardReturnPosition.position;
        player.transform.rotation = wardReturnPosition.rotation;
        player.SetActive(true);

        yield return new WaitForSeconds(transitionOutDuration);

        if (transitionImage != null)
            transitionImage.SetActive(false);

        _isTransitioning = false;

        onArrived?.Invoke();
    }

    /// <summary>Same look/timings as <see cref="TransitionToBayOut"/> but destination is
    /// the dedicated All Cases Complete platform (no scenario info panel chained).</summary>
    private System.Collections.IEnumerator TransitionToAllCaseComplete()
    {
        Transform completePos = _activeConfig != null ? _activeConfig.AllCaseCompletePosition : null;
        if (completePos == null)
        {
            Debug.LogError($"[DepartmentManager] AllCaseCompletePosition is not assigned on " +
                           $"'{_activeDepartment?.departmentName}' DepartmentSceneConfig.");
            yield break;
        }

        if (player == null)
        {
            Debug.LogError("[DepartmentManager] Player is not assigned.");
            yield break;
        }

        _isTransitioning = true;

        // Every other panel is closed before the fade so nothing stays visible on the completion
        // platform.
        if (scenarioInfoPanel != null) scenarioInfoPanel.Hide();
        if (wardsWarningPanel != null) wardsWarningPanel.SetActive(false);
        if (departmentsPanel != null) departmentsPanel.SetActive(false);
        if (mainMenu != null) mainMenu.SetActive(false);
        HideWardAlreadyCompleteNotice();
        HideAllCasesCompletePanel();

        if (transitionImage != null)
            transitionImage.SetActive(true);

        yield return new WaitForSeconds(transitionInDuration);

        player.SetActive(false);
        player.transform.position = completePos.position;
        player.transform.rotation = completePos.rotation;
        player.SetActive(true);

        yield return new WaitForSeconds(transitionOutDuration);

        if (transitionImage != null)
            transitionImage.SetActive(false);

        _isTransitioning = false;

        // Reached only after a full fade. It also binds the Review and Play Another Ward buttons
        // again.
        ShowAllCasesCompletePanel();
    }
}
