/*
 * Runs one background loop that reads VBO files queued with Enqueue. For each file it finds nearby
 * tracks in a start/finish database, extracts laps, and writes circuit name, lap count, best lap
 * and session length into that file's view model. Enqueue starts the loop on first use and
 * releases a semaphore once per item; each time the loop wakes it drains the whole queue and then
 * raises AllMetadataProcessed. Files already in CustomShellService's metadata cache are skipped,
 * and files read successfully are registered there. Stop cancels the loop and then disposes the
 * shared token source and semaphore.
 */
using System.Collections.Concurrent;
using CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype;
using CircuitToolsV3.Implementations.ViewModels;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;

internal class MetadataProcessor {
    /// <summary>
    /// Pairs each file path with the view model that receives its metadata; it is a concurrent
    /// queue so Enqueue callers and the loop thread can use it at once.
    /// </summary>
    private readonly ConcurrentQueue<(string FilePath, FileOpenAndTransferFileViewModel FileViewModel)> metadataQueue = new();
    /// <summary>
    /// Starts at zero and gains one count per Enqueue; the loop blocks on it until an item arrives
    /// or Stop releases it.
    /// </summary>
    private readonly SemaphoreSlim queueSemaphore = new(0);
    private readonly CancellationTokenSource cancellationTokenSource = new();

    /// <summary>
    /// Prevents a second loop from starting; it is written under processorLock but read by the loop
    /// and by WaitForQueueDrainedAsync without the lock.
    /// </summary>
    private bool isRunning;
    private Task? processingTask;
    private readonly object processorLock = new();

    public event EventHandler<MetadataProcessedEventArgs>? MetadataProcessed;
    public event EventHandler? AllMetadataProcessed;

    /// <summary>
    /// An item the loop has already dequeued but is still processing no longer counts as pending.
    /// </summary>
    public bool HasPendingItems => !metadataQueue.IsEmpty;

