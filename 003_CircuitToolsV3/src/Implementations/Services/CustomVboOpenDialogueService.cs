/*
 * When a path message names an existing .vbo file, the service reads the file's "[session data]"
 * section, then its "[circuit details]" section, then its file details, and then loads the whole
 * file. Each step is started from the completion callback of the step before it. The
 * sessionInformation field collects the parsed values across these callbacks. Each callback checks
 * that the dialog view model still has this file selected; if it does not, the chain ends early.
 * Every ending goes through OnCancel to the UI thread, publishes a clone to the view model, raises
 * SessionInformationLoaded and sends an open signal. SaveSessionInformation writes edited values
 * back by rewriting the file through a temporary copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Melmevo.FileRoutines;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.Messaging;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Services
{
    using CircuitTools;

    public class CustomVboOpenDialogueService : ServiceBase, ICustomVboOpenDialogueService, IInitializeService, IRecipient<FileSystemPathMessage>
    {
        /// <summary>
        /// Holds the session being built across the asynchronous read callbacks. It is replaced
        /// with a new instance each time a valid .vbo path arrives, so values from a previously
        /// selected file do not carry over.
        /// </summary>
        private SessionInformationViewModel sessionInformation;

        /// <summary>
        /// Invoked from GetAllDetails with the field instance itself, not the clone given to the
        /// view model.
        /// </summary>
        public EventHandler<SessionInformationLoadedEventArgs> SessionInformationLoaded;

        /// <summary>
        /// Registers each IRecipient implementation on this instance with the messenger; without
        /// this call Receive is never reached.
        /// </summary>
        public void Initialize() => Messenger.RegisterAll(this);

        public void Receive(FileSystemPathMessage message)
        {
            // Paths that do not exist, or whose extension is not .vbo, are ignored. The extension
            // test is case-insensitive, so "RUN.VBO" passes.
            if (!Path.Exists(message.Value) || !string.Equals(Path.GetExtension(message.Value), ".vbo", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            sessionInformation = new SessionInformationViewModel() { FileName = Path.GetFileNameWithoutExtension(message.Value) };
            // Starts the callback chain; it continues in OnReadSessionInformation.
            MelmevoDataFile.ReadFileSection(message.Value, "[session data]", x => this.OnReadSessionInformation(x));
        }

        /// <summary>
        /// Updates data's session details from passed sessionDataSection.
        /// </summary>
        /// <param name="data">The SessionInformationViewModel object to update.</param>
        /// <param name="sessionDataSection">The section containing the session information to read.</param>
        public void ReadSessionInformation(SessionInformationViewModel data, MelmevoDataFile.File.Section sessionDataSection)
        {
            // A null or empty section leaves data unchanged.
            if (sessionDataSection == null || !sessionDataSection.Lines.Any())
            {
                return;
            }

            var lines = sessionDataSection.Lines;
            for (var i = 0; i < lines.Count; i++)
            {
                // Prefixes are case-sensitive and include the trailing space, so a bare "name"
                // line with no space never matches.
                if (lines[i].StartsWith("name "))
                {
                    var name = lines[i].Substring(5);
                    // A blank name keeps the existing UserCircuitName, which GetAllDetails may
                    // later fill from the metadata cache.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        data.UserCircuitName = name;
                    }
                }
                else if (lines[i].StartsWith("driver "))
                {
                    // Driver and vehicle take the remainder as it stands, even when it is blank.
                    data.DriverName = lines[i].Substring(7);
                }
                else if (lines[i].StartsWith("vehicle "))
                {
                    data.VehicleName = lines[i].Substring(8);
                }
                else if (lines[i].StartsWith("weather "))
                {
                    // Enum.TryParse is case-sensitive here; text it cannot parse resets Weather to
                    // Undefined rather than keeping an earlier value.
                    if (Enum.TryParse(lines[i].Substring(8), out WeatherTypes weather))
                    {
                        data.Weather = weather;
                    }
                    else
                    {
                        data.Weather = WeatherTypes.Undefined;
                    }
                }
                else if (lines[i].StartsWith("notes "))
                {
                    // Notes span the rest of the section. For example, lines "notes wet track" and
                    // "kerbs slippery" become "wet track", a newline, then "kerbs slippery". The
                    // method then returns, so later lines are never parsed as keys.
                    var text = new StringBuilder();
                    text.AppendLine(lines[i].Substring(6));
                    for (var index = i + 1; index < lines.Count; index++)
                    {
                        text.AppendLine(lines[index]);
                    }
                    data.Notes = text.ToString().Trim();
                    return;
                }
            }
        }

        /// <summary>
        /// Extracts country and circuit names from passed circuitDetailsSection.
        /// </summary>
        /// <param name="data">
        /// The SessionInformationViewModel object whose circuit name and country name properties will be updated.
        /// </param>
        /// <param name="circuitDetailsSection">The section containing the circuit details to parse.</param>
        public static void ReadCircuitDetails(SessionInformationViewModel data, MelmevoDataFile.File.Section circuitDetailsSection)
        {
            if (circuitDetailsSection == null || !circuitDetailsSection.Lines.Any())
            {
                return;
            }

            var circuitDetails = circuitDetailsSection.Lines;
            // Only the first "circuit " line counts; a blank value stops the search and leaves
            // CircuitName untouched.
            for (var i = 0; i < circuitDetails.Count; i++)
            {
                if (circuitDetails[i].StartsWith("circuit "))
                {
                    var lineText = circuitDetails[i].Substring(8);
                    if (string.IsNullOrWhiteSpace(lineText))
                    {
                        break;
                    }
                    data.CircuitName = lineText;
                    break;
                }

            }

            for (var i = 0; i < circuitDetails.Count; i++)
            {
                // Country is set only while data has no country yet. The first non-blank match
                // wins, and a blank match stops the search.
                if (circuitDetails[i].StartsWith("country ") && string.IsNullOrWhiteSpace(data.CountryName))
                {
                    var lineText = circuitDetails[i].Substring(8);
                    if (string.IsNullOrWhiteSpace(lineText))
                    {
                        break;
                    }

                    data.CountryName = lineText;
                    return;
                }

            }
        }

        private void OnReadSessionInformation(MelmevoDataFile.ReadFileSectionCompleteEventArgs e)
        {
            var fileDialog = IServiceHelper.GetService<IFileOpenAndTransferViewModel>();
            // If the user has selected another file since the read began, the chain stops here and
            // publishes whatever has been collected so far.
            if (!e.TheFile.FullName.Equals(fileDialog.SelectedObject?.FileSystemPath))
            {
                OnCancel();
                return;
            }
            
            // Only the first returned section is used.
            var sessionDataSection = e.FileSections?.FirstOrDefault();
            if (sessionDataSection != null && sessionInformation != null)
            {
                ReadSessionInformation(sessionInformation, sessionDataSection);
            }
            // Next step in the chain; it continues in OnReadCircuitDetails.
            MelmevoDataFile.ReadFileSection(e.TheFile.FullName, "[circuit details]", x => this.OnReadCircuitDetails(x));
        }

        private void OnReadCircuitDetails(MelmevoDataFile.ReadFileSectionCompleteEventArgs e)
        {
            var fileDialog = IServiceHelper.GetService<IFileOpenAndTransferViewModel>();
            if (!e.TheFile.FullName.Equals(fileDialog.SelectedObject?.FileSystemPath))
            {
                OnCancel();
                return;
            }

            var circuitDetailsSection = e.FileSections?.FirstOrDefault();
            if (circuitDetailsSection != null && sessionInformation != null)
            {
                ReadCircuitDetails(sessionInformation, circuitDetailsSection);
            }

            // The final argument is passed as false; completion continues in OnGetFileDetails.
            MelmevoDataFile.GetFileDetails(e.TheFile.FullName, x => OnGetFileDetails(x), false);
        }

        private void OnGetFileDetails(MelmevoDataFile.LoadCompleteEventArgs e)
        {
            var fileDialog = IServiceHelper.GetService<IFileOpenAndTransferViewModel>();

            // The path check is made only when the details carry a file; otherwise the null test
            // below ends the chain.
            if (e.ParsedData != null && e.ParsedData.Details != null && e.ParsedData.Details.TheFile != null)
            {
                if (!e.ParsedData.Details.TheFile.FullName.Equals(fileDialog.SelectedObject?.FileSystemPath))
                {
                    OnCancel();
                    return;
                }
            }

            // Missing details or a zero log rate ends the chain without a full load.
            if (e.ParsedData == null || e.ParsedData.Details == null || e.ParsedData.Details.TheFile == null || e.ParsedData.Details.LogRateHz == 0)
            {
                OnCancel();
                return;
            }
            // Completion continues in OnLoad.
            MelmevoDataFile.Load(e.ParsedData.Details.TheFile.FullName, x => OnLoad(x));
        }

        private void OnLoad(MelmevoDataFile.LoadCompleteEventArgs e)
        {
            // Moves to the UI thread before touching the view model.
            InvokeOnUiThreadAsync(() => FinishLoad());
        }

        private void OnCancel()
        {
            InvokeOnUiThreadAsync(() => GetAllDetails());
        }

        private void FinishLoad()
        {
            IServiceHelper.GetService<IFileOpenAndTransferViewModel>();
            // Ends the chain through the same publication path as cancellation.
            OnCancel();
        }

        private void GetAllDetails()
        {
            var fileDialogViewModel = IServiceHelper.GetService<IFileOpenAndTransferViewModel>();

            // Assigns a clone of the collected session, or null when no valid path has arrived
            // yet.
            fileDialogViewModel.InformationViewModel = (SessionInformationViewModel?)sessionInformation?.Clone();

            // When the file had no usable "name" line, the circuit name falls back to the shell's
            // metadata cache, keyed by the selected full path.
            if (fileDialogViewModel.InformationViewModel != null
                && string.IsNullOrWhiteSpace(fileDialogViewModel.InformationViewModel.UserCircuitName))
            {
                if (fileDialogViewModel.SelectedObject?.FileSystemPath != null &&
                    Implementations.Views.CustomVboOpenDialog.CustomShellService.VboMetadataCache.TryGetValue(fileDialogViewModel.SelectedObject.FileSystemPath, out var cachedFile) &&
                    !string.IsNullOrWhiteSpace(cachedFile.CircuitName))
                {
                    fileDialogViewModel.InformationViewModel.UserCircuitName = cachedFile.CircuitName;
                }
            }

            if (sessionInformation != null)
            {
                SessionInformationLoaded?.Invoke(this, new SessionInformationLoadedEventArgs(sessionInformation));
            }

            // The open signal is sent even when no session was collected.
            Messenger.Send(OpenSignalMessage.Create());
        }

        public void SaveSessionInformation(string vboFileName, SessionInformationViewModel sessionInformation)
        {
            if (sessionInformation == null)
            {
                return;
            }
            // The temp path drops the extension and appends ".~tmp", so "C:\laps\run.vbo" becomes
            // "C:\laps\run.~tmp".
            var tempFileName = vboFileName.Remove(vboFileName.IndexOf(Path.GetExtension(vboFileName))) +
                                ".~tmp";
            // The original is read while the temp file is written. Both are closed before the copy
            // below.
            using (TextWriter writer = new StreamWriter(File.Open(tempFileName, FileMode.Create, FileAccess.Write)))
            using (TextReader reader = new StreamReader(vboFileName))
            {
                string line;
                // A skip flag drops the old section's lines until the next bracketed header, which
                // then falls through and is handled normally. A read flag records that the section
                // has already been written.
                var skipCircuitSection = false;
                var skipSessionInformationSection = false;
                var readCircuitSection = false;
                var readSessionInformationSection = false;
                while ((line = reader.ReadLine()) != null)
                {
                    if (skipCircuitSection)
                    {
                        var trimmedLine = line.Trim();
                        if (!(trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]")))
                        {
                            continue;
                        }

                        skipCircuitSection = false;
                    }

                    if (skipSessionInformationSection)
                    {
                        var trimmedLine = line.Trim();
                        if (!(trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]")))
                        {
                            continue;
                        }

                        skipSessionInformationSection = false;
                    }

                    // Headers are matched case-insensitively at the start of the line, and the new
                    // section is written in place of the old one.
                    if (line.ToLower().StartsWith("[circuit details]"))
                    {
                        skipCircuitSection = true;
                        WriteCircuitParametersToWriter(writer, sessionInformation.CountryName, sessionInformation.CircuitName);
                        readCircuitSection = true;
                    }

                    else if (line.ToLower().StartsWith("[session data]"))
                    {
                        skipSessionInformationSection = true;
                        WriteSessionInformationToWriter(writer, sessionInformation);
                        readSessionInformationSection = true;
                    }

                    else if (!readCircuitSection || !readSessionInformationSection)
                    {
                        // If the file lacks either section, the missing ones are inserted just
                        // before the first "[column names]" or "[sessioninformation]" header,
                        // circuit details first. Once both are written, every later line is copied
                        // verbatim.
                        if (line.ToLower().StartsWith("[column names]") || line.ToLower().StartsWith("[sessioninformation]"))
                        {
                            if (!readCircuitSection)
                            {
                                WriteCircuitParametersToWriter(writer, sessionInformation.CountryName,
                                    sessionInformation.CircuitName);
                                readCircuitSection = true;
                            }

                            if (!readSessionInformationSection)
                            {
                                WriteSessionInformationToWriter(writer, sessionInformation);
                                readSessionInformationSection = true;
                            }

                            writer.WriteLine(line);
                            continue;
                        }
                        writer.WriteLine(line);
                    }
                    else
                    {
                        writer.WriteLine(line);
                    }
                }
            }
            var tempFileCopied = false;
            // Replacing the original is attempted up to 10 times, one second apart. After the
            // tenth failure the exception is logged and the temp file is left in place.
            for (var i = 0; !tempFileCopied && i < 10; i++)
            {
                try
                {
                    File.Copy(tempFileName, vboFileName, true);
                    File.Delete(tempFileName);
                    tempFileCopied = true;
                }
                catch (Exception exception)
                {
                    if (i + 1 == 10)
                    {
                        Melmevo.Utilities.RLLogger.GetLogger().LogException(exception, false);
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        private static void WriteCircuitParametersToWriter(TextWriter writer, string countryName, string circuitName)
        {
            // When both values are empty, no circuit section is written at all. Because the old
            // section is skipped, the rewritten file then has none.
            if (string.IsNullOrEmpty(countryName) && string.IsNullOrEmpty(circuitName))
            {
                return;
            }
            writer.WriteLine("[circuit details]");
            // A null value yields a bare "country " line, which ReadCircuitDetails treats as
            // absent.
            writer.WriteLine("country " + countryName);
            writer.WriteLine("circuit " + circuitName);
            writer.WriteLine();
        }

        private static void WriteSessionInformationToWriter(TextWriter writer, SessionInformationViewModel sessionInformation)
        {
            writer.WriteLine("[session data]");
            // Laps are always written; the other lines are written only when they have a value.
            writer.WriteLine($"laps {sessionInformation.LapCount}");

            if (sessionInformation.BestLapTime > 0)
            {
                // For example, BestLapTime 83.456 gives minutes 1 and seconds 23.456, written as
                // "fastest 1m 23.46s".
                var minutes = (int)(sessionInformation.BestLapTime / 60);
                var seconds = sessionInformation.BestLapTime - (minutes * 60);
                writer.WriteLine($"fastest {minutes}m {seconds:00.00}s");
            }

            if (!string.IsNullOrWhiteSpace(sessionInformation.UserCircuitName))
            {
                writer.WriteLine($"name {sessionInformation.UserCircuitName}");
            }

            if (!string.IsNullOrWhiteSpace(sessionInformation.DriverName))
            {
                writer.WriteLine($"driver {sessionInformation.DriverName}");
            }

            if (!string.IsNullOrWhiteSpace(sessionInformation.VehicleName))
            {
                writer.WriteLine($"vehicle {sessionInformation.VehicleName}");
            }

            if (sessionInformation.Weather != WeatherTypes.Undefined)
            {
                writer.WriteLine($"weather {sessionInformation.Weather.ToString()}");
            }

            // Notes come last because ReadSessionInformation treats every following line as notes.
            // Trim affects only the ends, so multi-line notes stay multi-line.
            if (!string.IsNullOrWhiteSpace(sessionInformation.Notes))
            {
                writer.WriteLine($"notes {sessionInformation.Notes.Trim()}");
            }

            // The blank line separates this section from the header that follows.
            writer.WriteLine();
        }

    }
}
