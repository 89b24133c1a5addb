using UnityEngine;
using UnityEngine.Events;

namespace FirstPersonMobileTools.Utility
{
	/// <summary>
	/// An invisable script that has no use case other that helps user to make UnityEvents OnValueChanged
	/// </summary>
	public class DropDownManager : MonoBehaviour
	{
		[SerializeField] private UnityEvent[] OnChangedValue;

		public void HandleInput(int value)
		{
			// The value is the chosen option index; option 0 fires the first event.
			OnChangedValue[value]?.Invoke();
		}
	}
}
