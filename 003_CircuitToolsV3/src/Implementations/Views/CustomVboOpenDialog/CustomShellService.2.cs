using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Extensions;
using CircuitToolsV3.Implementations.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog
{
    /// <summary>
    /// Custom shell service that extends Windows properties for VBO files
    /// </summary>
    public class CustomShellService : WindowsShellService
    {
        /// <summary>
        /// Copy of the default property collection created by the base shell service
        /// </summary>
        public static ShellPropertyCollection defaultPropertyCollection = new ShellPropertyCollection();
        
        /// <summary>
        /// Static metadata cache that maps file paths to file view models
        /// </summary>
        private static Dictionary<string, FileOpenAndTransferFileViewModel> vboMetadataCache;
        
        /// <summary>
        /// Gets the VBO metadata cache
        /// </summary>
        public static Dictionary<string, FileOpenAndTransferFileViewModel> VboMetadataCache 
        { 
            get { return vboMetadataCache ?? (vboMetadataCache = new Dictionary<string, FileOpenAndTransferFileViewModel>()); } 
        }
        
        /// <summary>
        /// Creates properties for shell objects
        /// </summary>
        /// <param name="shellObjects">The list of shell objects to create properties for</param>
        /// <param name="kind">The shell property request kind</param>
        /// <returns>The shell property collection containing properties for the specified shell objects</returns>
        public override ShellPropertyCollection CreateProperties(IList<IShellObject> shellObjects, ShellPropertyRequestKind kind)
        {
            var props = base.CreateProperties(shellObjects, kind);
            defaultPropertyCollection = new ShellPropertyCollection();
            defaultPropertyCollection.AddRange(props);
            
            switch (shellObjects.First().SpecialFolderKind)
            {
                case SpecialFolderKind.Computer:
                    RemoveFromShellPropertyCollection("System.FreeSpace", ref props);
                    break;
                case SpecialFolderKind.None:
                    RemoveFromShellPropertyCollection("System.ItemType", ref props);
                    
                    // Add our custom shell properties in the correct positions
                    props.Insert(1, new CircuitShellProperty());
                    props.Insert(2, new LapsShellProperty());
                    props.Insert(3, new BestLapShellProperty());
                    props.Insert(4, new SessionLengthShellProperty());
                    break;
            }
            
            return props;
        }

        /// <summary>
        /// Gets the value of the specified shell property for the specified shell object
        /// </summary>
        /// <param name="shellObject">The shell object to get the property value from</param>
        /// <param name="shellProperty">The shell property to get the value of</param>
        /// <returns>The value of the specified shell property for the specified shell object</returns>
        public override object GetPropertyValue(IShellObject shellObject, IShellProperty shellProperty)
        {
            // Check if this is a VBO file
            if (shellObject != null && !shellObject.IsFolder)
            {
                var extension = Path.GetExtension(shellObject.FileSystemPath)?.ToLower();
                if (extension == ".vbo")
                {
                    // Simple file path string usage
                    string filePath = shellObject.FileSystemPath;
                    
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        // Handle our custom properties
                        if (shellProperty is LapsShellProperty)
                            return GetLapCountValue(filePath);
                        else if (shellProperty is BestLapShellProperty)
                            return GetBestLapValue(filePath);
                        else if (shellProperty is SessionLengthShellProperty)
                            return GetSessionLengthValue(filePath);
                        else if (shellProperty is CircuitShellProperty)
                            return GetCircuitNameValue(filePath);
                    }
                }
            }
            
            // Default behavior for non-VBO files or non-custom properties
            return base.GetPropertyValue(shellObject, shellProperty);
        }

        /// <summary>
        /// Static method to check if a file path exists in the metadata cache
        /// </summary>
        /// <param name="filePath">The file path to check</param>
        /// <returns>True if the file path is in the cache, false otherwise</returns>
        public static bool DoesMetadataCacheContain(string filePath)
        {
            bool containsFilePath = VboMetadataCache.ContainsKey(filePath);
            return containsFilePath;
        }
        
        /// <summary>
        /// Static method to register VBO metadata for a file path
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <param name="metadata">The VBO metadata</param>
        public static void RegisterVboMetadata(string filePath, FileOpenAndTransferFileViewModel metadata)
        {
            if (string.IsNullOrEmpty(filePath) || metadata == null)
                return;
                
            VboMetadataCache[filePath] = metadata;
        }
        
        /// <summary>
        /// Method to clear the metadata cache
        /// </summary>
        public void ClearMetadataCache()
        {
            VboMetadataCache.Clear();
        }
        
        /// <summary>
        /// Compares two shell objects using a specific shell property with VBO-specific sorting logic
        /// </summary>
        /// <param name="shellObject1">The first shell object</param>
        /// <param name="shellObject2">The second shell object</param>
        /// <param name="shellProperty">The shell property being compared</param>
        /// <param name="shellPropertyValueCache">Cache dictionary for property values</param>
        /// <returns>A result indicating if the two shell objects are the same (0), A is before B (&lt; 0) or A is after B (&gt; 0)</returns>
        public override int CompareObjectsUsingProperty(IShellObject shellObject1, IShellObject shellObject2, IShellProperty shellProperty, Dictionary<IShellObject, object> shellPropertyValueCache)
        {
            // For default properties (name, date modified, type, size), use base sorting
            if (defaultPropertyCollection.Contains(shellProperty))
            {
                return base.CompareObjectsUsingProperty(shellObject1, shellObject2, shellProperty, shellPropertyValueCache);
            }
            
            // Objects of different kinds are ordered by kind
            if (shellObject1.Kind != shellObject2.Kind)
            {
                return shellObject1.Kind.CompareTo(shellObject2.Kind);
            }
            
            if (shellObject1.IsFolder && shellObject2.IsFolder)
            {
                return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
            }
            
            // Only apply custom sorting to files, not folders
            if (shellObject1.Kind != ShellObjectKind.File)
            {
                return base.CompareObjectsUsingProperty(shellObject1, shellObject2, shellProperty, shellPropertyValueCache);
            }

            var ext1 = Path.GetExtension(shellObject1.FileSystemPath).ToLower();
            var ext2 = Path.GetExtension(shellObject2.FileSystemPath).ToLower();
            
            // At least one is not a VBO file, VBO files go first
            if (ext1 != ".vbo" || ext2 != ".vbo")
            {
                if (ext1 != ".vbo" && ext2 != ".vbo")
                    return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
                if (ext1 == ".vbo")
                    return -1;
                return 1;
            }
            
            // Both are VBO files - apply hierarchical custom sorting
            if (ext1 == ".vbo" && ext2 == ".vbo")
            {
                var value1Obj = GetCachedPropertyValue(shellObject1, shellProperty, shellPropertyValueCache);
                var value2Obj = GetCachedPropertyValue(shellObject2, shellProperty, shellPropertyValueCache);
                
                var value1 = value1Obj.ToString() ?? string.Empty;
                var value2 = value2Obj.ToString() ?? string.Empty;

                // Apply custom comparison for VBO-specific properties
                if (shellProperty is LapsShellProperty)
                    return CompareLaps(shellObject1, shellObject2, value1, value2);
                else if (shellProperty is BestLapShellProperty)
                    return CompareBestLap(shellObject1, shellObject2, value1, value2);
                else if (shellProperty is CircuitShellProperty)
                    return CompareCircuit(value1, value2);
            }
            
            // For other properties, use base implementation
            return base.CompareObjectsUsingProperty(shellObject1, shellObject2, shellProperty, shellPropertyValueCache);
        }

        /// <summary>
        /// Compares laps values between two VBO objects
        /// </summary>
        private static int CompareLaps(IShellObject shellObject1, IShellObject shellObject2, string lapsString1, string lapsString2)
        {
            var hasLaps1 = int.TryParse(lapsString1, out int laps1);
            var hasLaps2 = int.TryParse(lapsString2, out int laps2);

            // Both have valid lap counts
            if (hasLaps1 && hasLaps2)
            {
                if (laps1 != laps2)
                    return laps1.CompareTo(laps2);
                // Same lap count, sort by filename
                return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
            }
            
            // Both don't have lap counts, sort by filename
            if (!hasLaps1 && !hasLaps2)
                return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);

            // One has invalid laps, put invalid ones at the end
            if (!hasLaps1)
                return 1;
            return -1;
        }

        /// <summary>
        /// Compares best lap times between two VBO objects (fastest first)
        /// </summary>
        private static int CompareBestLap(IShellObject shellObject1, IShellObject shellObject2, string bestLapString1, string bestLapString2)
        {
            // Both have no best lap, sort by filename
            if (bestLapString1 == "--:--:--" && bestLapString2 == "--:--:--")
                return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
            
            // One has no best lap, put no-lap ones at the end
            if (bestLapString1 == "--:--:--")
                return 1;
            if (bestLapString2 == "--:--:--")
                return -1;

            // Parse lap times for proper numeric comparison (fastest first)
            var parts1 = bestLapString1.Split(':');
            var parts2 = bestLapString2.Split(':');
            
            if (parts1.Length == 3 && parts2.Length == 3)
            {
                if (int.TryParse(parts1[0], out int min1) && int.TryParse(parts1[1], out int sec1) && int.TryParse(parts1[2], out int ms1) &&
                    int.TryParse(parts2[0], out int min2) && int.TryParse(parts2[1], out int sec2) && int.TryParse(parts2[2], out int ms2))
                {
                    // Convert to total milliseconds for comparison
                    int totalMs1 = min1 * 60 * 1000 + sec1 * 1000 + ms1;
                    int totalMs2 = min2 * 60 * 1000 + sec2 * 1000 + ms2;
                    
                    return totalMs1.CompareTo(totalMs2);
                }
            }
            
            // Fallback to string comparison if parsing fails
            return string.Compare(bestLapString1, bestLapString2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares circuit names with Unknown circuits at the bottom
        /// </summary>
        private static int CompareCircuit(string circuitName1, string circuitName2)
        {
            // Handle "Unknown" circuits - put them at the bottom
            if (circuitName1 == "Unknown" && circuitName2 == "Unknown")
                return 0; // Both unknown, considered equal
            if (circuitName1 == "Unknown")
                return 1; // First is unknown, put it after
            if (circuitName2 == "Unknown")
                return -1; // Second is unknown, put it after
            
            // Both have known circuits, sort alphabetically
            return string.Compare(circuitName1, circuitName2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets a cached property value or fetches it if not cached
        /// </summary>
        private object GetCachedPropertyValue(IShellObject shellObject, IShellProperty shellProperty, Dictionary<IShellObject, object> shellPropertyValueCache)
        {
            if (shellPropertyValueCache != null && shellPropertyValueCache.TryGetValue(shellObject, out object cachedValue))
            {
                return cachedValue;
            }
            
            var propertyValue = GetPropertyValue(shellObject, shellProperty);
            if (shellPropertyValueCache != null)
                shellPropertyValueCache[shellObject] = propertyValue;
            return propertyValue;
        }

        private static void RemoveFromShellPropertyCollection(string canonicalName, ref ShellPropertyCollection props)
        {
            var prop = props.FirstOrDefault(x => string.Equals(x.CanonicalName, canonicalName, StringComparison.InvariantCultureIgnoreCase));
            if (prop != null)
                props.Remove(prop);
        }

        internal static object GetLapCountValue(string filePath)
        {
            // Fast cache lookup first
            if (VboMetadataCache.TryGetValue(filePath, out FileOpenAndTransferFileViewModel? metadata))
            {
                return metadata.LapCountString;
            }
            
            // Return default value if not cached yet
            return "0";
        }

        internal static object GetBestLapValue(string filePath)
        {
            // Fast cache lookup first
            if (VboMetadataCache.TryGetValue(filePath, out FileOpenAndTransferFileViewModel? metadata))
            {
                return metadata.BestLapString;
            }
            
            // Return default value if not cached yet
            return "--:--:--";
        }

        internal static object GetSessionLengthValue(string filePath)
        {
            // Fast cache lookup first
            if (VboMetadataCache.TryGetValue(filePath, out FileOpenAndTransferFileViewModel? metadata))
            {
                return metadata.SessionLengthString;
            }
            
            // Return default value if not cached yet
            return "--:--:--";
        }

        internal static object GetCircuitNameValue(string filePath)
        {
            // Fast cache lookup first
            if (VboMetadataCache.TryGetValue(filePath, out FileOpenAndTransferFileViewModel? metadata))
            {
                return metadata.CircuitName;
            }
            
            // Return default value if not cached yet
            return "Unknown";
        }
    }
}
