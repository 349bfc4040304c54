/*
 * Renames a recorded session file and its companion video files to a name the user types, asking
 * again until the name has no invalid file-name characters. RenameSession streams the .vbo into
 * the new name, rewriting its [avi] section with the new video base name and extension. It then
 * tries to move each video, and any video it cannot move is copied by FileCopy, whose progress
 * drives either a popup bar or a view model. SessionRenamer_Completed deletes each old file whose
 * new copy exists, closes the progress UI, reports the result and raises Finished. The
 * renamedFilenames list carries state between these steps and is cleared at the start of each
 * rename.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.FileRoutines;
using Melmevo.Utilities;
using Melmevo.Utilities.Win;
using Microsoft.VisualBasic;

namespace CircuitToolsV3.Implementations.Classes
{
    public class SessionRenamer
    {
        /// <summary>
        /// Opened only when Finished has a subscriber; stays null otherwise.
        /// </summary>
        private Popup? popup = null;
        /// <summary>
        /// Also acts as a flag: non-null means the popup path was chosen, which decides which UI
        /// gets progress and the closing message. ClosePopup does not clear it; only the next
        /// RenameSession resets it.
        /// </summary>
        private ProgressBar? progress = null;
        /// <summary>
        /// Old/new path pairs. Entries left here when the rename completes are the ones whose old
        /// file must be deleted once the new file exists: the source .vbo, plus any video that was
        /// not moved.
        /// </summary>
        private readonly List<(string OldFilename, string NewFilename)> renamedFilenames = new();
        /// <summary>
        /// Whether anything is subscribed chooses the popup UI over the view model's rename
        /// indicator.
        /// </summary>
        public event EventHandler<EventArgs>? Finished;

        /// <summary>
        /// Full path of the new .vbo. It stays empty if the user cancels, the directory is missing
        /// or the name already exists.
        /// </summary>
        public string NewSessionKey { get; private set; } = string.Empty;

        public async Task RenameSession(string sourceFilename)
        {
            this.renamedFilenames.Clear();
            this.NewSessionKey = string.Empty;
            this.progress = null;

            string newName = string.Empty;

            var invalidChars = Path.GetInvalidFileNameChars().ToList();
            // Only the visible characters are listed in the prompt; invalidChars itself, control
            // characters included, is what the loop checks.
            var charactersToRemove = invalidChars.Where(c => char.IsSymbol(c) || char.IsPunctuation(c) || char.IsLetterOrDigit(c)).ToArray();
            bool renamePromptDisplayed = false;
            do
            {
                string message = LocalizationService.Instance["NewSessionNamePrompt"] ?? string.Empty;

                // The list of forbidden characters is appended only from the second prompt on,
                // after a rejected name.
                if (!string.IsNullOrWhiteSpace(message) && renamePromptDisplayed)
                {
                    //Add some more info if we've already got a rename prompt up
                    message = message +
                        Environment.NewLine +
                        (LocalizationService.Instance["SessionNameCannotContainFollowingCharacters"] ?? string.Empty) +
                        string.Join(' ', charactersToRemove);
                }

                // The previous entry is passed back as the default text so the user can edit it
                // rather than retype it.
                newName = Interaction.InputBox(message, LocalizationService.Instance["RenameSession"] ?? string.Empty, (string?)newName);
                    
                renamePromptDisplayed = true;

                // Cancel and an empty entry both end the rename before anything is written.
                if (string.IsNullOrEmpty(newName))
                {
                    return; //They hit cancel
                }
            }
            while (newName.Any(invalidChars.Contains));

            //The .vbo extension is added below, so remove it if it was typed.
            if (newName.EndsWith(".vbo", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example "Lap1.VBO" becomes "Lap1".
                newName = newName[..^4];
            }

            string? directoryName = Path.GetDirectoryName(sourceFilename);

            if (string.IsNullOrEmpty(directoryName))
            {
                return;
            }

            string newSessionFileName = Path.Combine(directoryName, newName + ".vbo");

            // Checked before any write, because File.CreateText below would truncate an existing
            // session.
            if (File.Exists(newSessionFileName))
            {
                MessageBox.Show(string.Format(LocalizationService.Instance["SessionAlreadyExistsPrompt"] ?? string.Empty, newName), LocalizationService.Instance["SessionAlreadyExistsTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (this.Finished != null)
            {
                this.OpenPopup();

                //invoke the renaming
                var sessionViewModel = IServiceHelper.GetService<ISessionsViewModel>().SessionViewModels.FirstOrDefault(s => string.Equals(s.Key, sourceFilename, StringComparison.InvariantCultureIgnoreCase));

                // The session list is matched on its full path, ignoring case; nothing is sent if
                // the session is not listed.
                if (sessionViewModel != null)
                {
                    IServiceHelper.Send(SessionViewModelChangedMessage.Create(sessionViewModel));
                }
            }
            else
            {
                // Without a Finished subscriber there is no popup, so the view model's rename
                // indicator is shown instead.
                IServiceHelper.GetService<IFileOpenAndTransferViewModel>().RenameVisibility = Visibility.Visible;
            }

            string sourceBase = Path.GetFileNameWithoutExtension(sourceFilename);
            var sections = MelmevoDataFile.ReadFileSection(sourceFilename, "[avi]");
            if (sections is null || sections.Count == 0 || sections[0].Lines is null || sections[0].Lines.Count == 0)
            {
                //No AVI metadata means no companion videos to rename and no stale metadata line to
                //rewrite. A plain move keeps behaviour speedy and trivially correct.
                File.Move(sourceFilename, newSessionFileName);
                this.NewSessionKey = newSessionFileName;
                // A null sender skips the unsubscribing in the handler, and renamedFilenames is
                // empty here, so it only closes the UI and reports.
                this.SessionRenamer_Completed(null, new FileCopyCompletedEventArgs(null, false, string.Empty));
                return;
            }

            // The first line of the [avi] section is the base name the video files were recorded
            // under.
            string? oldHtVideoBase = sections[0].Lines[0];
            string newHtVideoBase = newName;
            // The trailing underscore is carried over, e.g. old base "Track_" with new name "Lap1"
            // gives "Lap1_".
            if (oldHtVideoBase.EndsWith("_"))
            {
                newHtVideoBase += "_";
            }
            
            // Kept without the dot because it is later joined as "." + videoExt and written back
            // as a bare extension.
            string videoExt = ".avi"[1..];
            if (sections[0].Lines.Count > 1 && !string.IsNullOrEmpty(sections[0].Lines[1]))
            {
                //This now holds the extension for the video files.
                videoExt = sections[0].Lines[1];
            }

            //Stream the session rename: copy the .vbo line by line, rewriting only the AVI metadata line.
            //Bounds memory for large sessions (the VBO body is tabular and never needs to sit in RAM).
            using (var reader = File.OpenText(sourceFilename))
            await using (var writer = File.CreateText(newSessionFileName))
            {
                // The property pattern stops the loop when ReadLineAsync returns null at end of
                // file.
                while (await reader.ReadLineAsync() is { } line)
                {
                    if (string.Equals(line, "[avi]", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The rewritten section is header, new base, extension and a blank line.
                        // The skip loop then consumes the old body and its blank terminator, so
                        // the written blank line takes that terminator's place.
                        await writer.WriteLineAsync(line);
                        await writer.WriteLineAsync(newHtVideoBase);
                        await writer.WriteLineAsync(videoExt);
                        await writer.WriteLineAsync();
                        //Skip the original [avi] section body - we have rewritten it.
                        while (await reader.ReadLineAsync() is { } avi && !string.IsNullOrEmpty(avi))
                        {
                        }
                    }
                    else
                    {
                        await writer.WriteLineAsync(line);
                    }
                }
            }

            // The source .vbo is queued rather than deleted here; the completion handler removes
            // it only once the new file exists.
            this.renamedFilenames.Add((sourceFilename, newSessionFileName));
            this.NewSessionKey = newSessionFileName;

            bool isUnderscorePattern = VideoFileRenameHelper.IsUnderscorePattern(oldHtVideoBase);
            List<string> oldAviNames;
            if (isUnderscorePattern)
            {
                // Underscore bases can have several numbered videos, so every file matching e.g.
                // "Track_*.avi" is taken.
                oldAviNames = Directory.GetFiles(directoryName, oldHtVideoBase + "*."+ videoExt).ToList();
            }
            else
            {
                //Deterministic by construction for non-underscore bases. Equality match only, never a StartsWith prefix scan.
                string? expected = VideoFileRenameHelper.GetExpectedAviFileName(sourceBase, oldHtVideoBase, videoExt);
                if (expected is not null)
                {
                    string expectedFull = Path.Combine(directoryName, expected);
                    // At most one video is picked up on this path, and none if the expected file
                    // is absent.
                    oldAviNames = File.Exists(expectedFull) ? new List<string>(1) { expectedFull } : new List<string>();
                }
                else
                {
                    //Defensive deterministic fallback for any future edge case the helper does not model.
                    oldAviNames = VideoFileRenameHelper.FilterAviStyleFiles(Directory.GetFiles(directoryName, oldHtVideoBase + "*."+ videoExt), oldHtVideoBase).Take(1).ToList();
                }
            }
            var newCopyFilenames = new List<string>();
            foreach (var possibleVideoFile in oldAviNames)
            {
                string oldFilename = Path.GetFileNameWithoutExtension(possibleVideoFile);
                // oldFilename has no extension, and the helper's result is joined straight onto
                // the directory.
                string newVideoName = VideoFileRenameHelper.GenerateNewVideoFileName(oldFilename, oldHtVideoBase, newHtVideoBase, isUnderscorePattern, videoExt);

                string newCopyFullFilename = Path.Combine(directoryName, newVideoName);
                newCopyFilenames.Add(newCopyFullFilename);

                this.renamedFilenames.Add((possibleVideoFile, newCopyFullFilename));
            }

            // Iterates a snapshot because successfully moved entries are removed from the list
            // inside the loop.
            foreach (var renamedFile in this.renamedFilenames.ToList())
            {
                string oldFullFilename = renamedFile.OldFilename;
                string newFullFilename = renamedFile.NewFilename;

                // A locked file stays in oldAviNames, newCopyFilenames and renamedFilenames, so it
                // is copied later and its original deleted after the copy.
                if (this.IsFileLocked(oldFullFilename))
                {
                    continue;
                }

                bool renamedSuccessfully = false;

                try
                {
                    // The .vbo entry fails this extension test unless videoExt matches it. It is
                    // then neither moved nor removed and is left for deletion in the completion
                    // handler.
                    if (oldFullFilename.EndsWith("." + videoExt, StringComparison.InvariantCultureIgnoreCase) )
                    {
                        File.Move(oldFullFilename, newFullFilename);
                        renamedSuccessfully = true;
                    }
                }
                catch (IOException)
                {
                    // A failed move leaves the video in both lists, so FileCopy copies it instead.
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // Removing the paired entries together keeps oldAviNames and newCopyFilenames
                // index-aligned for CopyFiles; for the .vbo entry these removals find nothing.
                oldAviNames.Remove(oldFullFilename);
                newCopyFilenames.Remove(newFullFilename);

                if (renamedSuccessfully)
                {
                    // A moved file has no old copy left, so it needs no deletion later.
                    this.renamedFilenames.Remove(renamedFile);
                }
            }

            if (oldAviNames.Count == 0)
            {
                //Nothing left to copy, so complete straight away.
                this.SessionRenamer_Completed(null, new FileCopyCompletedEventArgs(null, false, string.Empty));
                return;
            }

            var fileCopy = new FileCopy();
            fileCopy.ProgressChanged += this.SessionRenamer_ProgressChanged;
            fileCopy.ItemProgressChanged += this.SessionRenamer_ItemProgressChanged;
            fileCopy.Completed += this.SessionRenamer_Completed;
            // The handlers are attached before copying starts, so no progress or completion event
            // is missed.
            fileCopy.CopyFiles(oldAviNames, newCopyFilenames);
        }

        /// <summary>
        /// Runs both as FileCopy's Completed handler and as a direct call with a null sender. Being
        /// async void, it catches and logs every exception so none escapes to the caller.
        /// </summary>
        private async void SessionRenamer_Completed(object? sender, FileCopyCompletedEventArgs e)
        {
            try
            {
                if (sender is FileCopy fileCopy)
                {
                    // Detaches the three handlers attached in RenameSession.
                    fileCopy.Completed -= this.SessionRenamer_Completed;
                    fileCopy.ItemProgressChanged -= this.SessionRenamer_ItemProgressChanged;
                    fileCopy.ProgressChanged -= this.SessionRenamer_ProgressChanged;
                }

                foreach (var renamedFile in this.renamedFilenames)
                {
                    string oldFullFilename = renamedFile.OldFilename;
                    // The original is deleted only when its new file exists, so a failed copy
                    // leaves the original in place.
                    if (!File.Exists(renamedFile.NewFilename))
                    {
                        continue;
                    }

                    int attempts = 0;
                    bool deleted = false;
                    // Up to 10 tries 250 ms apart, about 2.5 s, for files still briefly in use.
                    // Access denied stops at once, and both cases leave the old file without
                    // reporting it.
                    while (attempts < 10 && !deleted)
                    {
                        bool failed = false;
                        try
                        {
                            File.Delete(oldFullFilename);
                            deleted = true;
                        }
                        catch (IOException)
                        {
                            failed = true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            break;
                        }

                        if (failed)
                        {
                            attempts++;
                            await Task.Delay(250);
                        }
                    }
                }

                // A non-null progress bar means the popup was opened; otherwise the view model's
                // rename indicator is hidden.
                if (this.progress != null)
                {
                    this.ClosePopup();
                }
                else
                {
                    IServiceHelper.GetService<IFileOpenAndTransferViewModel>().RenameVisibility = Visibility.Collapsed;
                }

                string message = LocalizationService.Instance["SessionRenamedText"];
                // The reload hint is added only on the popup path, where a Finished subscriber
                // exists.
                if (this.progress != null)
                {
                    message = string.Join(" ", message, LocalizationService.Instance["SessionRenamedReload"]);
                }

                MessageBox.Show(message, LocalizationService.Instance["SessionRenamedTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                // Raised with a null sender after the user dismisses the message box.
                this.Finished?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                RLLogger.GetLogger().LogException(exception, false);
            }
        }

        /// <summary>
        /// Per-item progress is received but not shown.
        /// </summary>
        private void SessionRenamer_ItemProgressChanged(object? sender, ItemProgressEventArgs e)
        {
        }

        /// <summary>
        /// The percentage goes to the popup bar when there is one, otherwise to the file-transfer
        /// view model.
        /// </summary>
        private void SessionRenamer_ProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            if (this.progress != null)
            {
                this.progress.Value = e.ProgressPercentage;
                return;
            }

            IServiceHelper.GetService<IFileTransferViewModel>().ProgressValue = e.ProgressPercentage;
        }

        private void OpenPopup()
        {
            var border = new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1)
            };

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Background = Brushes.WhiteSmoke
            };

            var textBlock = new TextBlock
            {
                Text = LocalizationService.Instance["RenamingSession"],
                Margin = new Thickness(10)
            };

            this.progress = new ProgressBar
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Height = 10,
                Margin = new Thickness(5, 0, 5, 5)
            };

            stackPanel.Children.Add(textBlock);
            stackPanel.Children.Add(this.progress);
            border.Child = stackPanel;

            // StaysOpen keeps the popup up when the user clicks elsewhere; only ClosePopup hides
            // it.
            this.popup = new Popup
            {
                Child = border,
                PlacementTarget = Application.Current.MainWindow,
                Placement = PlacementMode.Center,
                IsOpen = true,
                StaysOpen = true
            };
        }

        private void ClosePopup()
        {
            if (this.popup == null)
            {
                return;
            }

            this.popup.IsOpen = false;
            // progress is left set on purpose, because the completion handler tests it after
            // closing to choose the message.
            this.popup = null;
        }

        /// <summary>
        /// Opening with FileShare.Read fails if another handle has write access. A missing file
        /// also throws FileNotFoundException, an IOException, so it is reported as locked.
        /// </summary>
        private bool IsFileLocked(string filename)
        {
            try
            {
                using (new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }
}
