/// <summary>
/// Comparison a Requirement makes between a variable's value and its required value.
/// </summary>
public enum Operator
{
	Greater,
	GreaterOrEquals,
	Equals,
	LessOrEquals,
	Less
}
