/*
 * Registers the .vbo extension with Windows so that such files open in the running executable. It
 * first looks for its ProgID under HKEY_CLASSES_ROOT and stops if the key exists or cannot be
 * read. Otherwise it writes the ProgID with a description, an icon and an open command, points
 * .vbo at it, and lists it in the current user's Open With entries. Every failure is swallowed, so
 * callers never see an exception.
 */
using Microsoft.Win32;
using System;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes
{
    public static class VboAssociator
    {
        public static void Register()
        {
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("circuitTools3.vbofile"))
                {
                    if (key != null)
                    {
                        return; // already registered
                    }
                }
            }
            catch
            {
                return; // Registry access error, cannot proceed
            }

            try
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("circuitTools3.vbofile"))
                {
                    key.SetValue(string.Empty, "VBO File");

                    string processPath = Environment.ProcessPath;
                    using (RegistryKey iconKey = key.CreateSubKey("DefaultIcon"))
                    {
                        // The ",0" suffix selects the first icon resource in the executable.
                        iconKey.SetValue(string.Empty, processPath + ",0");
                    }

                    using (RegistryKey cmdKey = key.CreateSubKey(@"shell\open\command"))
                    {
                        // Windows replaces %1 with the opened file's path; both parts are quoted
                        // so that paths containing spaces arrive as single arguments.
                        cmdKey.SetValue(string.Empty, "\"" + processPath + "\" \"%1\"");
                    }
                }

                using (RegistryKey register = Registry.ClassesRoot.CreateSubKey(".vbo"))
                {
                    register.SetValue(string.Empty, "circuitTools3.vbofile");
                }

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.vbo\OpenWithProgIds"))
                {
                    // Only the value name matters here, so it is stored as an empty value with
                    // kind None.
                    key.SetValue("circuitTools3.vbofile", Array.Empty<byte>(), RegistryValueKind.None);
                }

                RLLogger.GetLogger().LogShortMessage("VBO File association done.");
            }
            catch (Exception ex)
            {
                // Registration failed, but continue
                RLLogger.GetLogger().LogShortMessage("VBO File association failed: " + ex.Message);
                try
                {
                    // Remove a partly written ProgID so that the next run tries again.
                    Registry.ClassesRoot.DeleteSubKeyTree("circuitTools3.vbofile", false);
                }
                catch
                {
                }
            }
        }
    }
}
