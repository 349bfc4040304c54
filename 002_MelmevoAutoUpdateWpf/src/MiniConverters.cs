/*
 * A one-way converter that maps a boolean binding value to visibility, plus the result record the
 * dialog service returns to its caller.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Melmevo.AutoUpdate.Domain;

namespace Melmevo.AutoUpdate.Wpf;

/// <summary>
/// <see cref="IValueConverter"/> turning a <see cref="bool"/> into a
/// <see cref="Visibility"/>. <c>true</c> → <see cref="Visibility.Visible"/>,
/// <c>false</c> → <see cref="Visibility.Collapsed"/>.
/// </summary>
public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // Null or non-boolean values count as false, so they collapse the element instead of
        // throwing.
        var flag = value is bool b && b;
        // Collapsed rather than Hidden, so a hidden element takes no layout space.
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // Only one-way bindings work with this converter; a two-way binding back to source throws
        // here.
        throw new NotSupportedException();
    }
}
/// <summary>
/// Returned by <see cref="IUpdateDialogService.CheckAndPromptAsync"/> to tell
/// the caller what happened, so it can decide whether to restart/exit.
/// </summary>
/// <param name="HadUpdates">True if the check found any pending updates (even if the user skipped).</param>
/// <param name="InstallOutcome">
/// The outcome of the install, or null if the user didn't install
/// (skipped, cancelled, or nothing to install).
/// </param>
public sealed record UpdateCheckResult(
    bool HadUpdates,
    InstallOutcome? InstallOutcome);
