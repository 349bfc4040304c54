/*
 * Declares an empty marker attribute with no members or usage restrictions.
 */
using System;

namespace CircuitToolsV3.Implementations.Classes;

public class DefaultAttribute : Attribute
{
}
