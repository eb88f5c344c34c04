/*
 * Combines several part requirements into one whose progress is the sum of its parts. The required
 * value adds up each part's target, and the current value adds up each part's progress capped at
 * that part's target. The whole is fulfilled only when every part is fulfilled, so an empty part
 * list counts as fulfilled with a target of 0.
 */
using System;
using UnityEngine;

[System.Serializable]
public class JointRequirement : Requirement
{
	// Sets the description to contain the correct number of parts

	public JointRequirement(Requirement[] partRequirements, string description = null, int? useDescriptionNumber = null)
	{
		this.partRequirements = partRequirements;
		this.description = description;
		// Without an explicit number, the description shows the summed target, taken once here.
		// For example, parts needing 5 and 3 give 8.
		this.displayNumber = useDescriptionNumber.HasValue ? (IComparable)useDescriptionNumber.Value : this.requiredValue;
	}

	public override string description
	{
		get
		{
			if (this.displayNumber is int)
			{
				return Language.GetTranslatedText(m_description, (int)displayNumber);
			}
			else if (this.displayNumber is long)
			{
				return Language.GetTranslatedText(m_description, (long)displayNumber);
			}
			else
			{
				return Language.GetTranslatedText(m_description, displayNumber);
			}
		}
		protected set
		{
			m_description = value;
		}
	}
	public override IComparable requiredValue
	{
		get
		{
			int sum = 0;
			foreach (var requirement in partRequirements)
			{
				// A part whose required value is null counts as 1 toward the total.
				sum += TurboVariables.GetValueAs<int>(requirement.requiredValue, defaultValue: 1, variableName: "requiredValue");
			}
			return sum;
		}
	}

	public override bool isFulfilled
	{
		get
		{
			foreach (var requirement in partRequirements)
			{
				if (!requirement.isFulfilled)
				{
					return false;
				}
			}
			return true;
		}
	}

	public override IComparable currentValue
	{
		get
		{
			int sum = 0;
			foreach (var requirement in partRequirements)
			{
				int addend = 0;
				if (requirement.currentValue == null)
				{
					sum += addend;
					continue;
				}

				// Capping each part stops an overshooting part from covering another. With
				// currents 7 and 1 against targets 5 and 3, the result is 5 + 1 = 6, not 8. A part
				// with a null current adds 0.
				IComparable min = requirement.currentValue.CompareTo(requirement.requiredValue) < 0 ? requirement.currentValue : requirement.requiredValue;
				sum += TurboVariables.GetValueAs<int>(min, defaultValue: addend, variableName: "currentValue");
			}
			return sum;
		}
	}

	private Requirement[] partRequirements;
	private IComparable displayNumber = 0;

	public override string ToString()
	{
		string s = "JointRequirement is " + (isFulfilled ? string.Empty : "not ") + "fulfilled:";
		foreach (var requirement in partRequirements)
		{
			s += "\n" + requirement.ToString();
		}
		return s;
	}
}
