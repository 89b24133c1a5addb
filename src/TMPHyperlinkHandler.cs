/*
 * Clicks on a TMP text are hit-tested against its link tags; web link IDs open in the browser and
 * other IDs are logged. Awake caches the text and the camera the hit test needs.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class TMPHyperlinkHandler : MonoBehaviour, IPointerClickHandler {
    private TMP_Text m_TextMeshPro;
    private Canvas m_Canvas;
    private Camera m_Camera;

    void Awake() {
        m_TextMeshPro = GetComponent<TMP_Text>();
        m_Canvas = GetComponentInParent<Canvas>();
        
        // Screen Space Overlay canvases take a null camera for the hit test; other modes use the
        // canvas camera, or the main camera if none is set.
        if (m_Canvas.renderMode == RenderMode.ScreenSpaceOverlay) {
            m_Camera = null;
        } else {
            m_Camera = m_Canvas.worldCamera != null ? m_Canvas.worldCamera : Camera.main;
        }
    }

    public void OnPointerClick(PointerEventData eventData) {
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(
            m_TextMeshPro, 
            eventData.position, 
            m_Camera
        );

        // -1 means the click hit no link.
        if (linkIndex != -1) {
            TMP_LinkInfo linkInfo = m_TextMeshPro.textInfo.linkInfo[linkIndex];
            string linkId = linkInfo.GetLinkID();

            // Open as URL
            if (linkId.StartsWith("http://") || linkId.StartsWith("https://")) {
                Application.OpenURL(linkId);
            } else {
                Debug.Log("Custom Link ID Clicked: " + linkId);
            }
        }
    }
}
