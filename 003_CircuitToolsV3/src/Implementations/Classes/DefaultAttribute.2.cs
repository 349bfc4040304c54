/*
 * Declares an empty attribute whose only information is its presence.
 */
namespace CircuitToolsV3.Implementations.Classes;

public class DefaultAttribute : Attribute { }
