/*
 * Disables every input on the assigned non-mobile input component when the scene starts, and holds
 * references to the joystick, player and main menu objects.
 */
using FirstPersonMobileTools.DynamicFirstPerson;
using UnityEngine;

public class DalvaniaManager : MonoBehaviour
{
    [Header("Non Mobile Input")]
    public nonMobileInput nonMobInput;

    [Header("Android Joystick")] 
    public GameObject joyStick;
    public GameObject player;
    public GameObject mainMenu;


    private void Start()
    {
        nonMobInput.SetAllInputEnabled(false);
    }


}
