using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// An object the crosshair can hover and the player can click or tap; the scene decides what each
/// event does. Driven by RaycastManager.
/// </summary>
public class RaycastObj : MonoBehaviour
{
    [Header("Events")]
    [SerializeField] private UnityEvent onHoverEnter = new UnityEvent();
    [SerializeField] private UnityEvent onHoverExit = new UnityEvent();
    [SerializeField] private UnityEvent onClick = new UnityEvent();

    public void OnHoverEnter()
    {
        onHoverEnter?.Invoke();
    }

    public void OnHoverExit()
    {
        onHoverExit?.Invoke();
    }

    public void OnClick()
    {
        onClick?.Invoke();
    }
}
