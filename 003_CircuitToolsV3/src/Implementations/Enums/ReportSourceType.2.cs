/*
 * Combinable report source flags. Each member is a power of two, so Lap | Completed is 6.
 */
using System;

namespace CircuitToolsV3.Implementations.Enums;

[Flags]
public enum ReportSourceType
{
    Session = 1,
    Lap = 2,
    Completed = 4,
    Selected = 8,
    All = 16,
    Outlap = 32,
    Inlap = 64
}
