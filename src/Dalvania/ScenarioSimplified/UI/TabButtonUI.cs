/*
 * Shows one department tab. Initialize stores the tab's index and click callback, sets the label,
 * subscribes to the button and starts the tab unselected. A click sends the stored index back to
 * the callback, so the owner decides which tab becomes active and calls SetSelected on each tab.
 * OnDestroy removes the listener again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Dalvania.ScenarioSimplified.UI
{
    /// <summary>
    /// UI element for a department tab button.
    /// </summary>
    public class TabButtonUI : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI labelText;
        [SerializeField] private Button button;
        [SerializeField] private Image background;
        
        [Header("Colors")]
        [SerializeField] private Color selectedColor = new Color(0.2f, 0.6f, 1f, 1f);
        [SerializeField] private Color unselectedColor = new Color(0.15f, 0.15f, 0.2f, 1f);
        [SerializeField] private Color selectedTextColor = Color.white;
        [SerializeField] private Color unselectedTextColor = new Color(0.7f, 0.7f, 0.7f, 1f);
        
        /// <summary>
        /// HandleClick reports this value. It only changes when Initialize runs.
        /// </summary>
        private int _tabIndex;
        private Action<int> _onClick;
        
        /// <summary>
        /// Initialize the tab button with data.
        /// </summary>
        public void Initialize(int tabIndex, string tabName, Action<int> onClick)
        {
            _tabIndex = tabIndex;
            _onClick = onClick;
            
            if (labelText != null)
            {
                labelText.text = tabName;
            }
            
            if (button != null)
            {
                button.onClick.AddListener(HandleClick);
            }
            
            // Every tab starts unselected. The owner must call SetSelected(true) on the active tab
            // after initializing it.
            SetSelected(false);
        }
        
        /// <summary>
        /// Set whether this tab is currently selected.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (background != null)
            {
                background.color = selected ? selectedColor : unselectedColor;
            }
            
            if (labelText != null)
            {
                labelText.color = selected ? selectedTextColor : unselectedTextColor;
            }
        }
        
        /// <summary>
        /// Get the tab index for this button.
        /// </summary>
        public int TabIndex => _tabIndex;
        
        /// <summary>
        /// Handle button click.
        /// </summary>
        private void HandleClick()
        {
            // The null-conditional call means a click before Initialize, or with a null callback,
            // does nothing.
            _onClick?.Invoke(_tabIndex);
        }
        
        private void OnDestroy()
        {
            if (button != null)
            {
                // Passing the same method reference removes the listener that Initialize added.
                button.onClick.RemoveListener(HandleClick);
            }
        }
    }
}
