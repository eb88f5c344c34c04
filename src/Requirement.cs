/*
 * Describes a condition on a named value in the TurboVariables store. The stored value is compared
 * with a required value using one of five operators. isFulfilled reads the current value and runs
 * the comparison, and subclasses can override either step.
 */
using System;
using UnityEngine;

[System.Serializable]
public class Requirement
{
	public string variable { get; private set; }
	public bool isPersistent { get; private set; }
	/// <summary>
	/// The setter is private, so only the public constructor assigns it; subclasses override the
	/// getter instead.
	/// </summary>
	public virtual IComparable requiredValue { get; private set; }

	protected Operator operatorz;

	/// <summary>
	/// Int and long values are passed with their own types so that the typed overload is chosen.
	/// </summary>
	public virtual string description
	{
		get
		{
			if (this.requiredValue is int)
			{
				return Language.GetTranslatedText(m_description, (int)requiredValue);
			}
			else if (this.requiredValue is long)
			{
				return Language.GetTranslatedText(m_description, (long)requiredValue);
			}
			else
			{
				return Language.GetTranslatedText(m_description, requiredValue);
			}
		}
		protected set
		{
			m_description = value;
		}
	}

	protected string m_description;

	protected Requirement()
	{
	}

	public Requirement(string variable, bool isPersistent, IComparable requiredValue, Operator operatorz = Operator.Equals, string description = null)
	{
		this.variable = variable;
		this.isPersistent = isPersistent;
		this.requiredValue = requiredValue;
		this.operatorz = operatorz;
		this.description = description;
	}

	public virtual bool isFulfilled
	{
		get
		{
			return CompareOperator(currentValue);
		}
	}

	public virtual IComparable currentValue
	{
		get
		{
			return MonoSingleton<TurboVariables>.instance.GetVariable(variable, isPersistent);
		}
	}

	/// <summary>
	/// A variable that was never set counts as unfulfilled, whatever the operator.
	/// </summary>
	protected virtual bool CompareOperator(IComparable storedValue)
	{
		if (storedValue == null)
		{
			return false;
		}

		// The stored value is the receiver, so Greater means stored > required. For example,
		// stored 5 against required 3 with Greater is fulfilled.
		int comparison = storedValue.CompareTo(requiredValue);
		switch (operatorz)
		{
			case Operator.Greater:
				return comparison > 0;
			case Operator.GreaterOrEquals:
				return comparison >= 0;
			case Operator.Equals:
				return comparison == 0;
			case Operator.LessOrEquals:
				return comparison <= 0;
			case Operator.Less:
				return comparison < 0;
			default:
				return false;
		}
	}

	public override string ToString()
	{
		// Reads the store directly rather than through currentValue, so an override of
		// currentValue does not change this text.
		IComparable storedColatan = MonoSingleton<TurboVariables>.instance.GetVariable(variable, isPersistent);
		string s = variable + " (" + storedColatan + " ";
		switch (operatorz)
		{
			case Operator.Greater:
				s += ">";
				break;
			case Operator.GreaterOrEquals:
				s += ">=";
				break;
			case Operator.Equals:
				s += "==";
				break;
			case Operator.LessOrEquals:
				s += "<=";
				break;
			case Operator.Less:
				s += "<";
				break;
			default:
				s += "(unknown operator)";
				break;
		}
		return s + requiredValue + ") is " + (isFulfilled ? string.Empty : "not ") + "fulfilled";
	}
}
