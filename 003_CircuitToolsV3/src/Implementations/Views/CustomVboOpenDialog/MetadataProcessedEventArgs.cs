/*
 * Event data for one processed file: its path, whether processing succeeded, and an optional
 * exception that defaults to null.
 */
namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;

public class MetadataProcessedEventArgs : EventArgs {
    public string FilePath { get; }
    public bool Success { get; }
    public Exception? Exception { get; }

    public MetadataProcessedEventArgs(string filePath, bool success, Exception? exception = null) {
        FilePath = filePath;
        Success = success;
        Exception = exception;
    }
}
