/*
 * Drives the My Progress screen as a set of panels, one of which is visible at a time: guest
 * notice, overall score, reset confirmation, brief overview and department detail. Open picks the
 * guest notice or the overall score from the Unity Authentication sign-in state, and buttons move
 * between panels from there. Progress figures come from DepartmentManager.Instance, and
 * ProgressRating turns them into percentages and stars. Overview and detail rows are instantiated
 * from prefabs on each visit and tracked in lists, so the next refresh can destroy them. A static
 * Instance points at the active copy.
 */
using System.Collections.Generic;
using Dalvania.Departments;
using Dalvania.ScenarioSimplified;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Main menu "My Progress" experience: overall stars, brief overview (stars per department), and
/// read-only department detail (stars per scenario). Default UI is hidden; MainMenuUI shows via Open().
/// </summary>
public class MyProgressUI : MonoBehaviour
{
    [Header("Root / Navigation")]
    [Tooltip("Main menu panel to restore when leaving My Progress.")]
    [SerializeField]
    private GameObject mainMenuPanel;

    [Header("Guest Notice")]
    [SerializeField]
    private GameObject guestNoticePanel;
    [SerializeField]
    private Button createFreeAccountButton;
    [SerializeField]
    private Button continueAsGuestButton;

    [Header("Overall Score")]
    [SerializeField]
    private GameObject overallScorePanel;
    [SerializeField]
    private TMPro.TMP_Text overallPercentText;
    [SerializeField]
    private TMPro.TMP_Text overallCasesText;
    [Tooltip("Five star Images left-to-right.")]
    [SerializeField]
    private Image[] overallStarImages;
    [SerializeField]
    private Button briefOverviewButton;
    [SerializeField]
    private Button returnToMenuButton;
    [Tooltip("Opens the reset confirmation panel from Overall Score.")]
    [SerializeField]
    private Button openResetConfirmationButton;

    [Header("Reset Confirmation")]
    [SerializeField]
    private GameObject resetConfirmationPanel;
    [Tooltip("Confirms and clears all local progress and cloud progress when signed in.")]
    [SerializeField]
    private Button confirmResetButton;
    [SerializeField]
    private Button cancelResetButton;


    [Header("Brief Overview")]
    [SerializeField]
    private GameObject briefOverviewPanel;
    [Tooltip("Parent transform where department row prefabs are spawned.")]
    [SerializeField]
    private Transform departmentListParent;
    [SerializeField]
    private DepartmentProgressRowUI departmentRowPrefab;
    [SerializeField]
    private Button briefBackButton;

    [Header("Department Detail")]
    [SerializeField]
    private GameObject departmentDetailPanel;
    [Tooltip("Parent transform where scenario row prefabs are spawned.")]
    [SerializeField]
    private Transform scenarioListParent;
    [SerializeField]
    private ScenarioProgressRowUI scenarioRowPrefab;
    [SerializeField]
    private Button departmentDetailBackButton;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only by the copy that owns it.
    /// </summary>
    public static MyProgressUI Instance { get; private set; }

