/*
 * Identifies the graphics card vendor, with None as the default value 0.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum GpuVendor
	{
		None,
		Nvidia,
		Amd,
		Intel
	}
}
