using FirstPersonMobileTools.DynamicFirstPerson;
using UnityEngine;

/// <summary>
/// The player's view during a case: switches the desktop input off (and on again when the case
/// ends) and turns the player to face the nurse or the patient.
/// </summary>
public class PlayerLookController : MonoBehaviour
{
    [Header("Non Mobile Input")]
    [Tooltip("The desktop input switched off while a case plays (the one DalvaniaManager uses).")]
    [SerializeField] private nonMobileInput nonMobInput;

    public void DisableControls()
    {
        if (nonMobInput != null)
        {
            nonMobInput.SetAllInputEnabled(false);
        }
    }

    public void EnableControls()
    {
        if (nonMobInput != null)
        {
            nonMobInput.SetAllInputEnabled(true);
        }
    }

    /// <summary>Turns the player to face the target. The callers pass -1, which turns at once.</summary>
    public void LookAt(Transform target, float duration)
    {
        if (target == null)
        {
            return;
        }

        transform.rotation = Quaternion.LookRotation(target.position - transform.position);
    }
}
