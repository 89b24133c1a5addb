/*
 * Fills a panel with a case number, case name and assigned bay, and sends its begin button's
 * clicks to the DepartmentManager singleton. Awake wires the button and deactivates the panel, and
 * Show writes the text and activates it. Hide only deactivates. OnDestroy removes the listener
 * that Awake added.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Scenario info panel.
/// Shows case number, scenario name, and which patient bay to review.
/// Contains a button to begin the scenario.
/// </summary>
public class ScenarioInfoPanelUI : MonoBehaviour
{
    [Header("Text Elements")]
    [Tooltip("Text displaying 'Case 1', 'Case 2', etc.")]
    [SerializeField] private TextMeshProUGUI caseNumberText;

    [Tooltip("Text displaying the scenario/case name (e.g. 'Chest Pain').")]
    [SerializeField] private TextMeshProUGUI caseNameText;

    [Tooltip("Text displaying 'Patient Assigned:\\nBay 1'.")]
    [SerializeField] private TextMeshProUGUI bayAssignedText;

    [Header("Buttons")]
    [Tooltip("Button that starts the scenario. Calls DepartmentManager.BeginCurrentScenario().")]
    [SerializeField] private Button beginScenarioButton;

    private void Awake()
    {
        if (beginScenarioButton != null)
        {
            beginScenarioButton.onClick.AddListener(OnBeginScenarioClicked);
        }
        // Deactivate on load so the panel stays hidden until Show is called.
        gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (beginScenarioButton != null)
        {
            // Pairs with the AddListener in Awake, so the button keeps no callback into this
            // destroyed component.
            beginScenarioButton.onClick.RemoveListener(OnBeginScenarioClicked);
        }
    }

    /// <summary>
    /// Shows the scenario info for the given case and patient bay.
    /// </summary>
    public void Show(int caseNumber, string caseName, int bayNumber)
    {
        // Unassigned text fields are skipped. For example, Show(2, "Chest Pain", 3) gives "Case
        // 2", "Chest Pain", and "Bay 3" below "Patient Assigned:".
        if (caseNumberText != null)
            caseNumberText.text = $"Case {caseNumber}";

        if (caseNameText != null)
            caseNameText.text = caseName;

        if (bayAssignedText != null)
            bayAssignedText.text = $"Patient Assigned:\nBay {bayNumber}";

        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private void OnBeginScenarioClicked()
    {
        // With no manager instance, a click only logs an error.
        if (DepartmentManager.Instance != null)
        {
            DepartmentManager.Instance.BeginCurrentScenario();
        }
        else
        {
            Debug.LogError("[ScenarioInfoPanelUI] DepartmentManager.Instance is null!");
        }
    }
}
