/*
 * Runs the countdown on a BackgroundWorker. DoWork sleeps one second per tick and reports the
 * percentage done, ProgressChanged copies it into Value, and RunWorkerCompleted either powers the
 * machine off or raises RequestClose. CancelShutdown stops a running countdown through
 * CancelAsync, and the close request then comes from the completion handler. When no countdown is
 * running, it raises RequestClose directly.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

using Telerik.Windows.Data;
using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Counts down once started and then forces a power-off unless it is cancelled first.
    /// </summary>
    public class ShutdownViewModel : Telerik.Windows.Controls.ViewModelBase
    {
        private string name;
        private double value;
        private BackgroundWorker delayWorker = new BackgroundWorker();
        /// <summary>
        /// Seconds to count down. Only Start reads it, so a change during a running countdown has
        /// no effect.
        /// </summary>
        private int delayTime = 5;

        public ShutdownViewModel()
        {
            delayWorker.WorkerSupportsCancellation = true;
            delayWorker.WorkerReportsProgress = true;
            delayWorker.DoWork += new DoWorkEventHandler(DelayWorker_DoWork);
            delayWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DelayWorker_RunWorkerCompleted);
            delayWorker.ProgressChanged += new ProgressChangedEventHandler(DelayWorker_ProgressChanged);
        }

        /// <summary>
        /// Starts the countdown of DelayTime seconds, so it must be called after DelayTime is set.
        /// </summary>
        public void Start()
        {
            // BackgroundWorker throws if it is already running, so Start must not be called a
            // second time before the countdown ends.
            delayWorker.RunWorkerAsync(delayTime);
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                if (this.name != value)
                {
                    this.name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public double Value
        {
            get { return this.value; }
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        public int DelayTime
        {
            get { return delayTime; }
            set
            {
                if (delayTime != value)
                {
                    delayTime = value;
                    OnPropertyChanged("DelayTime");
                }
            }
        }

        private RelayCommand cancelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand((param) =>
                    {
                        CancelShutdown();
                    });
                }
                return cancelCommand;
            }
        }

        public event EventHandler RequestClose;
        /// <summary>
        /// Any exception here, including one from a RequestClose handler, is logged and not
        /// rethrown.
        /// </summary>
        public void CancelShutdown()
        {
            try
            {
                // A running countdown requests the close once it has stopped (RunWorkerCompleted).
                if (delayWorker.IsBusy)
                {
                    delayWorker.CancelAsync();
                }
                else
                {
                    this.RequestClose(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }
        private void DelayWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            int i = 0;
            // A duration of 0 or less skips the loop and reports success at once, so the power-off
            // follows without delay.
            int duration = (int)e.Argument;
            BackgroundWorker worker = sender as BackgroundWorker;
            while (i < duration)
            {
                Thread.Sleep(1000);
                i++;
                // Example: with 5 seconds, the progress reads 20, 40, 60, 80 and 100.
                worker.ReportProgress((int)(((double)i / duration) * 100));
                // The check follows each one-second sleep, so a cancel takes effect within about a
                // second. A cancel during the last second still prevents the power-off.
                if (worker.CancellationPending)
                {
                    e.Result = false;
                    return;
                }

            }
            e.Result = true;
        }

        private void DelayWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result is true only when the loop ran to its end without a cancel.
            if ((bool)e.Result == true)
            {
                // shutdown /p turns the computer off without a timeout, and /f forces applications
                // to close.
                Process.Start("shutdown", "/p /f");
            }
            else
                this.RequestClose?.Invoke(this, new EventArgs());
        }

        private void DelayWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Value runs from 0 to 100 in whole percentages and keeps its last value after a
            // cancel.
            Value = e.ProgressPercentage;
        }

    }
}
