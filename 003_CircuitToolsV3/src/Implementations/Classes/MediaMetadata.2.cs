using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;

namespace CircuitToolsV3.Implementations.Classes;

public class MediaMetadata(string key, string path, IVideoFileInfo videoFileInfo)
{
    public string Key { get; } = key;
    public string Path { get; } = path;
    public IVideoFileInfo VideoFileInfo { get; } = videoFileInfo;
    public enum MediaStorageType
    {
        Local,
        Network,
        External
    }
    public MediaStorageType StorageType { get; } = GetMediaStorageType(path);
    
    private static MediaStorageType GetMediaStorageType(string path)
    {
        try
        {
            // Handle null or empty paths
            if (string.IsNullOrEmpty(path)) return MediaStorageType.Local;
        
            // Check for URL/Network paths (in URI format)
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase) || 
                path.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                return MediaStorageType.Network;
            }
        
            // Handle local file URIs
            if (path.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                // Convert to a native path
                var nativePath = Uri.UnescapeDataString(path.Replace("file:///", "").Replace('/', '\\'));
            
                // Check for drive letter (C:, D:, etc.)
                if (OperatingSystem.IsWindows() && nativePath.Length >= 2 && nativePath[1] == ':')
                {
                    // Get the drive letter
                    char driveLetter = nativePath[0];
                    try
                    {
                        var driveInfo = new DriveInfo(driveLetter.ToString());
                        if (driveInfo.DriveType == DriveType.Network)
                            return MediaStorageType.Network;
                        if (driveInfo.DriveType == DriveType.Removable)
                            return MediaStorageType.External;
                        if (driveInfo.DriveType == DriveType.CDRom)
                            return MediaStorageType.External;
                        return MediaStorageType.Local;
                    }
                    catch (Exception)
                    {
                        // If we can't get drive info due to permissions or other issues
                        return MediaStorageType.External;
                    }
                }
                return MediaStorageType.Local;
            }

            return MediaStorageType.Local;
        }
        catch (Exception)
        {
            // If there's any issue determining the storage type, default to safer option
            return MediaStorageType.External;
        }
    }
    
}
