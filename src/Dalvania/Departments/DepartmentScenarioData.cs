using System.Collections.Generic;
using UnityEngine;
using Dalvania.ScenarioSimplified;

namespace Dalvania.Departments
{
    /// <summary>
    /// ScriptableObject for department/specialty scenario organization.
    /// Groups multiple SimpleScenarioSO instances under a named department.
    /// </summary>
    [CreateAssetMenu(fileName = "New Department", menuName = "Dalvania/Department Scenario Data", order = 5)]
    public class DepartmentScenarioData : ScriptableObject
    {
        [Header("Department Info")]
        [Tooltip("Display name shown in the UI (e.g. 'Cardiology').")]
        public string departmentName;

        /// <summary>
        /// Save keys use the list index, so reordering this list moves saved results to other
        /// cases. In "Cardiology", GetCaseCorrectKey(2) is "dept_cardiology_case_2_correct".
        /// </summary>
        [Header("Scenarios")]
        [Tooltip("Ordered list of scenario data assets for this department. Index 0 = Case 1, Index 1 = Case 2, etc. Case names are pulled from each SimpleScenarioSO.scenarioTitle.")]
        public List<SimpleScenarioSO> scenarios = new List<SimpleScenarioSO>();

        /// <summary>
        /// Number of scenarios registered for this department.
        /// </summary>
        public int ScenarioCount => scenarios != null ? scenarios.Count : 0;

        /// <summary>
        /// Get a scenario by index. Returns null if index is out of range.
        /// </summary>
        public SimpleScenarioSO GetScenario(int index)
        {
            // An out-of-range or negative index returns null rather than throwing.
            if (scenarios == null || index < 0 || index >= scenarios.Count)
                return null;
            return scenarios[index];
        }

        // ---- Progress save keys ----

        /// <summary>
        /// PlayerPrefs key for overall department progress (unlocked scenario count).
        /// </summary>
        public string ProgressKey => "dept_" + NormalizedDepartmentKey + "_progress";

        /// <summary>
        /// PlayerPrefs key for tracking whether a specific scenario in this department is completed.
        /// </summary>
        public string GetCaseCompletedKey(int index) => $"dept_{NormalizedDepartmentKey}_case_{index}_done";

        /// <summary>
        /// PlayerPrefs key for tracking whether a specific scenario was answered correctly.
        /// </summary>
        public string GetCaseCorrectKey(int index) => $"dept_{NormalizedDepartmentKey}_case_{index}_correct";

        /// <summary>
        /// PlayerPrefs key for tracking whether a specific scenario has been asked/started.
        /// </summary>
        public string GetCaseAskedKey(int index) => $"dept_{NormalizedDepartmentKey}_case_{index}_asked";

        /// <summary>
        /// Expose the normalized department key (lowercase, underscores) used in save keys.
        /// </summary>
        public string DepartmentKey => NormalizedDepartmentKey;

        /// <summary>
        /// "Emergency Medicine" becomes "emergency_medicine", giving
        /// "dept_emergency_medicine_progress". Renaming a department changes every key, and names
        /// that differ only in case share keys.
        /// </summary>
        private string NormalizedDepartmentKey =>
            departmentName != null ? departmentName.ToLower().Replace(" ", "_") : string.Empty;
    }
}
