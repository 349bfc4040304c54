/*
 * A document window opened from the main window (for example the track report). It carries the
 * title the window shows.
 */
namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMainDocumentViewModel
    {
        string WindowTitle { get; set; }
    }
}
