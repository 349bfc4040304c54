/*
 * Copies a session from logger media (a removable drive) into the destination folder, under a
 * folder for today and a numbered Session_NN folder, optionally deleting the sources afterwards.
 * Choosing a removable source folder in the open dialog sends FolderPathChangedMessage, which
 * starts a scan that counts the data files (.vbo, .dbn) and videos (.avi, .mp4) and groups each
 * data file with the videos named after it. The state shown in the dialog lives on
 * IFileTransferViewModel.
 */
using System.IO;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public class FileTransferService(IFileTransferViewModel fileTransferViewModel) : ServiceBase, IFileTransferService,
    IRecipient<FolderPathChangedMessage>, IRecipient<PingMessage>
{
    private static readonly string[] DataExtensions = [".vbo", ".dbn"];
    private static readonly string[] VideoExtensions = [".avi", ".mp4"];

    private CancellationTokenSource? scanCancellation;
    private CancellationTokenSource? transferCancellation;

    public void Initialize()
    {
        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// A new source folder cancels a scan still running and starts another in the background.
    /// </summary>
    public void Receive(FolderPathChangedMessage message)
    {
        scanCancellation?.Cancel();
        scanCancellation = new CancellationTokenSource();
        var token = scanCancellation.Token;
        Task.Run(() => ScanFiles(token), token);
    }

    /// <summary>
    /// A ping asks for the current source folder to be scanned again (after files changed on it).
    /// </summary>
    public void Receive(PingMessage message)
    {
        if (!string.IsNullOrEmpty(fileTransferViewModel.SourceFolderPath))
        {
            Receive(FolderPathChangedMessage.Create(fileTransferViewModel.SourceFolderPath));
        }
    }

    public void BrowseForDestination()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            SelectedPath = fileTransferViewModel.DestinationFolderPath,
            ShowNewFolderButton = true,
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            fileTransferViewModel.DestinationFolderPath = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Counts the files of the source folder (and its subfolders) by kind, adds up their size and
    /// groups them: each data file with the videos whose names start with its own name (run.vbo
    /// with run_0001.mp4 …); videos without a data file form their own group.
    /// </summary>
    public void ScanFiles(CancellationToken? cancellationToken)
    {
        var sourceFolder = fileTransferViewModel.SourceFolderPath;
        fileTransferViewModel.FileGroupDataCollected = false;
        if (string.IsNullOrEmpty(sourceFolder) || !Directory.Exists(sourceFolder))
        {
            return;
        }

        try
        {
            var files = Directory.EnumerateFiles(sourceFolder, "*.*", SearchOption.AllDirectories)
                .Where(f => DataExtensions.Concat(VideoExtensions).Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();
            cancellationToken?.ThrowIfCancellationRequested();

            fileTransferViewModel.VboFileCount = files.Count(f => HasExtension(f, ".vbo"));
            fileTransferViewModel.DbnFileCount = files.Count(f => HasExtension(f, ".dbn"));
            fileTransferViewModel.AviFileCount = files.Count(f => HasExtension(f, ".avi"));
            fileTransferViewModel.Mp4FileCount = files.Count(f => HasExtension(f, ".mp4"));
            fileTransferViewModel.TotalFileSize = files.Sum(f => new FileInfo(f).Length);

            var groups = new List<IEnumerable<string>>();
            var videos = files.Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
            foreach (var dataFile in files.Where(f => DataExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
            {
                cancellationToken?.ThrowIfCancellationRequested();
                var baseName = Path.Combine(Path.GetDirectoryName(dataFile)!, Path.GetFileNameWithoutExtension(dataFile));
                var ownVideos = videos.Where(v => v.StartsWith(baseName, StringComparison.InvariantCultureIgnoreCase)).ToList();
                videos.RemoveAll(ownVideos.Contains);
                groups.Add(new[] { dataFile }.Concat(ownVideos).ToList());
            }

            if (videos.Count > 0)
            {
                groups.Add(videos);
            }

            lock (fileTransferViewModel.AccessLock)
            {
                fileTransferViewModel.FileGroupData = groups;
            }

            fileTransferViewModel.TodaysFolderName = DateTime.Today.ToString("yyyy-MM-dd");
            fileTransferViewModel.UpdatesSessionFolderName();
            fileTransferViewModel.FileGroupDataCollected = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    /// <summary>
    /// Copies every scanned file into destination\today\Session_NN, keeping the progress on the
    /// view model. A file that fails is listed in FileTransferFailures and keeps its source; with
    /// removeSourceFiles each source copied in full is deleted.
    /// </summary>
    public void TransferFiles(bool removeSourceFiles = false)
    {
        if (fileTransferViewModel.IsTransferring || !fileTransferViewModel.FileGroupDataCollected)
        {
            return;
        }

        var files = fileTransferViewModel.FileGroupData.SelectMany(g => g).ToList();
        var destinationFolder = Path.Combine(fileTransferViewModel.DestinationFolderPath, fileTransferViewModel.TodaysFolderName, fileTransferViewModel.SessionFolderName);
        fileTransferViewModel.FullDestinationFolderPath = destinationFolder;
        fileTransferViewModel.RemoveSourceFilesAfterTransfer = removeSourceFiles;
        fileTransferViewModel.FileTransferFailures = [];
        fileTransferViewModel.TransferWasCancelled = false;
        fileTransferViewModel.ProgressMaximum = files.Count;
        fileTransferViewModel.ProgressValue = 0;
        fileTransferViewModel.IsTransferring = true;
        transferCancellation = new CancellationTokenSource();
        var token = transferCancellation.Token;

        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(destinationFolder);
                foreach (var file in files)
                {
                    if (token.IsCancellationRequested)
                    {
                        fileTransferViewModel.TransferWasCancelled = true;
                        break;
                    }

                    fileTransferViewModel.ProgressFilename = Path.GetFileName(file);
                    fileTransferViewModel.ProgressText = $"{fileTransferViewModel.ProgressValue + 1} / {files.Count}";
                    try
                    {
                        var destination = Path.Combine(destinationFolder, Path.GetFileName(file));
                        File.Copy(file, destination, overwrite: false);
                        if (removeSourceFiles && new FileInfo(destination).Length == new FileInfo(file).Length)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        fileTransferViewModel.FileTransferFailures.Add($"{file}: {exception.Message}");
                    }

                    fileTransferViewModel.ProgressValue++;
                }
            }
            finally
            {
                fileTransferViewModel.IsTransferring = false;
                fileTransferViewModel.UpdatesSessionFolderName();
            }
        }, CancellationToken.None);
    }

    public void AbortTransfer()
    {
        transferCancellation?.Cancel();
    }

    /// <summary>
    /// With no destination chosen yet, transfers go to the user's documents folder.
    /// </summary>
    public void SeedDestinationFolderPathIfEmpty()
    {
        if (string.IsNullOrEmpty(fileTransferViewModel.DestinationFolderPath))
        {
            fileTransferViewModel.DestinationFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }

    private static bool HasExtension(string path, string extension) => string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);
}
