// Plain stand-in written for this project: copies a list of files to a list of destinations on a
// background thread, reporting overall and per-file progress and completion on the caller's
// synchronization context.
using System.ComponentModel;
using System.IO;

namespace Melmevo.Utilities.Win;

public class FileCopy
{
    private const int BufferSize = 1 << 20;

    public event ProgressChangedEventHandler ProgressChanged;

    public event EventHandler<ItemProgressEventArgs> ItemProgressChanged;

    public event EventHandler<FileCopyCompletedEventArgs> Completed;

    /// <summary>
    /// Copies sources[i] to destinations[i], overwriting, creating destination folders as needed.
    /// Overall progress is by bytes over all files. The first error stops the copy and is passed
    /// to Completed.
    /// </summary>
    public void CopyFiles(List<string> sources, List<string> destinations)
    {
        if (sources == null) throw new ArgumentNullException(nameof(sources));
        if (destinations == null) throw new ArgumentNullException(nameof(destinations));
        if (sources.Count != destinations.Count)
            throw new ArgumentException("Each source needs one destination.", nameof(destinations));

        var context = SynchronizationContext.Current;
        var pairs = sources.Zip(destinations).ToList();

        Task.Run(() =>
        {
            Exception error = null;
            string current = string.Empty;
            try
            {
                long total = Math.Max(1, pairs.Sum(p => new FileInfo(p.First).Length));
                long done = 0;
                var buffer = new byte[BufferSize];
                for (int i = 0; i < pairs.Count; i++)
                {
                    int index = i;
                    var (source, destination) = pairs[i];
                    current = source;
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));

                    using var input = File.OpenRead(source);
                    using var output = File.Create(destination);
                    long length = Math.Max(1, input.Length), copied = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        copied += read;
                        done += read;
                        int itemPercent = (int)(copied * 100 / length);
                        int overallPercent = (int)(done * 100 / total);
                        Post(context, () => ItemProgressChanged?.Invoke(this, new ItemProgressEventArgs(index, source, itemPercent)));
                        Post(context, () => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(overallPercent, source)));
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            Post(context, () => Completed?.Invoke(this, new FileCopyCompletedEventArgs(error, false, current)));
        });
    }

    private static void Post(SynchronizationContext context, Action action)
    {
        if (context != null)
            context.Post(_ => action(), null);
        else
            action();
    }
}

/// <summary>Completion of a copy: the error that stopped it (or null) and the file being copied last.</summary>
public class FileCopyCompletedEventArgs : AsyncCompletedEventArgs
{
    public FileCopyCompletedEventArgs(Exception error, bool cancelled, string fileName)
        : base(error, cancelled, fileName)
    {
        FileName = fileName;
    }

    public string FileName { get; }
}

/// <summary>Progress of one file: its index in the list, its path and the percentage copied.</summary>
public class ItemProgressEventArgs : EventArgs
{
    public ItemProgressEventArgs(int itemIndex, string fileName, int progressPercentage)
    {
        ItemIndex = itemIndex;
        FileName = fileName;
        ProgressPercentage = progressPercentage;
    }

    public int ItemIndex { get; }

    public string FileName { get; }

    public int ProgressPercentage { get; }
}
