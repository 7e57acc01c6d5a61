using System;

namespace dorlato.Math
{
	#region enums
	/// <summary>
	/// Kinds of token a math symbol can hold.
	/// </summary>
	public enum Type
	{
		Variable,
		Value,
		Operator,
		Function,
		Result,
		Bracket,
		Comma,
		Error
	}
	#endregion

	/// <summary>
	/// A math symbol, the result of an evaluated function.
	/// </summary>
	public class Symbol
	{
	}

	#region delegates
	/// <summary>
	/// Resolves a named function with its arguments to a result symbol.
	/// </summary>
	public delegate Symbol EvaluateFunctionDelegate(string name, params object[] args);
	#endregion
}
