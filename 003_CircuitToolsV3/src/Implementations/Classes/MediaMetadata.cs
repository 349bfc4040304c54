/*
 * Holds a video's key, path and file info, and classifies the path's storage once at construction
 * as local, network or removable. The result is fixed for the object's lifetime, so a drive whose
 * type changes later is not re-detected. Any failure while classifying gives External.
 */
using System;
using System.IO;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.Classes
{
  public class MediaMetadata
  {
    public MediaMetadata(string key, string path, IVideoFileInfo videoFileInfo)
    {
      this.Key = key;
      this.Path = path;
      this.VideoFileInfo = videoFileInfo;
      // This must come after Path is set, since the detection reads it.
      this.StorageType = GetMediaStorageType();
    }

    public string Key { get; }
    public string Path { get; }
    public IVideoFileInfo VideoFileInfo { get; }

    public enum MediaStorageType
    {
      Local,    // Fixed local drive (SSD/HDD)
      Network,  // UNC path or mapped network drive
      External, // Removable/USB drive
    }

    public MediaStorageType StorageType { get; }

    /// <summary>
    /// Detects whether the given path is on a local drive, network share, or external drive.
    /// </summary>
    private MediaStorageType GetMediaStorageType()
    {
      try
      {
        // Null or empty paths count as Local.
        if (string.IsNullOrEmpty(Path))
          return MediaStorageType.Local;

        // UNC paths always indicate network
        if (Path.StartsWith(@"http", StringComparison.OrdinalIgnoreCase)
          || Path.StartsWith(@"rtsp", StringComparison.OrdinalIgnoreCase)
          || Path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
          return MediaStorageType.Network;

        // Handle "file:///C:/path/to/file.mp4" URIs
        string localPath = Path.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(Path.Substring(8).Replace('/', '\\')) : Path;

        // Only Windows paths with a drive letter are queried; relative paths and any path on other
        // systems fall through to Local.
        if (OperatingSystem.IsWindows() && localPath.Length >= 2 && localPath[1] == ':')
        {
          try
          {
            DriveInfo driveInfo = new(localPath[0].ToString());

            return driveInfo.DriveType switch
            {
              DriveType.Network => MediaStorageType.Network,
              DriveType.Removable or DriveType.CDRom => MediaStorageType.External,
              _ => MediaStorageType.Local,
            };
          }
          catch (Exception)
          {
            // A drive that cannot be queried is reported as External.
            return MediaStorageType.External;
          }
        }

        return MediaStorageType.Local;
      }
      catch (Exception)
      {
        return MediaStorageType.External;
      }
    }
  }
}
