/*
 * Shows the user a single warning box for the first failure in the list whose kind has a handler.
 * The list is read on the WPF UI dispatcher, so the caller returns before any box appears. Entries
 * of kind None, or of a kind with no case, are passed over. Each handled kind fills its own
 * resource text from the message's Entity, Message or Additional values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Properties;

namespace CircuitToolsV3.Implementations.Extensions;

public static class FailureMessageExtensions
{
    /// <summary>
    /// Posts the work to the dispatcher and returns at once, without waiting for the user to close
    /// the box.
    /// </summary>
    public static void ReportToUser(this List<IFailureMessage> failureMessages)
    {
        // An empty list queues nothing on the dispatcher.
        if (failureMessages.Count == 0)
        {
            return;
        }

        // MessageBox must run on the UI thread. If there is no current application or dispatcher,
        // the null-conditional chain skips the call and nothing is shown. The returned operation
        // is discarded, so nothing waits for it.
        _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
        {
            // Starting at None means leading None entries are skipped. A run of entries of the
            // same kind is looked at only once.
            var lastFailureType = FailureType.None;
            foreach (var message in failureMessages)
            {
                if (message.Nature == lastFailureType)
                {
                    continue;
                }

                lastFailureType = message.Nature;

                switch (message.Nature)
                {
                    case FailureType.ChannelsMissing:
                        _ = MessageBox.Show(

                        string.Format(Resources.Warning_RequiredChannelsNotFound_Text, message.Entity) + Environment.NewLine + message.Message,
                        Resources.Warning_RequiredChannelsNotFound_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                        // Every shown box returns from the whole delegate, so at most one warning
                        // appears per call, even when the list holds several kinds.
                        return;

                    case FailureType.NotCompatibleWithExisting:
                        _ = MessageBox.Show(string.Format(Resources.Warning_VboDoesNotMatchExistingSessions_Text, message.Entity, message.Additional, message.Message),
                            Resources.Warning_VboDoesNotMatchExistingSessions_Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;

                    case FailureType.CircuitNotRecognised:
                        _ = MessageBox.Show(
                            string.Format(Resources.Warning_CircuitNotRecognised_Text, message.Entity),
                            Resources.Warning_CircuitNotRecognised_Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;

                    case FailureType.NoLapsDetected:
                        _ = MessageBox.Show(Resources.Warning_CannotDetectLaps_Text,
                         Resources.Warning_CannotDetectLaps_Title,
                         MessageBoxButton.OK,
                         MessageBoxImage.Warning);
                        return;

                    case FailureType.FileStartFinishNoLaps:
                        _ = MessageBox.Show(
                        string.Format(Resources.Warning_FileStartFinishNoLaps_Text, message.Entity, message.Message),
                        Resources.Warning_FileStartFinishNoLaps_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                        return;

                    case FailureType.NoValidGpsData:
                        _ = MessageBox.Show(
                        Resources.Warning_NoValidGpsData_Text,
                        Resources.Warning_NoValidGpsData_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                        return;

                    // None and unhandled kinds show nothing, and the loop moves on to the next
                    // message.
                    case FailureType.None:
                    default:
                        break;
                }
            }
        });
    }
}
