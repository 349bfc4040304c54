  /*
   * Asks for a new session name until it has no invalid file-name characters, then writes a copy
   * of the session file under that name with its [avi] section pointing at the new video base
   * name. Each video file found for the old base name is moved where possible. Videos that are
   * locked or fail to move are copied by FileCopy instead, and its progress goes to a popup bar
   * when Finished has a subscriber, or else to the file-transfer view model. renamedFilenames
   * links the two phases: RenameSession fills it and drops moved videos, then OnFileCopyCompleted
   * deletes each remaining source whose destination exists, reports, and raises Finished.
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
  using CircuitToolsV3.Implementations.Views;
  using CircuitToolsV3.Interfaces.Classes;
  using CircuitToolsV3.Interfaces.ViewModels;
  using Melmevo.FileRoutines;
  using Melmevo.Utilities;
  using Melmevo.Utilities.Win;
  
  namespace CircuitToolsV3.Implementations.Classes {
      public class SessionRenamer {
          private Popup popup;
          private ProgressBar progress;
          /// <summary>
          /// Source-to-destination pairs, with the session file first and then its videos. Any
          /// entry still here after the move loop is a source that OnFileCopyCompleted deletes once
          /// its destination exists.
          /// </summary>
          private readonly List<(string SourceFilename, string DestinationFilename)> renamedFilenames = new();
  
          /// <summary>
          /// Set to the new session path once the session file is renamed. It stays empty when the
          /// user cancels or the name is taken.
          /// </summary>
          public string NewSessionKey { get; private set; } = string.Empty;
  
          public event EventHandler<EventArgs> Finished;
  
          public async Task RenameSession(string sourceFilename) {
              this.renamedFilenames.Clear();
              this.NewSessionKey = string.Empty;
              string filenameWithoutExtension = string.Empty;
              // Only symbols, punctuation, letters and digits are kept for the hint, so control
              // characters from the invalid set never appear in the message.
              var invalidChars = Path.GetInvalidFileNameChars().ToList();
              char[] displayedInvalidChars = invalidChars.Where(c => char.IsSymbol(c) || char.IsPunctuation(c) || char.IsLetterOrDigit(c)).ToArray();
              // Despite its name, this flag is false only for the first prompt, so the
              // invalid-character hint is added to every prompt after the first.
              bool firstAttempt = false;
              while(true) {
                  string message = LocalizationService.Instance["NewSessionNamePrompt"] ?? string.Empty;
                  if (!string.IsNullOrWhiteSpace(message) && firstAttempt) {
                      message += Environment.NewLine + (LocalizationService.Instance["SessionNameCannotContainFollowingCharacters"] ?? string.Empty) + string.Join(' ', displayedInvalidChars);
                  }
  
                  // The dialog is prefilled with the previous entry, so a rejected name can be
                  // corrected rather than retyped.
                  filenameWithoutExtension = InputDialog.Show(message, LocalizationService.Instance["RenameSession"] ?? string.Empty, filenameWithoutExtension);
                  firstAttempt = true;
                  // An empty result ends the rename with nothing changed on disk.
                  if (string.IsNullOrEmpty(filenameWithoutExtension))
                      return;
                  if (!filenameWithoutExtension.Any(invalidChars.Contains))
                      break;
              }
  
              // A typed ".vbo" suffix is dropped in any case, so "Lap1.VBO" becomes "Lap1" and the
              // target is Lap1.vbo rather than Lap1.VBO.vbo.
              if (filenameWithoutExtension.EndsWith(".vbo", StringComparison.InvariantCultureIgnoreCase))
                  filenameWithoutExtension = filenameWithoutExtension[..^4];
  
              string? directoryName = Path.GetDirectoryName(sourceFilename);
              if (string.IsNullOrEmpty(directoryName))
                  return;
  
              string destinationFilename = Path.Combine(directoryName, $"{filenameWithoutExtension}.vbo");
              // An existing target is never overwritten: the user is warned and no file is
              // touched.
              if (File.Exists(destinationFilename)) {
                  MessageBox.Show(
                      string.Format(LocalizationService.Instance["SessionAlreadyExistsPrompt"] ?? string.Empty, filenameWithoutExtension),
                      LocalizationService.Instance["SessionAlreadyExistsTitle"],
                      MessageBoxButton.OK, MessageBoxImage.Warning);
                  return;
              }
  
              if (this.Finished != null) { //batch renaming
                  OpenPopup();
                  ISessionViewModel currentSessionSessionViewModel = IServiceHelper.GetService<ISessionsViewModel>().SessionViewModels.
                      FirstOrDefault(s => string.Equals(s.Key, sourceFilename, StringComparison.OrdinalIgnoreCase)
                      );
                  if(currentSessionSessionViewModel != null)
                      IServiceHelper.Send(SessionViewModelChangedMessage.Create(currentSessionSessionViewModel));
              } else {
                  IServiceHelper.GetService<IFileOpenAndTransferViewModel>().RenameVisibility = Visibility.Visible;
              }
  
              //AVI files handling
              string oldBaseName = Path.GetFileNameWithoutExtension(sourceFilename);
  
              //reading the video extension and base file name
              string extension = Path.GetExtension(".avi").Substring(1);
              // The [avi] section's first line is the video base name and its optional second line
              // is the video extension.
              List<Melmevo.FileRoutines.MelmevoDataFile.File.Section> videoSectionList = MelmevoDataFile.ReadFileSection(sourceFilename, "[avi]");
              List<string> videoLines = null;
              if(videoSectionList != null && videoSectionList.Count > 0 && videoSectionList[0].Lines != null)
                  videoLines = videoSectionList[0].Lines;
  
              // With no video lines there are no videos to handle, so the session file is moved
              // directly and the rename completes as it does when every video was moved.
              if (videoLines is null || videoLines.Count == 0) {
                  File.Move(sourceFilename, destinationFilename);
                  MoveSidecarIfPresent(sourceFilename, destinationFilename);
                  this.NewSessionKey = destinationFilename;
                  this.OnFileCopyCompleted(null, new FileCopyCompletedEventArgs(null, false, string.Empty));
                  return;
              }
  
              string relabeledBaseName = filenameWithoutExtension;
              string originalVideoBaseName = videoLines[0];
              // A trailing underscore is carried over, so an original base "Run_" with a new name
              // "Track" gives "Track_".
              if (originalVideoBaseName.EndsWith("_")) {
                  relabeledBaseName += "_";
              }
  
              // A stored extension such as "mp4" replaces the default "avi" taken from the literal
              // above.
              if (videoLines.Count > 1 && !string.IsNullOrEmpty(videoLines[1])) {
                  extension = videoLines[1];
              }
  
              //reading and creating new aviInfo
              using (var reader = File.OpenText(sourceFilename)) {
                  // The rewritten file goes to the new path while the old one is still being read,
                  // so the source remains until the completion handler deletes it.
                  await using var destination = File.CreateText(destinationFilename);
  
                  string? inputLine;
                  while ((inputLine = await reader.ReadLineAsync()) != null) {
                      // The section header is written again with the new base name, the extension
                      // and a blank line. The old section lines are then skipped up to and
                      // including the first empty line, and every other line is copied unchanged.
                      if (string.Equals(inputLine, "[avi]", StringComparison.InvariantCultureIgnoreCase)) {
                          await destination.WriteLineAsync(inputLine);
                          await destination.WriteLineAsync(relabeledBaseName);
                          await destination.WriteLineAsync(extension);
                          await destination.WriteLineAsync();
                          while ((inputLine = await reader.ReadLineAsync()) != null) {
                              if (string.IsNullOrEmpty(inputLine))
                                  break;
                          }
                      } else {
                          await destination.WriteLineAsync(inputLine);
                      }
                  }
              }
  
              // Recording this pair makes OnFileCopyCompleted delete the old session file once the
              // new one exists.
              this.renamedFilenames.Add((sourceFilename, destinationFilename));
              this.NewSessionKey = destinationFilename;
              MoveSidecarIfPresent(sourceFilename, destinationFilename);
  
              //AVI files handling
              bool isUnderscorePattern = VideoFileRenameHelper.IsUnderscorePattern(originalVideoBaseName);
              List<string> existingVideoFiles;
              if (isUnderscorePattern) {
                  existingVideoFiles = Directory.GetFiles(directoryName, $"{originalVideoBaseName}*.{extension}").ToList();
              } else {
                  string? expected = VideoFileRenameHelper.GetExpectedAviFileName(oldBaseName, originalVideoBaseName, extension);
                  if (expected != null) {
                      string expectedAviFilename = Path.Combine(directoryName, expected);
                      existingVideoFiles = File.Exists(expectedAviFilename)
                          ? new List<string>(1) { expectedAviFilename }
                          : new List<string>();
                  } else {
                      existingVideoFiles = VideoFileRenameHelper.FilterAviStyleFiles(Directory.GetFiles(directoryName, $"{originalVideoBaseName}*.{extension}"), originalVideoBaseName)
                          .Take(1)
                          .ToList();
                  }
              }
              var destinationFilenames = new List<string>();
              foreach (var existingVideoFile in existingVideoFiles) {
                  string baseName = Path.GetFileNameWithoutExtension(existingVideoFile);
                  // Each video's new name comes from its own base name, so segment suffixes after
                  // the old base can carry over to the new one.
                  string newFile = VideoFileRenameHelper.GenerateNewVideoFileName(baseName, originalVideoBaseName, relabeledBaseName, isUnderscorePattern, extension);
                  string newFilePath = Path.Combine(directoryName, newFile);
                  destinationFilenames.Add(newFilePath);
                  this.renamedFilenames.Add((SourceFilename: existingVideoFile, DestinationFilename: newFilePath));
              }
  
              // The loop runs over a snapshot because it removes entries from renamedFilenames.
              // Locked files are skipped and left for FileCopy.
              foreach (var (sourceName, destinationName) in this.renamedFilenames.ToList()) {
                  if (IsFileLocked(sourceName))
                      continue;
  
                  bool renameSucceeded = false;
                  try {
                      // Video file 
                      if (sourceName.EndsWith($".{extension}", StringComparison.InvariantCultureIgnoreCase)) {
                          File.Move(sourceName, destinationName);
                          renameSucceeded = true;
                      } 
                  } catch (IOException) {
                      // A failed move leaves the pair in all lists, so FileCopy copies it and the
                      // completion handler deletes the source.
                      continue; // Skip files that could not be renamed
                  } catch (UnauthorizedAccessException) {
                      continue;
                  }
                  // These removals happen only after a successful move or for a file without the
                  // video extension. For the session pair they match nothing.
                  existingVideoFiles.Remove(sourceName);
                  destinationFilenames.Remove(destinationName);
                  if (renameSucceeded)
                      this.renamedFilenames.Remove((sourceName, destinationName));
              }
  
              // When every video was moved, completion runs at once with a null sender, which
              // skips the event unsubscription in the handler.
              if (existingVideoFiles.Count == 0) {
                  this.OnFileCopyCompleted(null, new FileCopyCompletedEventArgs(null, false, string.Empty));
                  return;
              }
  
              var fileCopy = new FileCopy();
              fileCopy.ProgressChanged += this.OnFileCopyProgressChanged;
              fileCopy.ItemProgressChanged += this.OnFileCopyItemProgressChanged;
              fileCopy.Completed += this.OnFileCopyCompleted;
              // Only the videos still in the list are copied, each paired by position with the
              // entry at the same index in destinationFilenames.
              fileCopy.CopyFiles(existingVideoFiles, destinationFilenames);
          }
  
          /// <summary>
          /// Being async void, this handler catches every exception and logs it, so none escape to
          /// the caller's context.
          /// </summary>
          private async void OnFileCopyCompleted(object sender, FileCopyCompletedEventArgs e) {
              try {
                  if (sender is FileCopy fileCopy) {
                      fileCopy.Completed -= this.OnFileCopyCompleted;
                      fileCopy.ItemProgressChanged -= this.OnFileCopyItemProgressChanged;
                      fileCopy.ProgressChanged -= this.OnFileCopyProgressChanged;
                  }

                  // Delete the sources whose destinations exist, retrying while they are locked
                  foreach (var (sourceName, destinationName) in this.renamedFilenames) {
                      if (!File.Exists(destinationName))
                          continue;
  
                      // A source that stays locked is tried up to 10 times with 250 ms between
                      // tries, about 2.5 seconds per file, and is then left in place. Only
                      // IOException is retried here; a denied delete leaves the source at once.
                      for (int attempt = 0; attempt < 10; attempt++) {
                          try {
                              File.Delete(sourceName); 
                              break;
                          } catch (IOException) {
                          } catch (UnauthorizedAccessException) {
                              // A read-only or protected source will not free up, so it is left.
                              break;
                          }
                          await Task.Delay(250);
                      }
                  }
  
                  // A non-null progress bar marks the batch path that opened the popup, which also
                  // adds the reload hint to the message.
                  if (this.progress != null) {
                      this.ClosePopup();
                  } else {
                      IServiceHelper.GetService<IFileOpenAndTransferViewModel>().RenameVisibility = Visibility.Collapsed;
                  }
                  string message = LocalizationService.Instance["SessionRenamedText"];
                  if (this.progress != null) {
                      message = string.Join(" ", new[] { message, LocalizationService.Instance["SessionRenamedReload"] });
                  }
                  MessageBox.Show(message, LocalizationService.Instance["SessionRenamedTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                  // Finished is raised with a null sender, which suits callers that only need the
                  // signal to continue a batch.
                  this.Finished?.Invoke(null, EventArgs.Empty);
              } catch (Exception exception) {
                  RLLogger.GetLogger().LogException(exception, false);
              }
          }
  
          void OnFileCopyItemProgressChanged(object sender, ItemProgressEventArgs e) {
  
          }
          
          /// <summary>
          /// The percentage goes to the popup bar in batch mode and to the shared file-transfer
          /// progress otherwise. Both use the same 0 to 100 scale.
          /// </summary>
          void OnFileCopyProgressChanged(object sender, ProgressChangedEventArgs e) {
              if (this.progress != null) {
                  this.progress.Value = e.ProgressPercentage;
              } else {
                  IServiceHelper.GetService<IFileTransferViewModel>().ProgressValue = e.ProgressPercentage;
              }
          }
  
          private void OpenPopup() {
              // The theme brushes fall back to Black and WhiteSmoke when the application resources
              // lack them.
              var border = new Border {
                  BorderBrush = (Application.Current.TryFindResource("AppBorder") as Brush ?? Brushes.Black),
                  BorderThickness = new Thickness(1)
              };
              var stackPanel = new StackPanel {
                  Orientation = Orientation.Vertical,
                  Background = (Application.Current.TryFindResource("AppBackgroundSecondary") as Brush ?? Brushes.WhiteSmoke),
              };
  
              var textBlock = new TextBlock {
                  Text = LocalizationService.Instance["RenamingSession"],
                  Margin = new Thickness(10)
              };
              
              // The range 0 to 100 matches ProgressPercentage, so the value can be set without
              // scaling.
              this.progress = new ProgressBar {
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
  
              // The popup stays open regardless of clicks elsewhere and is centred over the main
              // window until ClosePopup runs.
              this.popup = new Popup {
                  Child = border,
                  PlacementTarget = Application.Current.MainWindow,
                  Placement = PlacementMode.Center,
                  IsOpen = true,
                  StaysOpen = true
              };
          }
  
          private void ClosePopup() {
              if (this.popup == null)
                  return;
  
              this.popup.IsOpen = false;
              this.popup = null;
          }

          /// Sidecar write failures must not abort the session rename.
          private static void MoveSidecarIfPresent(string sourceFilename, string destinationFilename) {
              try {
                  // Only IO and access errors are swallowed and logged; any other exception still
                  // reaches the caller.
                  VideoFileRenameHelper.MoveMetadataSidecar(sourceFilename, destinationFilename);
              } catch (IOException exception) {
                  RLLogger.GetLogger().LogException(exception, false);
              } catch (UnauthorizedAccessException exception) {
                  RLLogger.GetLogger().LogException(exception, false);
              }
          }

          /// <summary>
          /// The file counts as locked when it cannot be opened for reading while allowing others
          /// only to read. A missing file throws FileNotFoundException, which is an IOException, so
          /// it also counts as locked.
          /// </summary>
          private bool IsFileLocked(string filename) {
              try {
                  using var _ = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                  return false;
              } catch (IOException) {
                  return true;
              } catch (UnauthorizedAccessException) {
                  return true;
              }
          }
      }
  }
