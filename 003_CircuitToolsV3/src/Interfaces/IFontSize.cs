/*
 * Exposes a settable normal and large font size as doubles.
 */
#region Using Directives

#endregion

namespace CircuitToolsV3.Interfaces
{
	public interface IFontSize
	{
		double FontSize { get; set; }
		double FontSizeLarge { get; set; }
	}
}
