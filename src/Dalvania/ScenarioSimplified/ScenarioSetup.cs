using Dalvania.UI;
using UnityEngine;

namespace Dalvania.ScenarioSimplified
{
    /// <summary>
    /// One bay's case: its scenario data, the nurse and patient speech bubbles and where the player
    /// looks at them. DepartmentManager calls StartScenario when the player reaches the bay.
    /// </summary>
    public class ScenarioSetup : MonoBehaviour
    {
        [Header("Scenario")]
        [Tooltip("The case played at this bay.")]
        [SerializeField] private SimpleScenarioSO scenarioData;

        [Header("Speakers")]
        [Tooltip("Speech bubble above the nurse.")]
        [SerializeField] private SpeechBubbleUI nurse;
        [Tooltip("Speech bubble above the patient.")]
        [SerializeField] private SpeechBubbleUI patient;

        [Header("Look Targets")]
        [SerializeField] private Transform nurseLookTarget;
        [SerializeField] private Transform patientLookTarget;

        [Header("Animation")]
        [Tooltip("Animators whose Close flag is cleared when the case completes.")]
        [SerializeField] private Animator[] animators;

        public SimpleScenarioSO ScenarioData => scenarioData;
        public SpeechBubbleUI Nurse => nurse;
        public SpeechBubbleUI Patient => patient;
        public Transform NurseLookTarget => nurseLookTarget;
        public Transform PatientLookTarget => patientLookTarget;
        public Animator[] Animators => animators;

        /// <summary>Hands this setup to the scenario manager, which plays its case.</summary>
        public void StartScenario()
        {
            if (SimpleScenarioManager.Instance == null)
            {
                Debug.LogError("[ScenarioSetup] SimpleScenarioManager.Instance is null; cannot start the scenario.");
                return;
            }

            SimpleScenarioManager.Instance.BeginScenario(this);
        }
    }
}
