/*
 * Shows at most one warning dialog for a batch of failures. ReportToUser queues its work onto the
 * WPF application dispatcher and walks the list in order. The first failure whose Nature is one of
 * the six handled FailureType values produces a modal exclamation box built from localized
 * resource strings. The callback then returns, so later failures in the list are never shown. If
 * there is no current Application or dispatcher, the null-conditional calls skip the work and
 * nothing is reported.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using System;
using System.Collections.Generic;
using System.Windows;
using Resources = CircuitToolsV3.Properties.Resources;

namespace CircuitToolsV3.Implementations.Extensions
{
    public static class FailureMessageExtensions
    {
        public static void ReportToUser(this List<IFailureMessage> failureMessages)
        {
            // An empty list returns here, before anything is queued onto the dispatcher.
            if (failureMessages.Count == 0)
            {
                return;
            }

            // InvokeAsync is not awaited, so the caller returns at once and the dialog appears
            // later on the UI thread. The list is read inside the callback, so changes made to it
            // after this call can affect what is shown.
            Application.Current?.Dispatcher?.InvokeAsync(() => 
            {
                // Loop through all the failure messages
                FailureType failureType = FailureType.None;
                foreach (var failure in failureMessages)
                {
                    // failureType holds the last Nature seen, and a failure with the same Nature
                    // is skipped, including None at the start. Because every handled case returns,
                    // this only skips runs of the same unhandled type.
                    if (failure.Nature != failureType)
                    {
                        failureType = failure.Nature;
                        // Only the first failure of a known type is reported, to reduce verbosity.
                        switch (failure.Nature)
                        {
                            case FailureType.ChannelsMissing:
                                // Only Entity is a format argument here; the failure Message is
                                // appended on a new line after the formatted text.
                                _ = MessageBox.Show(
                                    string.Format(
                                        Resources.Warning_RequiredChannelsNotFound_Text,
                                        failure.Entity)
                                    + Environment.NewLine + failure.Message,
                                    Resources.Warning_RequiredChannelsNotFound_Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation
                                    );

                                // This return leaves the whole dispatcher callback, not just the
                                // switch, which is what limits the output to a single dialog.
                                return;
                            case FailureType.NotCompatibleWithExisting:
                                // Entity, Additional and Message are all passed as format
                                // arguments, so where each appears depends on the resource text.
                                _ = MessageBox.Show(
                                    string.Format(
                                        Resources.Warning_VboDoesNotMatchExistingSessions_Text,
                                        failure.Entity,
                                        failure.Additional,
                                        failure.Message),
                                    Resources.Warning_VboDoesNotMatchExistingSessions_Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation
                                    );

                                return;
                            case FailureType.CircuitNotRecognised:
                                _ = MessageBox.Show(
                                    string.Format(
                                        Resources.Warning_CircuitNotRecognised_Text,
                                        failure.Entity),
                                    Resources.Warning_CircuitNotRecognised_Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation
                                    );

                                return;
                            case FailureType.NoLapsDetected:
                                // This dialog uses only fixed resource text; no details from the
                                // failure are shown.
                                _ = MessageBox.Show(
                                    Resources.Warning_CannotDetectLaps_Text,
                                    Resources.Warning_CannotDetectLaps_Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation
                                    );

                                return;
                            case FailureType.FileStartFinishNoLaps:
                                _ = MessageBox.Show(
                                    string.Format(
                                        Resources.Warning_FileStartFinishNoLaps_Text,
                                        failure.Entity,
                                        failure.Message),
                                    Resources.Warning_FileStartFinishNoLaps_Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation
                                    );

                                return;
                            case FailureType.NoValidGpsData:
                                _ = MessageBox.Show(
                                    Resources.Warning_NoValidGpsData_Text,
                                    Resources.Warning_NoValidGpsData_Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation
                                    );

                                return;
                        }
                    }
                }
            });
        }
    }
}
