/*
 * Returns a preview image, as a string, for a file path, and reports an output directory.
 */
namespace CircuitToolsV3.Interfaces.Services;

public interface IPreviewGeneratorService
{
    string GetPreviewImage(string filePath);

    string GetOutputDirectory();
}
