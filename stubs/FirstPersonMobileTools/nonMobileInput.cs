// Stand-in for the first-person asset's desktop input component
// (FirstPersonMobileTools.DynamicFirstPerson.nonMobileInput): only its on/off switch, logged.
using UnityEngine;

namespace FirstPersonMobileTools.DynamicFirstPerson
{
    public class nonMobileInput : MonoBehaviour
    {
        public void SetAllInputEnabled(bool enabled) =>
            Debug.Log("[nonMobileInput] Desktop input " + (enabled ? "on" : "off") + ".");
    }
}
