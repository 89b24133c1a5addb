using UnityEngine;
using UnityEngine.Events;

namespace FirstPersonMobileTools.Utility
{
	public class Setting : MonoBehaviour
	{
		[SerializeField] private UnityEvent[] Default_Values;

		// A settings can have more than 1 default setting (Hence the array) 
		public void Default()
		{
			// Runs every default event in array order and skips null entries.
			foreach (UnityEvent Event in Default_Values)
				Event?.Invoke();
		}

	}
}
