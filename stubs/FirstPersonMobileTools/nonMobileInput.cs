// Stand-in for the first-person asset's desktop input component
// (FirstPersonMobileTools.DynamicFirstPerson.nonMobileInput): only its on/off switch, logged.
using UnityEngine;

namespace FirstPersonMobileTools.DynamicFirstPerson
{
    public class nonMobileInput : MonoBehaviour
    {
        private bool _inputEnabled = true;

        public void SetAllInputEnabled(bool enabled)
        {
            _inputEnabled = enabled;
            Debug.Log("[nonMobileInput] Desktop input " + (_inputEnabled ? "on" : "off") + ".");
        }
    }
}
