/*
 * Drives a shared progress-bar view model from three messenger messages. A start message resets it
 * with a text and step count, update messages move it to a given step, and a plain signal fills
 * the bar and then hides it after about a second. Every change is applied on the WPF application
 * dispatcher, marshalled there when the message arrives on another thread. Initialize must run
 * first, since it subscribes to the messages and captures the dispatcher. Failures inside the
 * async void handlers are logged rather than thrown.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Windows;
using Melmevo.Utilities;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CircuitToolsV3.Implementations.Services
{
    using static CircuitToolsV3.Interfaces.Classes.IServiceHelper;
    /// <summary>
    /// Receives the progress start, update and finish messages; all three write to the same
    /// injected view model.
    /// </summary>
    public class OperationProgressService : ServiceBase, IOperationProgressService, IInitializeService, IRecipient<ProgressStartMessage>, IRecipient<ProgressUpdateMessage>, IRecipient<PlainSignalMessage>
    {
        #region Fields
        private IOperationProgressViewModel iOperationProgressViewModel;
        /// <summary>
        /// Null until Initialize runs; every handler checks it and skips its work while it is null.
        /// </summary>
        private Dispatcher dispatcher;
        #endregion
        #region Constructor
        public OperationProgressService(IOperationProgressViewModel iOperationProgressViewModel)
        {
            this.iOperationProgressViewModel = iOperationProgressViewModel;
        }
        #endregion

        #region IInitializeService Implementation
        public void Initialize()
        {
            // RegisterAll subscribes this instance to each IRecipient message type it implements,
            // here the progress start, update and plain signal messages.
            Messenger.RegisterAll(this);
            this.dispatcher = Application.Current.Dispatcher;   
        }
        #endregion

        #region IRecipient<ProgressStartMessage> Implementation

        public void Receive(ProgressStartMessage message)
        {
            (var messageText, var numberOfSteps) = message.Value;
            DoInitialize(messageText, numberOfSteps);
        }

        /// <summary>
        /// Initialized is held false while the fields are rewritten and set true last, because
        /// UpdateProgress returns early without touching the bar until it is true.
        /// </summary>
        public async void DoInitialize(string messageText, int numberOfSteps)
        {
            try
            {
                if (dispatcher is not null)
                {
                    // Off the UI thread the same steps are queued on the dispatcher and awaited;
                    // on the UI thread they run inline.
                    if (dispatcher.CheckAccess() is false)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                            iOperationProgressViewModel.Initialized = false;
                            iOperationProgressViewModel.TotalSteps = numberOfSteps;
                            iOperationProgressViewModel.CurrentStep = 0;
                            iOperationProgressViewModel.Message = messageText;
                            iOperationProgressViewModel.Initialized = true;
                            UpdateProgress();
                        });
                    }
                    else
                    {
                        iOperationProgressViewModel.Initialized = false;
                        iOperationProgressViewModel.TotalSteps = numberOfSteps;
                        iOperationProgressViewModel.CurrentStep = 0;
                        iOperationProgressViewModel.Message = messageText;
                        iOperationProgressViewModel.Initialized = true;
                        UpdateProgress();
                    }
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        #endregion

        #region IRecipient<ProgressUpdateMessage> Implementation
        public void Receive(ProgressUpdateMessage message)
        {
            (var messageText, var currentStep) = message.Value;
            DoProgress(messageText, currentStep);
        }

        public async void DoProgress(string messageText, int currentStep)
        {
            try
            {
                if (dispatcher is not null)
                {
                    if (dispatcher.CheckAccess() is false)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                            iOperationProgressViewModel.CurrentStep = currentStep;
                            iOperationProgressViewModel.Message = messageText;
                            UpdateProgress();
                        });
                    }
                    else
                    {
                        iOperationProgressViewModel.CurrentStep = currentStep;
                        iOperationProgressViewModel.Message = messageText;
                        UpdateProgress();
                    }
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }
        #endregion

        #region IRecipient<PlainSignalMessage> Implementation
        public void Receive(PlainSignalMessage message)
        {
            DoFinalize();
        }

        public async void DoFinalize()
        {
            try
            {
                if (dispatcher is not null)
                {
                    if (dispatcher.CheckAccess() is false)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                            CompleteProgress();
                        });
                    }
                    else
                    {
                        CompleteProgress();
                    }
                    // ProcessFinishedInvoked blocks for up to two seconds, so it runs on a worker
                    // task. On the UI thread, its wait would also hold up the dispatcher callback
                    // that signals it.
                    await Task.Factory.StartNew(() =>
                    {
                        ProcessFinishedInvoked();
                    });
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }
        #endregion
        #region Private Methods
        
        void UpdateProgress()
        {
            if (iOperationProgressViewModel.Initialized is false)
            {
                return;
            }

            iOperationProgressViewModel.Visibility = Visibility.Visible;
            // Each step is the maximum divided by the step count, rounded up. For example, a
            // Maximum of 100 with 4 total steps gives 25 per step, so step 2 sets Value to 50.
            var stepValue = Math.Ceiling(iOperationProgressViewModel.Maximum / iOperationProgressViewModel.TotalSteps);
            iOperationProgressViewModel.Value = stepValue * iOperationProgressViewModel.CurrentStep;
        }
        
        void ProcessFinishedInvoked()
        {
            // The one-second timer keeps the completed bar visible briefly. Its handler
            // unsubscribes and disposes the timer, then collapses the bar and clears Initialized
            // on the dispatcher before signalling the waiter.
            System.Timers.Timer timer = new(1000);
            ManualResetEvent waiter = new(false);
            ElapsedEventHandler timerElapsed = null;
            timerElapsed = (object sender, ElapsedEventArgs timerElapsedEventArgs) =>
            {
                timer.Elapsed -= timerElapsed;
                timer.Dispose();
                dispatcher.InvokeAsync(() =>
                {
                    iOperationProgressViewModel.Visibility = Visibility.Collapsed;
                    iOperationProgressViewModel.Initialized = false;
                    waiter.Set();
                });
            };
            timer.Elapsed += timerElapsed;
            Task.Factory.StartNew(() =>
            {
                timer.Start();
            });
            // If the dispatcher has not run the hide within two seconds, the handler is called
            // directly so the bar is still collapsed; the waiter is disposed only on the signalled
            // path.
            if (!waiter.WaitOne(2000))
            {
                timerElapsed(null, null);
            }
            else
            {
                waiter.Dispose();
            }
        }

        private void CompleteProgress()
        {
            // Setting the current step to the total moves Value to the full count of steps.
            iOperationProgressViewModel.CurrentStep = iOperationProgressViewModel.TotalSteps;
            UpdateProgress();
        }
        #endregion
    }
}
