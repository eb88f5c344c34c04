using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania
{
	/// <summary>
	/// Listens for the next gamepad button to bind to an action (its name): the first of the
	/// target buttons pressed is assigned to the action, reported through callback, and the
	/// listener removes itself.
	/// </summary>
	public class SenseInput : MonoBehaviour
	{
		public List<string> targets = new List<string>();
		public Action<string> callback;

		void Update()
		{
			for (int i = 0; i < targets.Count; i++)
			{
				string target = targets[i];
				if (UnityEngine.Input.GetButtonDown(target))
				{
					Input.AssignButton(name, target);
					if (callback != null)
						callback(target);
					Destroy(gameObject);
					return;
				}
			}
		}
	}
}
