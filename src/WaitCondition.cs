/*
 * Coroutine yield objects whose finished property is polled by some scheduler. Most end at a
 * deadline of Time.time at construction plus an optional timeout, or when their condition settles.
 * WaitForFrames counts polls instead. Setting finished to true forces any of them to end.
 */
using System;
using UnityEngine;

public class WaitWhile : CoroutineReturn
{
	private float timeout;
	private Func<bool> _while;
	
	public WaitWhile(Func<bool> _while, float timeoutSecs = float.MaxValue)
	{
		// With the default float.MaxValue, the sum stays at float.MaxValue, so Time.time never
		// passes it.
		timeout = Time.time + timeoutSecs;
		this._while = _while;
	}

	public override bool finished
	{
		get { return (Time.time > timeout) || !_while(); }
		// Setting true moves the deadline to 0, so the next poll ends the wait once Time.time is
		// above 0. Setting false does nothing.
		set { if(value) timeout = 0; }
	}
}

public class WaitUntil : CoroutineReturn
{
	private float timeout;
	private Func<bool> until;
	
	public WaitUntil(Func<bool> until, float timeoutSecs = float.MaxValue)
	{
		timeout = Time.time + timeoutSecs;
		this.until = until;
	}

	public override bool finished
	{
		get { return (Time.time > timeout) || until(); }
		set { if(value) timeout = 0; }
	}
}

public class Wait : CoroutineReturn
{
	private float timeout;
	
	public Wait(float timeoutSecs)
	{
		timeout = Time.time + timeoutSecs;
	}
	
	public override bool finished
	{
		get { return Time.time > timeout; }
		set { if (value) timeout = 0; }
	}
}

public class WaitForFrames : CoroutineReturn
{
	private int frameCount;
	
	public WaitForFrames(int frameCount = 1)
	{
		this.frameCount = frameCount;
	}
	
	public override bool finished
	{
		// Each read consumes a frame, so the default of 1 finishes on the first poll and 3 on the
		// third.
		get { return --frameCount <= 0; }
		set { if(value) frameCount = 0; }
	}
}

public class DoWhile : CoroutineReturn
{
	private float timeout;
	private Func<bool> _while;
	private Action _do;
	
	public DoWhile(Action _do, Func<bool> _while, float timeoutSecs = float.MaxValue)
	{
		timeout = Time.time + timeoutSecs;
		this._while = _while;
		this._do = _do;
	}

	public override bool finished
	{
		get
		{
			// The action runs before the checks, including on the poll that ends the wait.
			_do();
			return (Time.time > timeout) || !_while();
		}
		set {if(value) timeout = 0;}
	}
}

public class DoUntil : CoroutineReturn
{
	private float timeout;
	private Func<bool> until;
	private Action _do;
	
	public DoUntil(Action _do, Func<bool> until, float timeoutSecs = float.MaxValue)
	{
		timeout = Time.time + timeoutSecs;
		this.until = until;
		this._do = _do;
	}

	public override bool finished
	{
		get
		{
			_do();
			return (Time.time > timeout) || until();
		}
		set { if(value) timeout = 0; }
	}
}
