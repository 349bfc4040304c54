/*
 * Carries a single path together with an array of paths as a named tuple Value, read as Value.Path
 * and Value.Paths.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PathAndFilesMessage : ValueChangedMessage<(string Path, string[] Paths)> {
    private PathAndFilesMessage(string path, string[] paths) : base((path, paths)) {
    }

    public static PathAndFilesMessage Create(string path, string[] paths) => new PathAndFilesMessage(path, paths);
}