    /// <summary>
    /// Rows created by the last refresh; both lists are emptied before every rebuild so rows never
    /// pile up across visits.
    /// </summary>
    private readonly List<GameObject> _spawnedDepartmentRows = new List<GameObject>();
    private readonly List<GameObject> _spawnedScenarioRows = new List<GameObject>();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // Destroy(this) removes only the duplicate component, not its GameObject, and the
            // early return keeps it from rewiring the shared buttons.
            Destroy(this);
            return;
        }

        Instance = this;
        WireButtons();
    }

    private void OnEnable()
    {
        // Awake runs before OnEnable on the same object, so the buttons are already wired when
        // Open first runs; each re-enable re-decides the starting panel.
        Open();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        UnwireButtons();
    }

    private void WireButtons()
    {
        // The department detail back button goes to the brief overview, and the brief back button
        // goes to the overall score, giving a two-step back path.
        BindButton(createFreeAccountButton, CreateFreeAccount);
        BindButton(continueAsGuestButton, ContinueAsGuest);
        BindButton(briefOverviewButton, ShowBriefOverview);
        BindButton(returnToMenuButton, ReturnToMainMenu);
        BindButton(openResetConfirmationButton, ShowResetConfirmation);
        BindButton(confirmResetButton, OnConfirmResetClicked);
        BindButton(cancelResetButton, CancelResetConfirmation);
        BindButton(briefBackButton, ShowOverallScore);
        BindButton(departmentDetailBackButton, ShowBriefOverview);
    }

    private void UnwireButtons()
    {
        if (createFreeAccountButton != null)
        {
            createFreeAccountButton.onClick.RemoveListener(CreateFreeAccount);
        }

        if (continueAsGuestButton != null)
        {
            continueAsGuestButton.onClick.RemoveListener(ContinueAsGuest);
        }

        if (briefOverviewButton != null)
        {
            briefOverviewButton.onClick.RemoveListener(ShowBriefOverview);
        }

        if (returnToMenuButton != null)
        {
            returnToMenuButton.onClick.RemoveListener(ReturnToMainMenu);
        }

        if (openResetConfirmationButton != null)
        {
            openResetConfirmationButton.onClick.RemoveListener(ShowResetConfirmation);
        }

        if (confirmResetButton != null)
        {
            confirmResetButton.onClick.RemoveListener(OnConfirmResetClicked);
        }

        if (cancelResetButton != null)
        {
            cancelResetButton.onClick.RemoveListener(CancelResetConfirmation);
        }

        if (briefBackButton != null)
        {
            briefBackButton.onClick.RemoveListener(ShowOverallScore);
        }

        if (departmentDetailBackButton != null)
        {
            departmentDetailBackButton.onClick.RemoveListener(ShowBriefOverview);
        }
    }

    private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button == null)
        {
            return;
        }

        // Replacing the whole event drops any listeners set in the Inspector or added earlier, so
        // the handler bound here is the button's only one and repeated wiring never stacks
        // duplicates.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
    }

    public void Open()
    {
        // On an inactive object this activation runs OnEnable, which calls Open again; both passes
        // read the same sign-in state and pick the same panel.
        gameObject.SetActive(true);

        if (IsSignedIn())
        {
            ShowOverallScore();
        }
        else
        {
            ShowGuestNotice();
        }
    }

    public void ShowGuestNotice()
    {
        SetPanels(guest: true, overall: false, brief: false, detail: false, resetConfirm: false);
    }

    public void ShowOverallScore()
    {
        SetPanels(guest: false, overall: true, brief: false, detail: false, resetConfirm: false);
        RefreshOverallScore();
    }

    public void ShowBriefOverview()
    {
        SetPanels(guest: false, overall: false, brief: true, detail: false, resetConfirm: false);
        RefreshBriefOverview();
    }

    /// <summary>
    /// Read-only department drilldown from Brief Overview. Opens only Department Detail panel.
    /// </summary>
    public void ShowDepartmentDetail(DepartmentSceneConfig config)
    {
        // Both checks are needed because RefreshDepartmentDetail reads DepartmentData and its
        // scenario list.
        if (config == null || config.DepartmentData == null)
        {
            Debug.LogWarning("[MyProgressUI] ShowDepartmentDetail called with null config.");
            return;
        }

        SetPanels(guest: false, overall: false, brief: false, detail: true, resetConfirm: false);
        RefreshDepartmentDetail(config);
    }

    public void ShowResetConfirmation()
    {
        SetPanels(guest: false, overall: false, brief: false, detail: false, resetConfirm: true);
    }

    public void CancelResetConfirmation()
    {
        // Cancelling returns to the overall score, the panel that opened the confirmation.
        ShowOverallScore();
    }

    public void ContinueAsGuest()
    {
        // A guest is allowed into the overall score without signing in; the figures still come
        // from DepartmentManager.
        ShowOverallScore();
    }

    public void ReturnToMainMenu()
    {
        // Every sub-panel is hidden before this object is deactivated.
        SetPanels(false, false, false, false, false);
        gameObject.SetActive(false);

        if (mainMenuPanel != null)
        {
            mainMenuPanel.SetActive(true);
        }
    }

    private async void OnConfirmResetClicked()
    {
        if (DepartmentManager.Instance == null)
        {
            Debug.LogWarning("[MyProgressUI] Cannot reset progress: DepartmentManager.Instance is null.");
            return;
        }

        if (confirmResetButton != null)
        {
            // The button stays disabled while the reset is awaited, so repeated clicks cannot
            // start overlapping resets.
            confirmResetButton.interactable = false;
        }

        try
        {
            await DepartmentManager.Instance.ResetAllProgressAsync();
            // The score is refreshed only after the reset finishes, so it shows the cleared
            // totals; if the reset throws, this line is skipped.
            ShowOverallScore();
        }
        finally
        {
            if (confirmResetButton != null)
            {
                // The finally block re-enables the button whether the reset finished or threw.
                confirmResetButton.interactable = true;
            }
        }
    }

    public void CreateFreeAccount()
    {
        // The guest notice is shown before login starts, so it is the visible panel while login is
        // in progress.
        ShowGuestNotice();

        if (AuthenticationManager.Instance == null)
        {
            Debug.LogError("[MyProgressUI] AuthenticationManager.Instance is null.");
            return;
        }

        // Login completes through OnLoginResolvedFromMyProgress, which decides whether My Progress
        // stays open.
        AuthenticationManager.Instance.StartUnityLogin(OnLoginResolvedFromMyProgress);
    }

    public void OnLoginResolvedFromMyProgress(bool profileComplete)
    {
        if (guestNoticePanel != null)
        {
            guestNoticePanel.SetActive(false);
        }

        // With an incomplete profile the whole My Progress screen is hidden and the main menu
        // panel is not restored here.
        if (!profileComplete)
        {
            SetPanels(false, false, false, false, false);
            gameObject.SetActive(false);
            return;
        }

        // If the object was inactive, this runs OnEnable and Open first; ShowOverallScore then
        // sets the final panel either way.
        gameObject.SetActive(true);
        ShowOverallScore();
    }

    /// <summary>
    /// Callers pass at most one true flag; the all-false form hides everything. Unassigned panels
    /// are skipped.
    /// </summary>
    private void SetPanels(bool guest, bool overall, bool brief, bool detail, bool resetConfirm)
    {
        if (guestNoticePanel != null)
        {
            guestNoticePanel.SetActive(guest);
        }

        if (overallScorePanel != null)
        {
            overallScorePanel.SetActive(overall);
        }

        if (briefOverviewPanel != null)
        {
            briefOverviewPanel.SetActive(brief);
        }

        if (departmentDetailPanel != null)
        {
            departmentDetailPanel.SetActive(detail);
        }

        if (resetConfirmationPanel != null)
        {
            resetConfirmationPanel.SetActive(resetConfirm);
        }
    }

    private void RefreshOverallScore()
    {
        if (DepartmentManager.Instance == null)
        {
            // With no DepartmentManager the screen shows the result for 0 completed of 0 total
            // instead of stale values.
            ApplyOverallDisplay(0, 0);
            return;
        }

        DepartmentManager.Instance.GetOverallCompletedAndTotal(out int completed, out int total);
        ApplyOverallDisplay(completed, total);
    }

    private void ApplyOverallDisplay(int completed, int total)
    {
        int percent = ProgressRating.GetCompletionPercent(completed, total);
        int stars = ProgressRating.GetStarCountForPercent(percent);

        if (overallPercentText != null)
        {
            overallPercentText.text = $"{percent}%";
        }

        if (overallCasesText != null)
        {
            overallCasesText.text = $"{completed}/{total} cases completed";
        }

        ApplyStars(overallStarImages, stars);
    }

    private void RefreshBriefOverview()
    {
        // Clearing comes before the checks, so a failed rebuild leaves an empty list, not the
        // previous rows.
        ClearSpawnedDepartmentRows();

        if (departmentRowPrefab == null || departmentListParent == null)
        {
            Debug.LogWarning("[MyProgressUI] departmentRowPrefab or departmentListParent is not assigned.");
            return;
        }

        if (DepartmentManager.Instance == null)
        {
            return;
        }

        IReadOnlyList<DepartmentSceneConfig> configs = DepartmentManager.Instance.AllDepartmentConfigs;
        if (configs == null)
        {
            return;
        }

        foreach (DepartmentSceneConfig config in configs)
        {
            if (config == null || config.DepartmentData == null)
            {
                continue;
            }

            int total = DepartmentManager.Instance.GetTotalScenarioCount(config);
            int completed = DepartmentManager.Instance.GetCompletedCount(config);

            DepartmentProgressRowUI row = Instantiate(departmentRowPrefab, departmentListParent);
            // The prefab may be saved inactive, so each copy is turned on explicitly.
            row.gameObject.SetActive(true);

            string deptName = config.DepartmentData.departmentName;
            row.Bind(deptName, completed, total);

            if (row.RowButton != null)
            {
                // Copying to a local binds each listener to its own config.
                DepartmentSceneConfig captured = config;
                // Listeners saved on the prefab's button are removed, so a click only opens this
                // row's department.
                row.RowButton.onClick.RemoveAllListeners();
                row.RowButton.onClick.AddListener(() => ShowDepartmentDetail(captured));
            }

            _spawnedDepartmentRows.Add(row.gameObject);
        }
    }

    private void RefreshDepartmentDetail(DepartmentSceneConfig config)
    {
        ClearSpawnedScenarioRows();

        if (scenarioRowPrefab == null || scenarioListParent == null)
        {
            Debug.LogWarning("[MyProgressUI] scenarioRowPrefab or scenarioListParent is not assigned.");
            return;
        }

        // ShowDepartmentDetail already checks DepartmentData, but this private method checks it
        // again before using it.
        if (DepartmentManager.Instance == null || config.DepartmentData == null)
        {
            return;
        }

        DepartmentScenarioData data = config.DepartmentData;
        int total = DepartmentManager.Instance.GetTotalScenarioCount(config);

        // The row count comes from DepartmentManager's total, and data.GetScenario may return null
        // for an index, which the fallback below handles.
        for (int c = 0; c < total; c++)
        {
            SimpleScenarioSO scenario = data.GetScenario(c);
            // A missing scenario is labelled by its one-based position, so index 0 becomes "Case
            // 1".
            string scenarioName = scenario != null
                ? scenario.scenarioTitle
                : $"Case {c + 1}";

            bool hasScore = DepartmentManager.Instance.GetScenarioScore(data, c, out int correct, out int scoreTotal);
            if (!hasScore)
            {
                correct = 0;
                // Without a saved score the row shows 0 correct out of the scenario's MCQ count,
                // or 0 of 0 when the scenario is missing.
                scoreTotal = scenario != null ? scenario.MCQCount : 0;
            }

            ScenarioProgressRowUI row = Instantiate(scenarioRowPrefab, scenarioListParent);
            row.gameObject.SetActive(true);
            row.Bind(scenarioName, correct, scoreTotal);
            _spawnedScenarioRows.Add(row.gameObject);
        }
    }

    private void ClearSpawnedDepartmentRows()
    {
        for (int i = 0; i < _spawnedDepartmentRows.Count; i++)
        {
            if (_spawnedDepartmentRows[i] != null)
            {
                // Destroy takes effect at the end of the frame while the list is cleared at once;
                // the null check skips rows that were already destroyed elsewhere.
                Destroy(_spawnedDepartmentRows[i]);
            }
        }

        _spawnedDepartmentRows.Clear();
    }

    private void ClearSpawnedScenarioRows()
    {
        for (int i = 0; i < _spawnedScenarioRows.Count; i++)
        {
            if (_spawnedScenarioRows[i] != null)
            {
                Destroy(_spawnedScenarioRows[i]);
            }
        }

        _spawnedScenarioRows.Clear();
    }

    /// <summary>
    /// Same index rule as the row classes: images with index below starCount are shown and the rest
    /// hidden.
    /// </summary>
    private static void ApplyStars(Image[] starImages, int starCount)
    {
        if (starImages == null)
        {
            return;
        }

        for (int i = 0; i < starImages.Length; i++)
        {
            if (starImages[i] == null)
            {
                continue;
            }

            starImages[i].gameObject.SetActive(i < starCount);
        }
    }

    private static bool IsSignedIn()
    {
        try
        {
            return AuthenticationService.Instance != null && AuthenticationService.Instance.IsSignedIn;
        }
        catch
        {
            // Any exception while reading the authentication service is treated as signed out, so
            // Open falls back to the guest notice.
            return false;
        }
    }
}
