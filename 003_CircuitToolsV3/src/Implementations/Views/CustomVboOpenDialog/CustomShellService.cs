/*
 * Customises the shell service behind the file-open dialog so that only folders, drives, network
 * locations and .vbo files are listed, with This PC added under Desktop. For ordinary folders it
 * inserts circuit, laps, best lap and session length columns. Their values come from a static,
 * path-keyed cache of view models that callers fill through RegisterVboMetadata before the dialog
 * asks for them. CreateProperties records the base columns in a shared static collection, and
 * CompareObjectsUsingProperty uses that record to send base columns to the base sort and the added
 * columns to its own comparers. Files missing from the cache get placeholder values, which those
 * comparers put last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Extensions;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog
{
    public class CustomShellService : WindowsShellService
    {
        /// <summary>
        /// Reassigned on every CreateProperties call, so it always holds the base columns of the
        /// most recent request; the custom columns are inserted only into the returned collection
        /// and never appear here, which is how sorting tells them apart.
        /// </summary>
        public static ShellPropertyCollection defaultPropertyCollection = new ShellPropertyCollection();

        /// <summary>
        /// Static metadata cache that maps file paths to their metadata ViewModels.
        /// This cache is shared by all CustomShellService instances.
        /// </summary>
        private static Dictionary<string, CircuitToolsV3.Implementations.ViewModels.FileOpenAndTransferFileViewModel>? vboMetadataCache;
        
        /// <summary>
        /// Gets or creates the static metadata cache dictionary.
        /// </summary>
        public static Dictionary<string, CircuitToolsV3.Implementations.ViewModels.FileOpenAndTransferFileViewModel> VboMetadataCache
        {
            get
            {
                // Creates the dictionary on first access, so static callers can register metadata
                // before any instance exists. Keys use the default string comparer, so the same
                // path in different letter case gives two separate entries.
                return vboMetadataCache ?? (vboMetadataCache = new Dictionary<string, CircuitToolsV3.Implementations.ViewModels.FileOpenAndTransferFileViewModel>());
            }
        }

        public override IList<IShellObject> CreateObjectChildren(IShellObject parentShellObject)
        {
            IList<IShellObject> children = base.CreateObjectChildren(parentShellObject);
            // A null child list from the base becomes an empty list, and the filter is applied
            // before the This PC check below.
            var filteredChildren = children?.Where(child => IsValidChild(child)).ToList() ?? new List<IShellObject>();
            
            // Add a This PC Root Node to the hierarchy manually for the Hard Drives
            if (parentShellObject?.SpecialFolderKind == SpecialFolderKind.Desktop)
            {
                // This PC is added only when the filtered Desktop children do not already contain
                // it, so it is never listed twice.
                if (filteredChildren.All(c => c.SpecialFolderKind != SpecialFolderKind.ThisPC))
                {
                    var thisPcFolder = CreateSpecialFolder(SpecialFolderKind.ThisPC);
                    if (thisPcFolder != null)
                    {
                        filteredChildren.Add(thisPcFolder);
                    }
                }
            }

            return filteredChildren;
        }

        private static bool IsValidChild(IShellObject child)
        {
            // Folder and drive kinds are checked before files, so a folder whose name ends in .vbo
            // is still shown as a folder.
            if (child.IsFolder || child.Kind == ShellObjectKind.Drive || child.Kind == ShellObjectKind.Network || child.Kind == ShellObjectKind.RemovableDrive)
            {
                return true; // Always show folders and drives
            }
            else if (child.Kind == ShellObjectKind.File)
            {
                // Only show .vbo files
                return child.FileSystemPath?.EndsWith(".vbo", StringComparison.InvariantCultureIgnoreCase) ?? false;
            }
            else
            {
                return false; // Don't show devices or other things
            }
        }

        /// <summary>
        /// Expects at least one shell object, because the special folder kind of the first one
        /// decides which columns are removed or added.
        /// </summary>
        public override ShellPropertyCollection CreateProperties(IList<IShellObject> shellObjects, ShellPropertyRequestKind kind)
        {
            // Populate the props based on the defaults
            ShellPropertyCollection props = base.CreateProperties(shellObjects, kind);


            // Make a new collection for the child file/folders
            defaultPropertyCollection = new ShellPropertyCollection();
            // The base columns are copied before any column is removed or inserted, so this record
            // keeps System.ItemType and never holds the custom columns.
            defaultPropertyCollection.AddRange(props);

            // Now depending on the kind of the parent folder (as they display different columns) we do a certain type of behaviour.
            switch (shellObjects.First().SpecialFolderKind)
            {
                case SpecialFolderKind.Network:
                    RemoveItem("System.FreeSpace", ref props);
                    break;

                // This is an ordinary folder
                case SpecialFolderKind.None:
                    // Save on our own space its unnessecary
                    RemoveItem("System.ItemType", ref props);

                    // Add the Hardware Provider Properties for VBO
                    props.Insert(1, new CircuitShellProperty());
                    // Inserting at positions 1 to 4 after ItemType is removed places the columns
                    // straight after the first base column, in the order circuit, laps, best lap,
                    // session length.
                    props.Insert(2, new LapsShellProperty());
                    props.Insert(3, new BestLapShellProperty());
                    props.Insert(4, new SessionLengthShellProperty());
                    break;
            }

            return props;
        }

        public override object GetPropertyValue(IShellObject shellObject, IShellProperty shellProperty)
        {
            // A null shell object gives null rather than false here, so it goes straight to the
            // base provider.
            if (shellObject?.IsFolder == false)
            {
                // .VBO - will have some specific stuff we need to work out for the channels, GPS etc.
                if (Path.GetExtension(shellObject.FileSystemPath)?.ToLower() == ".vbo")
                {
                    string filePath = shellObject.FileSystemPath;
                    
                    // Only process valid file paths
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        // Check if this is one of our custom VBO properties (using type check)
                        if (shellProperty is LapsShellProperty)
                            return GetLapsForFile(filePath);
                        
                        // Matched by type rather than canonical name, so any instance of these
                        // property classes reaches the cache lookup. A property that matches none
                        // of the four types falls through to the base provider.
                        if (shellProperty is BestLapShellProperty)
                            return GetBestLapForFile(filePath);
                        
                        if (shellProperty is CircuitShellProperty)
                            return GetCircuitNameForFile(filePath);
                        
                        if (shellProperty is SessionLengthShellProperty)
                            return GetSessionLengthForFile(filePath);
                    }
                }
            }

            // For all other file types, use the default value provider
            return base.GetPropertyValue(shellObject, shellProperty);
        }

        /// <summary>
        /// Checks if the static metadata cache contains metadata for the specified file path.
        /// </summary>
        /// <param name="filePath">The file path to check</param>
        /// <returns>True if metadata is cached for the file</returns>
        public static bool DoesMetadataCacheContain(string filePath)
        {
            // The lookup is an exact, case-sensitive match on the path string as registered.
            return VboMetadataCache.ContainsKey(filePath);
        }

        /// <summary>
        /// Registers metadata for a VBO file in the static cache so the shell property provider can find it.
        /// </summary>
        /// <param name="filePath">The file path to register</param>
        /// <param name="metadata">The file metadata ViewModel</param>
        public static void RegisterVboMetadata(string filePath, CircuitToolsV3.Implementations.ViewModels.FileOpenAndTransferFileViewModel metadata)
        {
            if (string.IsNullOrEmpty(filePath) || metadata == null)
                return;
            
            // The indexer replaces any metadata already stored for the same path, so registering a
            // file again keeps only the newest view model.
            VboMetadataCache[filePath] = metadata;
        }
        
        /// <summary>
        /// Clears the static metadata cache.
        /// </summary>
        public void ClearMetadataCache()
        {
            // Although this is an instance method, it empties the static cache shared by every
            // instance, and later lookups return the placeholder values.
            VboMetadataCache.Clear();
        }

        public override int CompareObjectsUsingProperty(IShellObject shellObject1, IShellObject shellObject2, IShellProperty shellProperty, Dictionary<IShellObject, object> shellPropertyValueCache)
        {
            // Base columns such as name or date use the base comparison unchanged; only the custom
            // columns take the path below.
            if (defaultPropertyCollection.Contains(shellProperty))
            {
                return base.CompareObjectsUsingProperty(shellObject1, shellObject2, shellProperty, shellPropertyValueCache);
            }

            // Objects of different kinds are ordered by their kind
            if (shellObject1.Kind != shellObject2.Kind)
            {
                // Enum comparison uses the underlying numeric values of ShellObjectKind, so mixed
                // kinds sort by that declaration order whatever column is chosen.
                return shellObject1.Kind.CompareTo(shellObject2.Kind);
            }

            // Ensure folders are sorted alphabetically among themselves
            if (shellObject1.IsFolder && shellObject2.IsFolder)
            {
                return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
            }

            // Handle file comparisons (VBO vs non-VBO vs name)
            if (shellObject1.Kind == ShellObjectKind.File)
            {
                // Assumes both objects have a file system path, since the extension is lower-cased
                // without a null check.
                string extension1 = Path.GetExtension(shellObject1.FileSystemPath).ToLower();
                string extension2 = Path.GetExtension(shellObject2.FileSystemPath).ToLower();

                if (extension1 != ".vbo" || extension2 != ".vbo")
                {
                    // Neither is a .VBO file, so order by name
                    if (extension1 != ".vbo" && extension2 != ".vbo")
                    {
                        return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
                    }

                    // When exactly one side is .vbo, that side sorts first.
                    return extension1 == ".vbo" ? -1 : 1;  // .VBO files come before other files
                }

                // If both objects are .VBO files, use the columns to determine order
                if (extension1 == ".vbo" && extension2 == ".vbo")
                {
                    // Values go through the per-sort cache so that each object's value is fetched
                    // once per sort instead of once per comparison.
                    string propertyValue1 = GetPropertyValue(shellObject1, shellProperty, shellPropertyValueCache).ToString() ?? string.Empty;
                    string propertyValue2 = GetPropertyValue(shellObject2, shellProperty, shellPropertyValueCache).ToString() ?? string.Empty;

                    if (shellProperty is LapsShellProperty)  // START/FINISH Laps
                    {
                        return CompareLapsProperty(shellObject1, shellObject2, propertyValue1, propertyValue2);
                    }
                    else if (shellProperty is BestLapShellProperty)  // Best Lap
                    {
                        return CompareBestLapProperty(shellObject1, shellObject2, propertyValue1, propertyValue2);
                    }
                    else if (shellProperty is CircuitShellProperty)  // Circuit
                    {
                        // Session length has no branch of its own, so sorting on that column ends
                        // in the base comparison below.
                        return CompareCircuitProperty(propertyValue1, propertyValue2);
                    }
                }

                // If sorting by something other than the specific columns, let the base class compare
                return base.CompareObjectsUsingProperty(shellObject1, shellObject2, shellProperty, shellPropertyValueCache);
            }

            // Let the base class handle all other cases
            return base.CompareObjectsUsingProperty(shellObject1, shellObject2, shellProperty, shellPropertyValueCache);
        }

        /// <summary>
        /// Compares VBO files by their START/FINISH laps count.
        /// </summary>
        private static int CompareLapsProperty(IShellObject shellObject1, IShellObject shellObject2, string lapsString1, string lapsString2)
        {
            // Uncached files return the string 0 as their lap count, which parses, so they sort as
            // zero laps rather than as invalid values.
            bool success1 = int.TryParse(lapsString1, out int numLaps1);
            bool success2 = int.TryParse(lapsString2, out int numLaps2);
            
            if (success1 && success2)
            {
                if (numLaps1 != numLaps2)
                    return numLaps1.CompareTo(numLaps2);
                else
                    return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
            }
            
            // Both values failed to parse here, so the file name decides. For example, 12 against
            // a non-numeric value returns -1 below, putting the parsed count first.
            if (success1 == success2)
                return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
            
            return success1 ? -1 : 1;  // Valid values come before invalid ones
        }

        /// <summary>
        /// Compares VBO files by their best lap time.
        /// </summary>
        private static int CompareBestLapProperty(IShellObject shellObject1, IShellObject shellObject2, string bestLapString1, string bestLapString2)
        {
            // Handle placeholder value "--:--:--"
            if (bestLapString1 == "--:--:--" && bestLapString2 == "--:--:--")
            {
                // The placeholder is what GetBestLapForFile returns for uncached files, so files
                // without metadata sort after all timed files, by name among themselves.
                return string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
            }
            
            if (bestLapString1 == "--:--:--")
                return 1;  // Invalid value comes after valid ones
            
            if (bestLapString2 == "--:--:--")
                return -1;  // Valid value comes before invalid ones
            
            // Parse the three time parts into a single value for comparison
            string[] time1 = bestLapString1.Split(':');
            string[] time2 = bestLapString2.Split(':');
            
            if (time1.Length == 3 && time2.Length == 3 &&
                int.TryParse(time1[0], out int h1) && int.TryParse(time1[1], out int m1) && int.TryParse(time1[2], out int s1) &&
                int.TryParse(time2[0], out int h2) && int.TryParse(time2[1], out int m2) && int.TryParse(time2[2], out int s2))
            {
                // The three parts are weighted 60000, 1000 and 1; for example 01:23:45 gives 1 *
                // 60000 + 23 * 1000 + 45 = 83045.
                int totalSeconds1 = h1 * 60 * 1000 + m1 * 1000 + s1;
                int totalSeconds2 = h2 * 60 * 1000 + m2 * 1000 + s2;
                // Comparison is on the combined integers, so 00:59:10 (59010) sorts before
                // 01:02:03 (62003).
                return totalSeconds1.CompareTo(totalSeconds2);
            }
            
            // Fallback to string comparison if parsing fails
            return string.Compare(bestLapString1, bestLapString2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares VBO files by their circuit name.
        /// </summary>
        private static int CompareCircuitProperty(string circuitName1, string circuitName2)
        {
            // Handle "Unknown" circuit name, including the localised placeholder text
            if (circuitName1 == CircuitToolsV3.Properties.Resources.Unknown) circuitName1 = "Unknown";
            if (circuitName2 == CircuitToolsV3.Properties.Resources.Unknown) circuitName2 = "Unknown";
            if (circuitName1 == "Unknown" && circuitName2 == "Unknown")
                return 0;
            
            // Two Unknown values return 0 above with no name tie-break, so their relative order is
            // left to the sort.
            if (circuitName1 == "Unknown")
                return 1;  // "Unknown" comes after valid circuit names
            
            if (circuitName2 == "Unknown")
                return -1;  // Valid circuit names come before "Unknown"
            
            // Compare alphabetically
            return string.Compare(circuitName1, circuitName2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entries are keyed by shell object alone, so the dictionary passed in is expected to hold
        /// values for a single property.
        /// </summary>
        private object GetPropertyValue(IShellObject shellObject, IShellProperty shellProperty, Dictionary<IShellObject, object> shellPropertyValueCache)
        {
            if (shellPropertyValueCache != null && shellPropertyValueCache.TryGetValue(shellObject, out var value))
            {
                return value;
            }

            var propertyValue = GetPropertyValue(shellObject, shellProperty);

            if (shellPropertyValueCache != null)
            {
                // Stores the value even when it is null, so a later lookup for the same object
                // returns that cached null.
                shellPropertyValueCache[shellObject] = propertyValue; // Cache the value
            }

            return propertyValue;
        }

        private static void RemoveItem(string canonicalName, ref ShellPropertyCollection props)
        {
            // Names are matched case-insensitively, and only the first matching column is removed.
            IShellProperty? fs = props.FirstOrDefault(x => string.Equals(x.CanonicalName, canonicalName, StringComparison.InvariantCultureIgnoreCase));
            if (fs != null)
            {
                props.Remove(fs);
            }
        }

        #region Static custom hardware calculators

        /// <summary>
        /// The four lookups share one cache, and each returns a placeholder when the path is
        /// missing, so a column cell is never left without a value.
        /// </summary>
        static object GetLapsForFile(string filePath)
        {
            if (VboMetadataCache.TryGetValue(filePath, out var fileRow))
            {
                return fileRow.LapCountString;
            }
            // Returned as a string so that CompareLapsProperty can parse it in the same way as
            // cached lap counts.
            return "0";
        }

        static object GetBestLapForFile(string filePath)
        {
            if (VboMetadataCache.TryGetValue(filePath, out var fileRow))
            {
                return fileRow.BestLapString;
            }
            // This exact text is the placeholder CompareBestLapProperty checks for to sort
            // uncached files last.
            return "--:--:--";
        }

        static object GetSessionLengthForFile(string filePath)
        {
            if (VboMetadataCache.TryGetValue(filePath, out var fileRow))
            {
                return fileRow.SessionLengthString;
            }
            // Session length uses the same placeholder text, although no custom comparer reads it.
            return "--:--:--";
        }

        static object GetCircuitNameForFile(string filePath)
        {
            if (VboMetadataCache.TryGetValue(filePath, out var fileRow))
            {
                return fileRow.CircuitName;
            }
            // Uncached files show the localised resource text; CompareCircuitProperty treats
            // that text the same as the literal text Unknown.
            return CircuitToolsV3.Properties.Resources.Unknown;
        }
        #endregion
    }
}
