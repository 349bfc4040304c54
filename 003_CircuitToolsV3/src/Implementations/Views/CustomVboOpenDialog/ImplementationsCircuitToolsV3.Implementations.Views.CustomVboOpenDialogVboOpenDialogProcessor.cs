/*
 * Reads summary details from VBO files in the background for an open dialog: circuit name, lap
 * count, best lap and session length. EnqueueFile starts a single long-running worker on first use
 * and adds the file to a concurrent queue, with a semaphore counting releases. The worker builds
 * one track finder, drains the queue, skips files already in the shell metadata cache and
 * registers the ones it parses. After each batch it raises AllMetadataProcessed on the worker
 * thread. StopProcessing cancels the worker, waits up to one second for it and disposes the token
 * source and semaphore.
 */
using CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype;
using CircuitToolsV3.Implementations.ViewModels;
using Melmevo.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog
{
    internal class VboMetadataProcessor
    {
        private readonly ConcurrentQueue<(string FilePath, Implementations.ViewModels.FileOpenAndTransferFileViewModel FileViewModel)> metadataQueue
            = new ConcurrentQueue<(string FilePath, Implementations.ViewModels.FileOpenAndTransferFileViewModel FileViewModel)>();

        /// <summary>
        /// Starts at zero. It is released once per enqueued file and once more in StopProcessing to
        /// wake a waiting worker.
        /// </summary>
        private readonly SemaphoreSlim queueSemaphore = new SemaphoreSlim(0);
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly object processorLock = new object();
        private bool isRunning = false;
        private Task processingTask;

        public event EventHandler<MetadataProcessedEventArgs> MetadataProcessed;

        public event EventHandler AllMetadataProcessed;

        public void StartProcessing()
        {
            lock (processorLock)
            {
                if (!isRunning)
                {
                    isRunning = true;
                    // LongRunning gives the loop its own thread, since it spends most of its time
                    // blocked on the semaphore.
                    processingTask = Task.Factory.StartNew(ProcessQueue, cancellationTokenSource.Token,
                        TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }
            }
        }

        public void EnqueueFile(string filePath, Implementations.ViewModels.FileOpenAndTransferFileViewModel fileViewModel)
        {
            // Repeated calls do nothing once the worker is running, because the check is made
            // under processorLock.
            StartProcessing();
            metadataQueue.Enqueue((filePath, fileViewModel));
            queueSemaphore.Release();
        }

        private void ProcessQueue()
        {
            // Built once per worker and reused for every file.
            TrackDatabase.TrackFinder trackFinder =
                new TrackDatabase.TrackFinder(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melmevo", "Start Finish DataBase", "StartFinishDataBase.xml"));
            while (isRunning)
            {
                try
                {
                    // Cancellation makes Wait throw OperationCanceledException, which ends the
                    // loop below.
                    queueSemaphore.Wait(cancellationTokenSource.Token);

                    // The semaphore can hold more releases than there are queued items, because
                    // one wake drains the whole queue. Example: three files enqueued give three
                    // releases; the first wake handles all three, and the next two see an empty
                    // queue and loop.
                    if (metadataQueue.IsEmpty)
                        continue;

                    bool anyProcessed = false;
                    while (isRunning && metadataQueue.TryDequeue(out var item))
                    {
                        string filePath = item.FilePath;
                        ViewModels.FileOpenAndTransferFileViewModel fileViewModel = item.FileViewModel;

                        try
                        {
                            // Files already in the cache are not parsed again, but they still
                            // count toward raising the batch event.
                            if(!CustomShellService.DoesMetadataCacheContain(filePath))
                            {
                                if (ProcessVboFile(filePath, fileViewModel, trackFinder))
                                {
                                    CustomShellService.RegisterVboMetadata(filePath, fileViewModel);
                                }
                            }

                            anyProcessed = true;
                        }
                        catch (Exception ex)
                        {
                            // A failure on one file is written to the console, and the remaining
                            // files are still processed.
                            Console.WriteLine(ex.Message);
                        }
                    }

                    if (anyProcessed)
                    {
                        // Raised on the worker thread, so UI handlers must marshal to the
                        // dispatcher themselves.
                        OnAllMetadataProcessed(EventArgs.Empty);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures are logged, followed by a short cancellable pause before the
                    // loop waits again.
                    RLLogger.GetLogger().LogException(ex, false);

                    try
                    {
                        Task.Delay(100, cancellationTokenSource.Token).Wait();
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Polls every 10 ms and completes once the queue is empty or processing stops. An item
        /// already dequeued may still be in progress at that point.
        /// </summary>
        public Task SlowDownToProcessJustA()
        {
            return Task.Run(() =>
                                {
                                    while (!metadataQueue.IsEmpty && isRunning)
                                    {
                                        Thread.Sleep(10);
                                    }
                                });
        }

        public void StopProcessing()
        {
            lock (processorLock)
            {
                if (isRunning)
                {
                    // The flag is cleared before cancelling, so both loop conditions fail once the
                    // worker wakes.
                    isRunning = false;
                    cancellationTokenSource.Cancel();
                    queueSemaphore.Release();

                    try
                    {
                        if (processingTask != null && !processingTask.IsCompleted)
                        {
                            // Waits at most one second; the disposal below runs whether or not the
                            // worker has finished.
                            processingTask.Wait(1000);
                        }
                    }
                    catch (Exception ex)
                    {
                        RLLogger.GetLogger().LogException(ex, false);
                    }

                    cancellationTokenSource.Dispose();
                    queueSemaphore.Dispose();
                }
            }
        }

        /// <summary>
        /// Items that have been dequeued but are still being processed are not counted.
        /// </summary>
        public bool HasPendingItems => !metadataQueue.IsEmpty;

        private bool ProcessVboFile(string filePath, Implementations.ViewModels.FileOpenAndTransferFileViewModel fileViewModel, TrackDatabase.TrackFinder trackFinder)
        {
            try
            {
                VboFile vboFile = new VboFile();

                List<VboData> data = vboFile.FileOpen(filePath);

                double lat = vboFile.FirstLat;
                double lon = vboFile.FirstLong;

                // The track is looked up from the first position read by FileOpen.
                Track circuit = trackFinder.FindTrack(lat, lon);

                List<Lap> laps = (data != null)
                    ? LapBuilder.GetLaps(vboFile, data, circuit)
                    : new List<Lap>();

                if (data != null)
                {
                    // Uses only samples with satellites. If there are none, First throws and the
                    // file is reported as failed.
                    double startTime = TimeOfDayHelper.GetTimeInSecondsSinceMidnight(data.First(x => x.Satellites > 0).Utc);
                    double endTime = TimeOfDayHelper.GetTimeInSecondsSinceMidnight(data.Last(x => x.Satellites > 0).Utc);

                    // Handles recordings that span midnight. Example: start 86000 s and end 400 s
                    // gives (400 + 86400) − 86000 = 800 s.
                    fileViewModel.SessionLength = TimeSpan.FromSeconds(
                        (endTime > startTime ? endTime : endTime + 24 * 60 * 60) - startTime);
                }

                fileViewModel.CircuitName = circuit.Name;
                fileViewModel.LapCount = laps.Count;

                if (laps.Count > 0)
                {
                    // The shortest lap time in seconds; a file with no laps gets a zero best lap.
                    fileViewModel.BestLap = TimeSpan.FromSeconds(laps.Min(lap => lap.LapTime));
                }
                else
                {
                    fileViewModel.BestLap = TimeSpan.FromSeconds(0);
                }
                return true;
            }
            catch (Exception)
            {
                // Any parse or lookup error returns false, so the file is not cached and will be
                // parsed again if it is enqueued later.
                return false;
            }
        }

        protected virtual void OnMetadataProcessed(MetadataProcessedEventArgs e)
        {
            MetadataProcessed?.Invoke(this, e);
        }

        protected virtual void OnAllMetadataProcessed(EventArgs e)
        {
            AllMetadataProcessed?.Invoke(this, e);
        }
    }
}
