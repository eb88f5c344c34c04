/*
 * Creates a new GameObject with this component so that code outside a MonoBehaviour can run
 * coroutines on it through StartRuntime.
 */
using System.Collections;
using UnityEngine;

[ExecuteInEditMode]
public class CoroutineStarter : MonoBehaviour
{
	protected IEnumerator routine;

	public static CoroutineStarter Create(string name= "CoroutineStarter")
	{
		GameObject gameObject = new GameObject(name);
		CoroutineStarter starter = gameObject.AddComponent<CoroutineStarter>();
		return starter;
	}

	public void StartRuntime(IEnumerator routine)
	{
		StartCoroutine(routine);
	}

	public void StartEditor(IEnumerator routine)
	{
	}

	private void Update()
	{
	}
}
