/*
 * Pairs an enum value with a display name and a mutable selection flag for list binding; the
 * debugger shows it as Name=Value.
 */
using System;
using System.Diagnostics;

namespace CircuitToolsV3.Implementations.Classes;

[DebuggerDisplay("{Name}={Value}")]
public class EnumWrapper<T> where T : Enum
{
    private EnumWrapper(T value, string name)
    {
        this.Value = value;
        this.Name = name;
    }

    public T Value { get; }

    public string Name { get; }

    public bool IsSelected { get; set; }

    public static EnumWrapper<T> Create(T value, string name)
    {
        return new EnumWrapper<T>(value, name);
    }
}
