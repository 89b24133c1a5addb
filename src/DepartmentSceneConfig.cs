using System;
using System.Collections.Generic;
using Dalvania.Departments;
using Dalvania.ScenarioSimplified;
using UnityEngine;

/// <summary>
/// One department's place in the scene: its data, its bays (an OUT position where the case info
/// shows, an IN position where the case plays, and the bay's ScenarioSetup) and the All Cases
/// Complete platform. Index 0 = Bay 1 = Case 1.
/// </summary>
public class DepartmentSceneConfig : MonoBehaviour
{
    [Serializable]
    public class BayEntry
    {
        [Tooltip("Where the player arrives and sees the scenario info panel.")]
        public Transform outPosition;
        [Tooltip("Where the player stands while the case plays.")]
        public Transform inPosition;
        public ScenarioSetup scenarioSetup;
    }

    [Header("Department")]
    [SerializeField] private DepartmentScenarioData departmentData;

    [Header("Bays")]
    [Tooltip("Parent of this department's bays; shown only while this department is selected.")]
    [SerializeField] private GameObject bayParent;
    [SerializeField] private List<BayEntry> bays = new List<BayEntry>();

    [Header("All Cases Complete")]
    [SerializeField] private Transform allCaseCompletePosition;

    public DepartmentScenarioData DepartmentData => departmentData;
    public GameObject BayParent => bayParent;
    public Transform AllCaseCompletePosition => allCaseCompletePosition;
    public int BayCount => bays != null ? bays.Count : 0;

    public Transform GetBayOutPosition(int index) => GetBay(index)?.outPosition;

    public Transform GetBayInPosition(int index) => GetBay(index)?.inPosition;

    public ScenarioSetup GetScenarioSetup(int index) => GetBay(index)?.scenarioSetup;

    public void SetBaysActive(bool active)
    {
        if (bayParent != null)
        {
            bayParent.SetActive(active);
        }
    }

    /// <summary>Null when the index is out of range.</summary>
    private BayEntry GetBay(int index)
    {
        if (bays == null || index < 0 || index >= bays.Count)
            return null;
        return bays[index];
    }
}
