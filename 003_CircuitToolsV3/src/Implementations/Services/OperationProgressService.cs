/*
 * Keeps a shared progress view model in step with long operations that report through messenger
 * messages. Initialize must run first: it subscribes this service to the start, update and
 * complete messages and captures the UI dispatcher. Until then every handler returns without
 * effect. Each handler forwards to a Do method that applies the change on the UI thread, either
 * directly or through the dispatcher. Completion fills the bar, then a background wait of about
 * one second hides it again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Timers;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Utilities;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Services;

public class OperationProgressService(IOperationProgressViewModel iOperationProgressViewModel) : ServiceBase, IOperationProgressService, IInitializeService,
    IRecipient<ProgressStartMessage>, IRecipient<ProgressUpdateMessage>, IRecipient<PlainSignalMessage>
{
    private IOperationProgressViewModel operationProgressViewModel = iOperationProgressViewModel;

    /// <summary>
    /// Dispatcher object of the current application, used to update the progress view model on the UI thread.
    /// </summary>
    private Dispatcher? dispatcher;

    public void Initialize()
    {
        Messenger.RegisterAll(this);

        // Application.Current must exist when Initialize runs. The Do methods use this dispatcher
        // to decide whether they must marshal to the UI thread.
        dispatcher = System.Windows.Application.Current.Dispatcher;
    }

    /// <summary>
    /// This is called when an operation announces its start and its number of steps.
    /// </summary>
    public void Receive(ProgressStartMessage message)
    {
        var value = message.Value;
        // The message value is a pair of display text and total step count.
        var messageText = value.Item1;
        var numberOfSteps = value.Item2;

        DoInitialize(messageText, numberOfSteps);
    }

    /// <summary>
    /// Because this is async void, a caller cannot await it or see a failure, so every exception is
    /// caught and logged here.
    /// </summary>
    public async void DoInitialize(string messageText, int numberOfSteps)
    {
        try
        {
            if (dispatcher is null)
            {
                return;
            }

            Action initialize = () =>
            {
                operationProgressViewModel.Initialized = false;
                operationProgressViewModel.TotalSteps = numberOfSteps;
                operationProgressViewModel.CurrentStep = 0;
                operationProgressViewModel.Message = messageText;

                // Setting this property to true should come after everything is prepared. Otherwise, VM will update
                // its data accordingly (like scrollbar's maximum value).
                operationProgressViewModel.Initialized = true;

                UpdateProgressBar();
            };

            // On the UI thread the change runs synchronously. From any other thread it is queued
            // on the dispatcher and awaited.
            if (dispatcher.CheckAccess())
            {
                initialize();
            }
            else
            {
                await dispatcher.InvokeAsync(initialize);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    public void Receive(ProgressUpdateMessage message)
    {
        var value = message.Value;
        var messageText = value.Item1;
        var currentStep = value.Item2;

        DoProgress(messageText, currentStep);
    }

    public async void DoProgress(string messageText, int currentStep)
    {
        try
        {
            if (dispatcher is null)
            {
                return;
            }

            Action progress = () =>
            {
                // Initialized is not touched here. An update arriving before any start message
                // changes these fields, but UpdateProgressBar then leaves the bar alone.
                operationProgressViewModel.CurrentStep = currentStep;
                operationProgressViewModel.Message = messageText;

                UpdateProgressBar();
            };

            if (dispatcher.CheckAccess())
            {
                progress();
            }
            else
            {
                await dispatcher.InvokeAsync(progress);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    public void Receive(PlainSignalMessage message)
    {
        DoFinalize();
    }

    public async void DoFinalize()
    {
        try
        {
            if (dispatcher is null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                CompleteProgress();
            }
            else
            {
                await dispatcher.InvokeAsync(CompleteProgress);
            }

            // The hiding delay runs on a pool thread, so the UI thread is not blocked while it
            // waits.
            await Task.Factory.StartNew(DelayBeforeHidingTemporarily);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    private void UpdateProgressBar()
    {
        if (!operationProgressViewModel.Initialized)
        {
            return;
        }

        operationProgressViewModel.Visibility = Visibility.Visible;

        // Each step is worth Maximum divided by TotalSteps, rounded up. With Maximum 100 and 4
        // steps, each step adds 25, so step 2 shows 50.
        var unitProgressValue = Math.Ceiling(operationProgressViewModel.Maximum / operationProgressViewModel.TotalSteps);
        operationProgressViewModel.Value = unitProgressValue * operationProgressViewModel.CurrentStep;
    }

    private void DelayBeforeHidingTemporarily()
    {
        // The timer fires after 1000 ms and runs TimerElapsed. The 2000 ms wait below hides the
        // bar directly if the timer has not fired by then.
        var timer = new System.Timers.Timer(1000);

        using var waiter = new ManualResetEvent(false);
        try
        {
            timer.Elapsed += TimerElapsed;
            Task.Factory.StartNew(() => timer.Start());

            if (!waiter.WaitOne(2000))
            {
                TimerElapsed(null, null);
            }
        }
        finally
        {
            timer.Dispose();
        }

        void TimerElapsed(object? sender, ElapsedEventArgs? timerElapsedEventArgs)
        {
            // Detaching and stopping first keeps the timer from running the handler again.
            timer.Elapsed -= TimerElapsed;
            timer.Stop();

            // Invoke blocks until the UI thread has hidden the bar, and only then is the waiting
            // thread released.
            dispatcher!.Invoke(HideTemporarily);

            waiter.Set();
        }
    }

    private void HideTemporarily()
    {
        operationProgressViewModel.Visibility = Visibility.Hidden;
        // Clearing Initialized makes later updates leave the bar alone until the next start
        // message.
        operationProgressViewModel.Initialized = false;
    }

    private void CompleteProgress()
    {
        // Forcing the last step makes the bar show full even if the operation reported fewer
        // steps.
        operationProgressViewModel.CurrentStep = operationProgressViewModel.TotalSteps;
        UpdateProgressBar();
    }
}
