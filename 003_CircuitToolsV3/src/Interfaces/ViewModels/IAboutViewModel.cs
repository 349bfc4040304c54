/*
 * About view model: a font size plus settable version strings for the application, the circuit
 * database and LibVLC.
 */
namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IAboutViewModel : IFontSize
    {
        string VersionString { get; set; }
        string CircuitDatabaseVersionString { get; set; }
        string LibVlcVersionString { get; set; }
    }
}
