namespace CircuitToolsV3.Interfaces;

public interface IFontSize
{
    double FontSize { get; set; }

    double FontSizeLarge { get; set; }       // Text size for Titles, Headings etc.
}
