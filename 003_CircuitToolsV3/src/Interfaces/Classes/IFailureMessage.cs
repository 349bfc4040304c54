/*
 * Describes one failure for an entity: a message, a FailureType and extra detail. Populate
 * overloads take progressively more of these values.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Enums;

#endregion

namespace CircuitToolsV3.Interfaces.Classes
{
	public interface IFailureMessage
	{
		string Entity { get; }
		string Message { get; }
		FailureType Nature { get; }
		string Additional { get; }
		void Populate(string entity, FailureType nature);
		void Populate(string entity, string message, FailureType nature);
		void Populate(string entity, string message, string additional, FailureType nature);
	}
}
