/*
 * Tracks a running job for display: status, elapsed and estimated remaining time, current step and
 * a log of messages. Start attaches a CancellationTokenSource and begins a one-second
 * DispatcherTimer that refreshes ElapsedString and RemainingString; Finish records the final
 * status and stops timing; Reset returns to Running with a cleared log. AddMessage reads control
 * prefixes from incoming text, where ETR= sets the remaining-time estimate and STEP= sets the
 * current step. Log additions and resets are marshalled onto the dispatcher captured at
 * construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TACLibrary;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup
{
    public class ProgressVM : DisposableVM
    {
        private CancellationTokenSource _cancellation;
        private DispatcherTimer _timer;
        private readonly Dispatcher _dispatcher;

        public ProgressVM()
        {
            // Captured once so calls arriving from worker threads can be marshalled back to the
            // application's UI thread.
            _dispatcher = Application.Current.Dispatcher;
            Elapsed = new Stopwatch();
            Messages = new ObservableCollection<ProgressMessage>();
            this.CancelCommand = new GenericCommand(Cancel);
            this.CloseCommand = new GenericCommand(Close);
        }

        /// <summary>
        /// Setting false is ignored, and setting true does nothing until Start has supplied a
        /// source; only Reset or Finish, by dropping the source, makes this read false again.
        /// </summary>
        public bool IsCancelling { get { return _cancellation != null && _cancellation.IsCancellationRequested; } set { if (value && _cancellation != null) { _cancellation.Cancel(); OnPropertyChanged("IsCancelling"); } } }

        public ObservableCollection<ProgressMessage> Messages { get; private set; }

        private string _step;
        /// <summary>
        /// A changed step discards the remaining-time estimate until a new ETR= message arrives.
        /// </summary>
        public string Step { get { return _step; } private set { if (_step == value) return; _step = value; OnPropertyChanged("Step"); Remaining = null; RemainingString = null; } }

        private bool _show;
        public bool Show { get { return _show; } set { SetField(ref _show, value, "Show"); } }

        public GenericCommand CancelCommand { get; private set; }

        public GenericCommand CloseCommand { get; private set; }

        public void Reset()
        {
            if (_dispatcher.CheckAccess())
            {
                OnReset();
            }
            else
            {
                _dispatcher.Invoke(() =>
                {
                    OnReset();
                });
            }
        }

        private void OnReset()
        {
            if (_timer != null)
                _timer.Stop();

            // The source is dropped without being cancelled, so IsCancelling reads false again.
            _cancellation = null;
            OnPropertyChanged("IsCancelling");
            this.Status = AlgorithmStatus.Running;
            Elapsed = new Stopwatch();
            ElapsedString = null;
            this.Step = null;
            this.Remaining = null;
            RemainingString = null;
            Messages.Clear();
        }

        private void Cancel()
        {
            IsCancelling = true;
        }

        private void Close()
        {
            Show = false;
        }

        public bool IsRunning { get { return Status == AlgorithmStatus.Running; } }

        private void OnTimerTick(object sender, EventArgs e)
        {
            ElapsedString = GetTimeSpanString(Elapsed.Elapsed);
            string remainingString = null;

            if (Remaining != null)
            {
                // Remaining is stored as a point on the elapsed clock, so the countdown is that
                // point minus current elapsed; e.g. ETR=60 received at 10s elapsed stores 70s,
                // shown as 00:00:45 at 25s.
                var remaining = Remaining.Value.Subtract(Elapsed.Elapsed);

                // An overrun estimate is discarded rather than shown as zero or negative.
                if (remaining.TotalSeconds <= 0)
                {
                    Remaining = null;
                    remainingString = null;
                }
                else
                {
                    remainingString = GetTimeSpanString(remaining);
                }
            }

            RemainingString = remainingString;
        }

        private AlgorithmStatus _status;
        public AlgorithmStatus Status { get { return _status; } protected set { if (SetField(ref _status, value, "Status")) { OnPropertyChanged("IsRunning"); } } }

        public void AddMessage(string message, bool isError)
        {
            // Uses local time formatted by the current culture.
            AddMessage(message, System.DateTime.Now.ToString(), isError);
        }

        public void AddMessage(string message, string time, bool isError)
        {
            const string remainingTimePrefix = "ETR="; // Estimated Time Remaining Prefix

            // For ETR= messages the text is parsed as a whole number of seconds, and a positive
            // value becomes the estimate without being logged.
            if (Utils.TrimStart(remainingTimePrefix, ref message, StringComparison.Ordinal))
            {
                var seconds = Utils.ParseInt_EN(message);

                // A zero, negative or unparseable value falls through and is logged as an ordinary
                // message.
                if (seconds != null && seconds.Value > 0)
                {
                    Remaining = TimeSpan.FromSeconds(seconds.Value) + Elapsed.Elapsed;
                    return;
                }
            }
            else if (Utils.TrimStart("STEP=", ref message, StringComparison.Ordinal))
            {
                // Step messages both update Step and appear in the log.
                Step = message;
                OnAddMessage(message, time, isError);
                return;
            }

            OnAddMessage(message, time, isError);
        }

        private void OnAddMessage(string message, string time, bool isError)
        {
            if (_dispatcher.CheckAccess())
            {
                Messages.Add(new ProgressMessage(message, isError, time));
            }
            else
            {
                _dispatcher.Invoke(() =>
                {
                    Messages.Add(new ProgressMessage(message, isError, time));
                });
            }
        }

        public void Start(CancellationTokenSource cancellationSource)
        {
            this._cancellation = cancellationSource;
            // Restart zeroes and starts the existing Stopwatch instead of creating a new one.
            Elapsed.Restart();

            // Any earlier timer is stopped so only one ticks after repeated Start calls.
            if (_timer != null)
                _timer.Stop();

            // Background priority on the captured dispatcher runs ticks on the UI thread behind
            // input and rendering work.
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, new EventHandler(OnTimerTick), _dispatcher);
            _timer.Start();
        }

        public void Finish(AlgorithmStatus status)
        {
            this.Status = status;

            Elapsed.Stop();

            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }

            Step = null;
            Remaining = null;
            // The final elapsed text is written here because the timer that refreshed it has
            // stopped.
            ElapsedString = GetTimeSpanString(Elapsed.Elapsed);
            RemainingString = null;
            this._cancellation = null;
        }

        public Stopwatch Elapsed { get; private set; }

        private string _elapsedString;
        public string ElapsedString { get { return _elapsedString; } set { SetField(ref _elapsedString, value, "ElapsedString"); } }

        public TimeSpan? Remaining { get; private set; }

        private string _remainingString;
        public string RemainingString { get { return _remainingString; } set { SetField(ref _remainingString, value, "RemainingString"); } }

        protected override void OnDispose()
        {
            Elapsed.Stop();

            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }

            base.OnDispose();
        }

        private string GetTimeSpanString(TimeSpan timespan)
        {
            // Rebuilding from whole days, hours, minutes and seconds drops fractions, e.g.
            // 1:02:03.789 is shown as 01:02:03.
            return new TimeSpan(timespan.Days, timespan.Hours, timespan.Minutes, timespan.Seconds).ToString();
        }
    }

    /// <summary>
    /// Immutable log entry, with Time kept as the preformatted string passed to AddMessage.
    /// </summary>
    public class ProgressMessage
    {
        public string Message { get; private set; }
        public bool IsError { get; private set; }
        public string Time { get; private set; }

        public ProgressMessage(string message, bool isError, string time)
        {
            this.Message = message;
            this.IsError = isError;
            this.Time = time;
        }
    }
}
