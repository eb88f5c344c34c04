/*
 * A cash and gold price pair that can only be set through the constructor, with static helpers
 * that format an amount as the number followed by a sprite tag for its currency.
 */
using System.Runtime.InteropServices;
using UnityEngine;

[StructLayout(LayoutKind.Sequential)]
public struct Money
{
	/// <summary>
	/// The call to this() is needed so that a struct's auto-property backing fields are assigned
	/// before the private setters run.
	/// </summary>
	public Money(long cashAmount, long goldAmount = 0) : this()
	{
		this.cashAmount = cashAmount;
		this.goldAmount = goldAmount;
	}

	public long cashAmount {get; private set;}

	public long goldAmount {get; private set;}

	public bool isFree { get { return cashAmount == 0 && goldAmount == 0; } }

	public string turboLabelString
	{
		get
		{
			// Gold wins whenever it is positive, so gold 5 with cash 100 shows only "5 <sprite
			// name=gold>". Zero or negative gold falls back to cash.
			if(goldAmount > 0)
			{
				return GetGoldString(goldAmount);
			}
			else
			{
				return GetCashString(cashAmount);
			}
		}
	}

	public static string GetGoldString(long goldAmount)
	{
		return string.Format("{0} <sprite name=gold>", goldAmount);
	}

	public static string GetCashString(long cashAmount)
	{
		return string.Format("{0} <sprite name=cash>", cashAmount);
	}
}
