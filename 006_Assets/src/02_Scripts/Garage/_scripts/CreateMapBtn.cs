/*
 * Caches this object's Button at Start and reads the text of its child Text label into a local.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor
{
	public class CreateMapBtn : MonoBehaviour
	{
		public Text lockedTxt;

		private Button btn;
		// Use this for initialization
		void Start()
		{
			btn = GetComponent<Button>();
			var txt = btn.GetComponentInChildren<Text>().text;
		}
	}
}
