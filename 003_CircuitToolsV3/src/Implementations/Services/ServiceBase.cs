/*
 * Base for services that need the WPF UI thread, with helpers that run an action or await a task
 * on the application's dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Services
{
    public abstract class ServiceBase : ObservableRecipient
    {
        protected const int OperationTimeoutMilliseconds = 100;

        /// <summary>
        /// Runs the action inline when already on the dispatcher thread and queues it otherwise.
        /// With no current Application, nothing runs.
        /// </summary>
        protected static async Task InvokeOnUiThreadAsync(Action action)
        {
            if (Application.Current?.Dispatcher is Dispatcher dispatcher)
            {
                if (dispatcher.CheckAccess())
                {
                    action.Invoke();
                }
                else
                {
                    await dispatcher.InvokeAsync(action);
                }
            }
        }

        protected static async Task ContinueOnUiThreadAsync(Task task)
        {
            if (Application.Current?.Dispatcher is Dispatcher dispatcher)
            {
                if (dispatcher.CheckAccess())
                {
                    await task;
                }
                else
                {
                    // InvokeAsync<Task> yields the inner task, so the second await waits for that
                    // task itself to finish.
                    await await dispatcher.InvokeAsync<Task>(async () => await task);
                }
            }
        }

        /// <summary>
        /// Reads Application.Current without a null check, so it needs a running application.
        /// </summary>
        protected bool IsOnUiThread => Environment.CurrentManagedThreadId == Application.Current.Dispatcher.Thread.ManagedThreadId;
    }
}
