/*
 * Lists the application themes: light, dark or a custom one.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum AppTheme
	{
		Light,
		Dark,
		Custom,
	}
}
