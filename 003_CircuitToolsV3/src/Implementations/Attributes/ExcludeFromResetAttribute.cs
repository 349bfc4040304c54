/*
 * Marks a property that the object reset service must leave unchanged.
 */
using System;

namespace CircuitToolsV3.Implementations.Attributes;

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public sealed class ExcludeFromResetAttribute : Attribute
{
}
