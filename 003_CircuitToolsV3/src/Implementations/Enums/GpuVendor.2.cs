/*
 * Graphics card vendors the program tells apart, with None as the zero value.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum GpuVendor
{
    None,
    Nvidia,
    Amd,
    Intel
}