    /// <summary>
    /// Under the lock, the first call launches ProcessingLoop as a long-running task, and later
    /// calls return at once while isRunning is true.
    /// </summary>
    public void StartProcessing() {
        lock (processorLock) {
            if (isRunning) {
                return;
            }

            isRunning = true;
            processingTask = Task.Factory.StartNew(
                ProcessingLoop,
                cancellationTokenSource.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }
    }

    public void Enqueue(string filePath, FileOpenAndTransferFileViewModel fileViewModel) {
        // Makes sure the loop exists before the item is signalled, so callers never need a
        // separate start call.
        StartProcessing();

        // Add to queue and signal semaphore
        metadataQueue.Enqueue((filePath, fileViewModel));
        queueSemaphore.Release();
    }

    /// <summary>
    /// Polls every 10 ms on a thread-pool thread and completes once the queue is empty or Stop
    /// clears isRunning, which can happen while the last dequeued file is still being read.
    /// </summary>
    public Task WaitForQueueDrainedAsync() {
        // Wait until the queue is empty or processing has stopped
        return Task.Run(() => {
            while (!metadataQueue.IsEmpty && isRunning) {
                Thread.Sleep(10);
            }
        });
    }

    public void Stop() {
        lock (processorLock) {
            if (!isRunning) {
                return;
            }

            isRunning = false;
            cancellationTokenSource.Cancel();
            queueSemaphore.Release(); // Wake up if waiting

            try {
                if (processingTask != null && !processingTask.IsCompleted) {
                    // Gives the loop at most one second to exit before the token source and
                    // semaphore are disposed; a timeout is not reported.
                    processingTask.Wait(1000);
                }
            }
            catch (Exception ex) {
                RLLogger.GetLogger().LogException(ex, false);
            }

            cancellationTokenSource.Dispose();
            queueSemaphore.Dispose();
        }
    }

    private void ProcessingLoop() {
        // The TrackFinder is built once per loop from a fixed database path and reused for every
        // file.
        var trackFinder = new StartFinishLookup.TrackFinder(@"C:\ProgramData\Melmevo\Start Finish Database\StartFinishDataBase.xml");

        while (isRunning) {
            try {
                // Wait for semaphore
                queueSemaphore.Wait(cancellationTokenSource.Token);

                // The loop can wake with nothing to do, either from Stop's Release or from a count
                // left over after an earlier pass already drained those items.
                if (metadataQueue.IsEmpty) {
                    continue;
                }

                var processedAnyItems = false;

                while (isRunning && metadataQueue.TryDequeue(out var item)) {
                    var (filePath, fileViewModel) = item;

                    try {
                        // A file already in the cache is not read again, and a file whose read
                        // fails is not registered.
                        if (!CustomShellService.DoesMetadataCacheContain(filePath)) {
                            if (ProcessVboMetadata(filePath, fileViewModel, trackFinder)) {
                                CustomShellService.RegisterVboMetadata(filePath, fileViewModel);
                            }
                        }

                        // Cached, failed and successful files all count here; only an exception
                        // from the cache calls skips this line.
                        processedAnyItems = true;
                    }
                    catch (Exception ex) {
                        Console.WriteLine(ex.Message);
                    }
                }

                if (processedAnyItems) {
                    OnAllMetadataProcessed(EventArgs.Empty);
                }
            }
            catch (OperationCanceledException) {
                break;
            }
            catch (Exception ex) {
                RLLogger.GetLogger().LogException(ex, false);
                try {
                    Task.Delay(100, cancellationTokenSource.Token).Wait();
                }
                catch (OperationCanceledException) {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when some nearby track yields at least one lap; any exception while
    /// reading or extracting returns false.
    /// </summary>
    private bool ProcessVboMetadata(string filePath, FileOpenAndTransferFileViewModel fileViewModel, StartFinishLookup.TrackFinder trackFinder) {
        try {
            var vboFile = new VboFile();
            var vboData = vboFile.FileOpen(filePath);

            double latitude = vboFile.FirstLat;
            double longitude = vboFile.FirstLong;
            // Candidate tracks are looked up from the file's first recorded latitude and
            // longitude.
            var tracks = trackFinder.GetTracksCloseToCoordinate(latitude, longitude, 5);

            Track? bestTrack = default;
            var laps = new List<Lap>();

            var enumerable = tracks.ToList();

            // Tries the tracks in the order returned and stops at the first one with laps; if none
            // yields laps, laps ends empty and the method returns false.
            foreach (var track in enumerable) {
                laps = vboData != null ? LapExtractor.GetLaps(vboFile, vboData, track) : [];
                bestTrack = track;
                if (laps.Count > 0) {
                    break;
                }
            }

            if (laps.Count == 0 || bestTrack is null) {
                return false;
            }

            if (vboData is not null) {
                // Session length uses the first and last samples with at least one satellite; if
                // there is no such sample, First throws and the catch turns that into false.
                var UtcStart = TimeOfDayConverter.ConvertUtcToSeconds(vboData.First(x => x.Satellites > 0).Utc);
                var UtcEnd = TimeOfDayConverter.ConvertUtcToSeconds(vboData.Last(x => x.Satellites > 0).Utc);
                // An end time earlier than the start is treated as crossing midnight: a start of
                // 86000 s and an end of 400 s give (400 + 86400) - 86000 = 800 s. Equal times also
                // take this branch and give a full day.
                fileViewModel.SessionLength = TimeSpan.FromSeconds((UtcEnd > UtcStart) ? UtcEnd - UtcStart : (UtcEnd + 86400d) - UtcStart);
            }

            fileViewModel.CircuitName = bestTrack.Name;
            fileViewModel.LapCount = laps.Count;

            if (laps.Count > 0) {
                // The best lap is the smallest LapTime, read as seconds.
                fileViewModel.BestLap = TimeSpan.FromSeconds(laps.Min(lap => lap.LapTime));
            }
            else {
                fileViewModel.BestLap = TimeSpan.FromSeconds(0);
            }

            return true;
        }
        catch (Exception) {
            return false;
        }
    }

    protected virtual void OnMetadataProcessed(MetadataProcessedEventArgs e) {
        MetadataProcessed?.Invoke(this, e);
    }

    /// <summary>
    /// Handlers run on the processing loop's thread, not on the thread that called Enqueue.
    /// </summary>
    protected virtual void OnAllMetadataProcessed(EventArgs e) {
        AllMetadataProcessed?.Invoke(this, e);
    }
}
