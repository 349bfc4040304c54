/*
 * Pairs an enum value with a display name and a settable IsSelected flag, and shows in the
 * debugger as Name=Value.
 */
namespace CircuitToolsV3.Implementations.Classes;

[System.Diagnostics.DebuggerDisplay("{Name}={Value}")]
public class EnumWrapper<T> where T : Enum
{
	public T Value { get; }
	public string Name { get; }

	public bool IsSelected { get; set; }

	private EnumWrapper(T value, string name)
	{
		Value = value;
		Name = name;
	}

	public static EnumWrapper<T> Create(T value, string name)
	{
		var ew = new EnumWrapper<T>(value, name);
		return ew;
	}
}
