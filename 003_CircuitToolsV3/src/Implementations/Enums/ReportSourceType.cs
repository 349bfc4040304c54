/*
 * Bit flags for report sources. Each member is a single bit, so values combine with OR.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	[System.Flags]
	public enum ReportSourceType
	{
		Session		= 0b00000001,
		Lap			= 0b00000010,
		Completed	= 0b00000100,
		Selected	= 0b00001000,
		All			= 0b00010000,
		Outlap		= 0b00100000,
		Inlap		= 0b01000000,
	}
}
