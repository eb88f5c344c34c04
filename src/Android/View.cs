/*
 * Wraps an Android view and forwards a sound-effect constant to playSoundEffect.
 */
using System;
using UnityEngine;

namespace Android {
	public class View : Object {
		public View(AndroidJavaObject raw) : base(raw) {

		}

		public void PlaySoundEffect(int soundConstant) {
			raw.Call("playSoundEffect", soundConstant);
		}
	}
}
