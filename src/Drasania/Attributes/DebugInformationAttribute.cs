using System;

namespace Drasania.Attributes
{
	/// <summary>
	/// Marks a field or property whose value belongs in debug dumps of the object holding it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class DebugInformationAttribute : Attribute
	{
	}
}
