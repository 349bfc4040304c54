/*
 * Records a failure's entity and nature, plus an optional message and extra detail. The object is
 * filled after construction through one of three Populate overloads.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.Classes;

public class FailureMessage : IFailureMessage
{
	public string Entity { get; private set; } = string.Empty;
	public string Message { get; private set; } = string.Empty;
	public FailureType Nature { get; private set; }
	public string Additional { get; private set; } = string.Empty;

	/// <summary>
	/// Sets only entity and nature and leaves Message and Additional as they were, which is empty
	/// on a new instance.
	/// </summary>
	public void Populate(
		string entity,
		FailureType nature)
	{
		Entity = entity;
		Nature = nature;
	}

	public void Populate(
		string entity,
		string message,
		FailureType nature)
	{
		Entity = entity;
		Message = message;
		Nature = nature;
	}

	public void Populate(
	string entity,
	string message,
	string additional,
	FailureType nature)
	{
		Entity = entity;
		Message = message;
		Nature = nature;
		Additional = additional;
	}
}
