/*
 * Copies a Java list into a managed List<T> at construction, reading size once and fetching each
 * element with get. The Java list is registered with the current DisposePool, and so is every
 * element when T is disposable, so a pool must exist first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Android {
	public class List<T> : System.Collections.Generic.List<T> {
		AndroidJavaObject list;

		public List(AndroidJavaObject list) {
			this.list = list;
			DisposePool.AddDisposable(list);

            bool isDisposable = typeof(IDisposable).IsAssignableFrom(typeof(T));

			var size = list.Call<int>("size");
			this.Capacity = size;
			for(int i = 0; i < size; i++) {
				var element = list.Call<T>("get", i);

				if (isDisposable) {
					DisposePool.AddDisposable(element as IDisposable);
				}

				Add(element);
			}
		}

		public AndroidJavaObject raw {
			get { return this.list; }
		}
	}
}
