/*
 * Keeps a static stack of pools so wrappers can register Java objects with the innermost pool
 * without holding a reference to it. NewPool pushes a pool. Disposing a pool disposes its entries
 * in the order they were added, then pops the stack top, which is this pool when pools are
 * disposed in reverse order of creation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Android {
	public class DisposePool : IDisposable {
		static Stack<DisposePool> pools = new Stack<DisposePool>();

		System.Collections.Generic.List<IDisposable> disposables = new System.Collections.Generic.List<IDisposable>();

		DisposePool() { }

		public static DisposePool NewPool() {
			var pool = new DisposePool();
			pools.Push(pool);
			return pool;
		}

        public static void AddDisposable(IDisposable disposable) {
	        if (pools.Count == 0) {
				// Every AddDisposable call, including the ones in wrapper constructors, needs an
				// open pool around it.
				throw new InvalidOperationException("Cannot add disposable to pool before pool exists");
	        }

			pools.Peek().disposables.Add(disposable);
        }

		public void Dispose() {
			for(int i = 0; i < disposables.Count; i++)
				disposables[i].Dispose();
			pools.Pop();
		}
			
	}
}
