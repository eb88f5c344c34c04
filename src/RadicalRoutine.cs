/*
 * Wraps a coroutine enumerator so it can be stopped by Cancel() or by a yielded CoroutineReturn,
 * passing other yielded values straight through and raising Cancelled and Finished when the
 * wrapped sequence ends.
 */
using System.Collections;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.BZip2;
using UnityEngine;

public class RadicalRoutine{
	private bool cancel;
	
	public event System.Action Cancelled;
	public event System.Action Finished;

	public IEnumerator enumerator;
	
	public RadicalRoutine() {}
	
	public void Cancel() {
		this.cancel = true;
	}
	public static IEnumerator Run(IEnumerator extendedCoRoutine) {
		return new RadicalRoutine().Execute(extendedCoRoutine);
	}
	public static RadicalRoutine Create(IEnumerator extendedCoRoutine) {
		RadicalRoutine own = new RadicalRoutine();
		own.enumerator = own.Execute(extendedCoRoutine);
		return own;
	}
	
	private IEnumerator Execute(IEnumerator extendedCoRoutine)
	{		
		while (!this.cancel && extendedCoRoutine != null && extendedCoRoutine.MoveNext())
		{
			object current = extendedCoRoutine.Current;
			
			// A CoroutineReturn is never handed to Unity; the wrapper waits one frame at a time
			// until its finished flag is set, or stops if its cancel flag is set.
			CoroutineReturn coroutineReturn = current as CoroutineReturn;
			if (coroutineReturn != null)
			{
				if (coroutineReturn.cancel)
				{
					this.cancel = true;
					break;
				}
				
				// Cancel() is only checked by the outer loop, so it takes effect after this wait
				// ends.
				while (!coroutineReturn.finished)
				{
					if (coroutineReturn.cancel)
					{
						this.cancel = true;
						break;
					}
					
					yield return new WaitForEndOfFrame();
				}
			}
			else
				yield return current;
		}
		
		// Cancelled fires before Finished, and Finished fires after normal completion and after
		// cancellation alike.
		if (this.cancel && this.Cancelled != null)
			this.Cancelled();
		
		if (this.Finished != null)
			this.Finished();
	}
}
