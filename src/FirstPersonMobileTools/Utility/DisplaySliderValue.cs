/*
 * Shows a slider's value as a rounded whole number in the TextMeshPro text on the same GameObject.
 * Start shows the slider's value at startup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FirstPersonMobileTools.Utility
{
	public class DisplaySliderValue : MonoBehaviour
	{
		[SerializeField] private Slider slider;
		TextMeshProUGUI Text;
		private float lastValue;

		#region Event Dispatcher
		public float Set_Value
		{
			get => lastValue;
			set
			{
				lastValue = value;
				// For example, a value of 3.7 is shown as "4".
				if (Text != null)
					Text.text = Mathf.RoundToInt(value).ToString();
				else
					Debug.LogWarning("No TextmeshproUGUI", this);
			}
		}
		#endregion

		private void Start()
        {
			Text = GetComponent<TextMeshProUGUI>();
			Set_Value = slider.value;
		}
	}
}
