/*
 * Singleton holding a perspective adjustment vector and support flag; its Init and Update do
 * nothing.
 */
using UnityEngine;
using Drasania;
using Drasania.P31Plugins;

public class DynamicPerspective : MonoSingleton<DynamicPerspective>
{
	public Vector2 adjustmentVector;
	public bool isSupported;

	protected override void Init()
	{
	}

	void Update()
	{
	}
}
