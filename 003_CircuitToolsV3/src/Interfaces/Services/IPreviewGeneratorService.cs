/*
 * Maps a file path to a preview image string, and reports an output directory.
 */
namespace CircuitToolsV3.Interfaces.Services
{
    public interface IPreviewGeneratorService
    {
        string GetPreviewImage(string filePath);
        string GetOutputDirectory();
    }
}
