using UnityEngine;

public class RaycastManager : MonoBehaviour
{
    [Header("Camera Reference")]
    [Tooltip("The camera to raycast from. If empty, it will use Camera.main.")]
    [SerializeField]
    private Camera mainCamera;

    [Header("Raycast Settings")]
    [Tooltip("Maximum distance the raycast can reach.")]
    [SerializeField]
    private float raycastDistance = 10f;
    [Tooltip("Layers to include in the raycast.")]
    [SerializeField]
    private LayerMask raycastLayerMask = Physics.AllLayers;

    private RaycastObj currentHoveredObj = null;

    void Start()
    {
        if (mainCamera == null)
        {
            // Resolved once at start; a camera swapped later is not picked up.
            mainCamera = Camera.main;
        }
    }

    void Update()
    {
        if (mainCamera == null)
        {
            return;
        }

        // Send a raycast from the center of the viewport forward 
        // This corresponds to where the center of the main camera screen is aiming
        Ray ray = mainCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
        // Hover uses the screen centre, as for a crosshair, while clicks below use the pointer or
        // touch position.
        RaycastHit hit;

        bool hitObjectFound = false;
        RaycastObj hitObj = null;

        // Perform the raycast
        if (Physics.Raycast(ray, out hit, raycastDistance, raycastLayerMask))
        {
            // Check if the hit object has a RaycastObj script attached
            hitObj = hit.collider.GetComponent<RaycastObj>();
            
            if (hitObj != null)
            {
                hitObjectFound = true;

                // If we previously hovered something else, or nothing, handle state changes
                if (currentHoveredObj != hitObj)
                {
                    // Clean up previous object
                    if (currentHoveredObj != null)
                    {
                        currentHoveredObj.OnHoverExit();
                    }

                    // Set new current object
                    currentHoveredObj = hitObj;
                    
                    // Trigger Hover Enter
                    currentHoveredObj.OnHoverEnter();
                }
            }
        }

        // If we didn't hit anything with a RaycastObj script this frame, 
        // but we were previously hovering over an object, trigger Hover Exit.
        if (!hitObjectFound && currentHoveredObj != null)
        {
            currentHoveredObj.OnHoverExit();
            currentHoveredObj = null;
        }

        // Check for input (Mouse Click or Touch)
        bool inputReceived = false;
        Ray inputRay = new Ray();

        // Only the first touch's Began phase counts, so a held finger does not click again each
        // frame.
        if (Input.GetMouseButtonDown(0) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
        {
            inputReceived = true;
            // When a touch is present its position wins over the mouse position.
            inputRay = Input.touchCount > 0
                ? mainCamera.ScreenPointToRay(Input.GetTouch(0).position)
                : mainCamera.ScreenPointToRay(Input.mousePosition);
        }

        if (inputReceived)
        {
            RaycastHit clickHit;
            // Clicks share the hover distance and layer mask, so anything out of hover range
            // cannot be clicked either.
            if (Physics.Raycast(inputRay, out clickHit, raycastDistance, raycastLayerMask))
            {
                RaycastObj clickedObj = clickHit.collider.GetComponent<RaycastObj>();
                if (clickedObj != null)
                {
                    // Trigger the object's click action
                    clickedObj.OnClick();
                }
            }
        }
    }
}
