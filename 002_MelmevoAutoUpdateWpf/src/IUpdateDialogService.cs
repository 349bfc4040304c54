/*
 * Declares an asynchronous check-and-prompt call taking an owner window, a cancellation token and
 * an up-to-date flag that defaults to false.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Melmevo.AutoUpdate.Wpf;

public interface IUpdateDialogService
{
    Task<UpdateCheckResult> CheckAndPromptAsync(
        Window? owner,
        CancellationToken cancellationToken,
        bool showWhenUpToDate = false);
}
