using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Review screen that lists every scenario in the current department with
/// its correct responses and questions asked.
///
/// When the back button is tapped here we hide ourselves and emit an onBack
/// callback so the caller can restore the previous panel state.
///
/// Usage:
///   Scene setup:
///     1. Create a panel GameObject with this script.
///     2. Assign panelRoot, scenarioListParent, scenarioRowPrefab, backButton.
///
///   From the caller:
///     WardCasesReviewUI.Instance.Show(departmentSceneConfig, onBack: () =&gt; { ... });
/// </summary>
public class WardCasesReviewUI : MonoBehaviour
{
    // -----------------------------------------------------------------------
    // Inspector references
    // -----------------------------------------------------------------------

    [Header("Panel")]
    [Tooltip("Root of this review UI. Enabled while reviewing; disabled otherwise.")]
    [SerializeField] private GameObject panelRoot;

    [Header("Case List")]
    [Tooltip("Parent transform where scenario row prefabs are spawned.")]
    [SerializeField] private Transform scenarioListParent;
    [SerializeField] private ScenarioProgressRowUI scenarioRowPrefab;

    [Header("Navigation")]
    [Tooltip("Closes this panel and restores the All Cases Complete panel.")]
    [SerializeField] private Button backButton;

    // -----------------------------------------------------------------------
    // Singleton
    // -----------------------------------------------------------------------

    /// <summary>Scene-scoped singleton. Null when no instance exists.</summary>
    public static WardCasesReviewUI Instance { get; private set; }

    // -----------------------------------------------------------------------
    // State
    // -----------------------------------------------------------------------

    private readonly List<GameObject> _spawnedRows = new List<GameObject>();
    private UnityEngine.Events.UnityAction _onBack;

    // -----------------------------------------------------------------------
    // Lifecycle
    // -----------------------------------------------------------------------

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // Only this component is destroyed, not its GameObject, so a duplicate's other
            // components stay in the scene.
            Destroy(this);
            return;
        }
        Instance = this;

        if (backButton != null)
        {
            // Replacing the event drops any listeners assigned in the Inspector, so the back
            // button only runs OnBackClicked, and only once per tap.
            backButton.onClick = new Button.ButtonClickedEvent();
            backButton.onClick.AddListener(OnBackClicked);
        }

        // Starts hidden with no rows and no callback until Show is called.
        Hide();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // Unhooks the handler if the button outlives this component.
        if (backButton != null) backButton.onClick.RemoveListener(OnBackClicked);
    }

    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    /// <summary>
    /// Opens the review panel for the given department.
    /// </summary>
    /// <param name="config">Department configuration.</param>
    /// <param name="onBack">Callback invoked when the back button is tapped,
    /// after the panel hides, so the caller can restore the previous panel state.</param>
    public void Show(DepartmentSceneConfig config, UnityEngine.Events.UnityAction onBack)
    {
        if (config == null || config.DepartmentData == null)
        {
            Debug.LogWarning("[WardCasesReviewUI] Show called with null config.");
            return;
        }

        _onBack = onBack;

        // Hide only disables panelRoot, but the object may have been deactivated elsewhere, so
        // Show re-enables it.
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        if (panelRoot != null) panelRoot.SetActive(true);

        Refresh(config);
        Debug.Log($"[WardCasesReviewUI] Showing review for '{config.DepartmentData.departmentName}'.");
    }

    /// <summary>Hides the panel and clears any spawned rows.</summary>
    public void Hide()
    {
        ClearRows();
        _onBack = null;

        if (panelRoot != null) panelRoot.SetActive(false);
    }

    // -----------------------------------------------------------------------
    // Button callbacks
    // -----------------------------------------------------------------------

    private void OnBackClicked()
    {
        // Capture callback before Hide() clears _onBack.
        var onBack = _onBack;
        Hide();
        // The callback runs after the panel has hidden, so it may call Show again without its new
        // callback being cleared.
        onBack?.Invoke();
    }

    // -----------------------------------------------------------------------
    // Internal
    // -----------------------------------------------------------------------

    private void Refresh(DepartmentSceneConfig config)
    {
        // Clears first so a repeated Show rebuilds the list instead of appending duplicate rows.
        ClearRows();

        if (scenarioRowPrefab == null || scenarioListParent == null)
        {
            Debug.LogWarning("[WardCasesReviewUI] scenarioRowPrefab or " +
                             "scenarioListParent is not assigned.");
            return;
        }

        // Without a manager the list stays empty and no warning is logged.
        if (DepartmentManager.Instance == null) return;

        var data  = config.DepartmentData;
        int total = DepartmentManager.Instance.GetTotalScenarioCount(config);

        // The count comes from DepartmentManager, and GetScenario may return null for an index. In
        // that case the row falls back to a numbered title, for example index 0 shows "Case 1".
        for (int i = 0; i < total; i++)
        {
            var scenario = data.GetScenario(i);
            string title = scenario != null
                ? scenario.scenarioTitle
                : $"Case {i + 1}";

            // Pull the saved score snapshot for this scenario. If no record
            // exists fall back to zero correct and the scenario's question
            // count so the row still renders.
            int correct, asked;
            if (!DepartmentManager.Instance.GetScenarioScore(
                    data, i, out correct, out asked))
            {
                correct = 0;
                // A missing scenario and a missing score record give 0 correct out of 0.
                asked = scenario != null ? scenario.MCQCount : 0;
            }

            var row = Instantiate(scenarioRowPrefab, scenarioListParent);
            // The prefab may be kept inactive as a template, so each copy is switched on.
            row.gameObject.SetActive(true);
            row.Bind(title, correct, asked);
            _spawnedRows.Add(row.gameObject);
        }
    }

    private void ClearRows()
    {
        for (int i = 0; i < _spawnedRows.Count; i++)
            if (_spawnedRows[i] != null) Destroy(_spawnedRows[i]);
        _spawnedRows.Clear();
    }
}
