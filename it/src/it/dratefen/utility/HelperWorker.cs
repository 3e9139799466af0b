/*
 * Runs one BackgroundWorker job. DoFunction runs off the UI thread. Progress events are wired only
 * when UpdateFunction is given. On completion the waiter is hidden before CompleteFunction runs.
 * ShowWaiter and HideWaiter do nothing here, so a subclass supplies the waiter.
 */
using System.ComponentModel;

namespace it.dratefen.utility
{
    /// <summary>
    /// One background job. With useUI the waiter is shown from Run until the job completes.
    /// </summary>
    public class HelperWorker
    {
        private readonly BackgroundWorker worker = new BackgroundWorker();
        private readonly bool useUI;

        public HelperWorker(DoWorkEventHandler DoFunction, ProgressChangedEventHandler UpdateFunction,
            RunWorkerCompletedEventHandler CompleteFunction, bool useUI = true)
        {
            this.useUI = useUI;
            worker.DoWork += DoFunction;
            // Without this, WorkerReportsProgress stays false and a ReportProgress call from the
            // job throws InvalidOperationException.
            if (UpdateFunction != null)
            {
                worker.WorkerReportsProgress = true;
                worker.ProgressChanged += UpdateFunction;
            }
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (useUI)
                    HideWaiter();
                CompleteFunction?.Invoke(sender, e);
            };
        }

        public virtual void ShowWaiter() { }

        public virtual void HideWaiter() { }

        public void Run(object argument)
        {
            if (useUI)
                ShowWaiter();
            // BackgroundWorker throws if the previous job is still running, so one instance runs
            // one job at a time.
            worker.RunWorkerAsync(argument);
        }
    }
}
