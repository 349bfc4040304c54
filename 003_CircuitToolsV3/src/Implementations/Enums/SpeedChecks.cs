/*
 * Selects a minimum or maximum speed check; Minimum is value 0.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum SpeedChecks
	{
		Minimum,
		Maximum,
	}
}
