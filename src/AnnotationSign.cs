/*
 * Raises the optional press and click callbacks with the sign itself when pressed or clicked.
 */
using System;
using UnityEngine;

public class AnnotationSign : MonoBehaviour
{
	public Action<AnnotationSign> onPress;
	public Action<AnnotationSign> onClick;

	void OnPress()
	{
		if (onPress != null)
			onPress(this);
	}

	void OnClick()
	{
		if (onClick != null)
			onClick(this);
	}
}
