/*
 * Adapts shell items so that .vbo log files in a list view get a checkbox state and are queued for
 * background metadata reading on one processor shared by every instance. The static constructor
 * starts that processor once, and each instance forwards its per-file and all-done events to its
 * own subscribers until it is disposed. Check states live in a dictionary keyed by file path that
 * is never cleared, so counts, selections and check-all cover every .vbo file shown so far in any
 * folder. The shared processor is shut down when the application exits.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Grids;
using ActiproSoftware.Windows.Controls.Shell;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Implementations.ViewModels;
using Melmevo.Utilities.Win;
using CircuitToolsV3.Properties;
using Melmevo.Utilities;
using System;
using RLLogger = Melmevo.Utilities.RLLogger;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog
{
    public class CustomShellObjectItemAdapter : ShellObjectItemAdapter, IDisposable
    {
        /// <summary>
        /// Shared by all instances and created only once, so after ShutdownProcessor later
        /// instances still use this same processor.
        /// </summary>
        private static readonly VboMetadataProcessor Processor;
        private bool isDisposed;
        /// <summary>
        /// Read and written only under subscriptionLock.
        /// </summary>
        private bool eventsSubscribed;

        public event EventHandler<MetadataProcessedEventArgs> MetadataProcessed;
        public event EventHandler AllMetadataProcessed;

        static CustomShellObjectItemAdapter()
        {
            Processor = new VboMetadataProcessor();
            Processor.StartProcessing();
            Application.Current.Exit += (s, e) => ShutdownProcessor();
        }

        /// <summary>
        /// Maps a full .vbo path to its check state; entries are added the first time a file is
        /// shown and are never removed.
        /// </summary>
        private Dictionary<string, bool> checkedItems = new Dictionary<string, bool>();
        private readonly object subscriptionLock = new object();

        public CustomShellObjectItemAdapter()
        {
            try
            {
                // A failed subscription is logged and swallowed so the adapter is still built;
                // that instance then raises no metadata events.
                SubscribeToEvents();
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }

            // Clean up when application is shutting down
            Application.Current.Exit += OnApplicationExit;
        }

        /// <summary>
        /// Detaches itself before stopping the shared processor, so each registration runs only
        /// once.
        /// </summary>
        private void OnApplicationExit(object sender, System.Windows.ExitEventArgs e)
        {
            Application.Current.Exit -= OnApplicationExit;
            ShutdownProcessor();
        }

        /// <summary>
        ///     Gets the value indicating whether or not the item is in the loading state.
        /// </summary>
        /// <param name="ownerControl">The owner control to which the item belongs.</param>
        /// <param name="item">The item to return the loading state for.</param>
        /// <returns>
        ///     <c>true</c> if the item is in the loading state; otherwise, <c>false</c>.
        /// </returns>
        public override bool GetIsLoading(TreeListBox ownerControl, object item)
        {
            // Loading is shown only while the base reports loading and the shared queue still
            // holds work; once the queue drains, every item stops loading even if the base still
            // reports it.
            return base.GetIsLoading(ownerControl, item) && Processor.HasPendingItems;
        }

        public override ContextMenu GetBackgroundContextMenu(TreeListBox ownerControl, ShellObjectViewModel rootViewModel)
        {
            IShellObject? folder = rootViewModel?.Model;
            // A null view model, a file, or a folder that can't take a child folder falls back to
            // the base menu.
            if (folder == null || !folder.IsFolder || !folder.CanCreateChildFolder)
            {
                return base.GetBackgroundContextMenu(ownerControl, rootViewModel);
            }

            ContextMenu contextMenu = new ContextMenu();

            MenuItem newFolderMenuItem = new MenuItem
            {
                Header = LocalizationService.Instance["NewFolder"],
            };
            // The handler captures the control and the folder that was root when the menu was
            // built, so the dialog is parented to that window and creates the folder there.
            newFolderMenuItem.Click += (a, b) => ShowNewFolderDialog(ownerControl, folder);
            contextMenu.Items.Add(newFolderMenuItem);

            return contextMenu;
        }

        private static void ShowNewFolderDialog(TreeListBox ownerControl, IShellObject parentFolder)
        {
            string folderName = InputDialog.Show(
                LocalizationService.Instance["EnterNewFolderName"] ?? string.Empty,
                LocalizationService.Instance["CreateNewFolder"] ?? string.Empty,
                LocalizationService.Instance["NewFolder"] ?? string.Empty,
                Window.GetWindow(ownerControl));

            // A null, empty or whitespace-only name creates nothing.
            if (!string.IsNullOrWhiteSpace(folderName))
            {
                try
                {
                    // Use the ShellObject method directly
                    parentFolder.CreateChildFolder(folderName);
                }
                catch (Exception ex)
                {
                    // Errors are logged and shown as a warning instead of escaping the menu click
                    // handler.
                    RLLogger.GetLogger().LogException(ex, false);
                    MessageBox.Show(ex.Message, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }


        /// <summary>
        /// The lock and flag make this idempotent, so the static events never hold two delegates
        /// for one instance; while subscribed, the static processor keeps this instance reachable.
        /// </summary>
        private void SubscribeToEvents()
        {
            lock (subscriptionLock)
            {
                if (!eventsSubscribed)
                {
                    Processor.MetadataProcessed += OnProcessorMetadataProcessed;
                    Processor.AllMetadataProcessed += OnProcessorAllProcessed;
                    eventsSubscribed = true;
                }
            }
        }

        private void UnsubscribeFromEvents()
        {
            lock (subscriptionLock)
            {
                if (eventsSubscribed)
                {
                    Processor.MetadataProcessed -= OnProcessorMetadataProcessed;
                    Processor.AllMetadataProcessed -= OnProcessorAllProcessed;
                    eventsSubscribed = false;
                }
            }
        }

        private void OnProcessorMetadataProcessed(object sender, MetadataProcessedEventArgs e)
        {
            // Re-raised with this adapter as sender; because the processor is shared, every
            // subscribed adapter forwards every file's result, not only the files it queued.
            MetadataProcessed?.Invoke(this, e);
        }

        private void OnProcessorAllProcessed(object sender, EventArgs e)
        {
            AllMetadataProcessed?.Invoke(this, e);
        }

        /// <summary>
        ///     Creates a view-model for the specified shell object.
        /// </summary>
        /// <param name="ownerControl">The owner control to which the shell object belongs.</param>
        /// <param name="shellObject">The <see cref="IShellObject" /> whose information will be used to create the view-model.</param>
        /// <returns>
        ///     A <see cref="ShellObjectViewModel" /> which represents the specified shell object.
        /// </returns>
        protected override ShellObjectViewModel CreateShellObjectViewModel(TreeListBox ownerControl, IShellObject shellObject)
        {
            ShellObjectViewModel baseViewModel = base.CreateShellObjectViewModel(ownerControl, shellObject);

            ShellListView? listView = ownerControl as ShellListView;
            // Only a ShellListView gets checkboxes and queuing; other controls get the base view
            // model with Tag left unset.
            if (listView == null)
            {
                return baseViewModel;
            }

             // The extension is lowercased, so ".VBO" also matches; folders and other files fall
             // through and get Tag false.
             if (shellObject != null && !shellObject.IsFolder && Path.GetExtension(shellObject.FileSystemPath)?.ToLower() == ".vbo")
            {
                // Store info for processing
                string? filePath = shellObject.FileSystemPath;

                  // Skip processing if no valid file path
                if (string.IsNullOrEmpty(filePath))
                {
                    return baseViewModel;
                }

                try
                {
                    // If anything here throws, the catch leaves Tag false and the file is neither
                    // recorded nor queued.
                    FileOpenAndTransferFileViewModel item = new FileOpenAndTransferFileViewModel
                    (
                        shellObject.Name, filePath,
                        File.GetLastWriteTime(filePath), false, true,
                        shellObject.SmallIcon
                    );

                    // New paths default to checked, and known paths keep their stored state. A
                    // first sighting fails TryGetValue, so the result is !false = true. After the
                    // user unchecks a file, false is found, so the result is !true || false =
                    // false, and that is written back.
                    checkedItems[filePath] = item.IsChecked = !checkedItems.TryGetValue(filePath, out bool isChecked) || isChecked;
                    item.CheckboxVisible = true;

                    // Tag carries the check state to the row; the item itself goes only to the
                    // processor.
                    baseViewModel.Tag = item.IsChecked;

                    // Only queue for processing if we haven't already processed this file
                    if (listView.DefaultShellService is CustomShellService && !CustomShellService.DoesMetadataCacheContain(filePath))
                    {
                        Processor.EnqueueFile(filePath, item);
                    }
                }
                catch (Exception)
                {
                    // Set a safe default tag value (false) when an exception occurs
                    baseViewModel.Tag = false;
                }

                return baseViewModel;
            }

            baseViewModel.Tag = false;

            return baseViewModel;
        }

        public int GetCheckedItemCount()
        {
            return checkedItems.Count(kv => kv.Value);
        }

        public IEnumerable<string> GetCheckedFiles()
        {
            // Evaluated lazily over the live dictionary, so it reflects the states at the moment
            // it is enumerated, not when this method is called.
            return checkedItems.Where(kv => kv.Value).Select(kv => kv.Key);
        }

        public void SetAllCheckboxes(TreeListBox ownerControl, bool isChecked)
        {
            // The keys are copied first so the loop doesn't enumerate the collection it writes to.
            foreach (string key in checkedItems.Keys.ToList())
            {
                checkedItems[key] = isChecked;
            }

            // Update visual for currently displayed items
            if (ownerControl?.Items != null)
            {
                foreach (object? item in ownerControl.Items)
                {
                    if (item is ShellObjectViewModel shellObjectViewModel && shellObjectViewModel.Model != null)
                    {
                        // The dictionary change above also covers files that are not shown. Only
                        // the visible .vbo rows get their Tag updated here, using the same
                        // extension test as when rows are created, so folders keep false.
                        if (Path.GetExtension(shellObjectViewModel.Model.FileSystemPath)?.ToLower() == ".vbo")
                        {
                            shellObjectViewModel.Tag = isChecked;
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path marks the instance disposed and unsubscribes. The finalizer path
        /// does nothing, and it can't run while the Exit handler or the static events still
        /// reference this instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    isDisposed = true;
                    UnsubscribeFromEvents();
                    if (Application.Current != null)
                    {
                        Application.Current.Exit -= OnApplicationExit;
                    }
                }
            }
        }

        ~CustomShellObjectItemAdapter()
        {
            Dispose(false);
        }

        /// <summary>
        /// Shuts down the shared metadata processor. Call this when the entire application is closing
        /// to ensure proper cleanup of the shared processor resources.
        /// </summary>
        public static void ShutdownProcessor()
        {
            // Affects every adapter at once, and the static constructor never runs again to
            // replace the processor.
            Processor.StopProcessing();
        }
    }
}
