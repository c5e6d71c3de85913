using UnityEngine;

namespace Zalritor
{
	/// <summary>
	/// Base for components that set themselves up in Init(): it runs once, from Awake, or from Start when
	/// the subclass declares its own Awake (Unity calls only the most-derived message method).
	/// </summary>
	public class MonoBehaviourInit : MonoBehaviour
	{
		bool inited;

		void Awake()
		{
			runInit();
		}

		void Start()
		{
			runInit();
		}

		void runInit()
		{
			if (inited)
				return;
			inited = true;
			Init();
		}

		protected virtual void Init()
		{
		}
	}
}
