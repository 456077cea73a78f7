/*
 * Runs a RegistryScanner from the console, printing the path and value of each match and then the
 * match count. A pattern-file argument selects Scan, and no argument selects ScanAll. Main
 * installs an inline synchronization context before starting the worker, so the progress and
 * completion handlers run on the worker's thread, and it blocks on an event that the completion
 * handler sets. Ctrl+C requests cancellation, so the count is still printed.
 */
using System;
using System.ComponentModel;
using System.Threading;
using RegistryLibrary;

namespace RegistryExample
{
    class Program
    {
        /// <summary>
        /// Runs the worker's events on the worker's own thread, in order, as a console has no UI
        /// thread to post them to.
        /// </summary>
        class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                // ReportProgress therefore returns only after the handler has printed, and
                // completion comes after every progress report, so count is final when done is
                // set.
                d(state);
            }
        }

        /// <summary>
        /// RegistryExample [pattern file]: Scan with a pattern file, else ScanAll. Ctrl+C cancels.
        /// </summary>
        static void Main(string[] args)
        {
            RegistryScanner scanner = args.Length > 0 ? new RegistryScanner(args[0]) : new RegistryScanner();
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            int count = 0;
            ManualResetEvent done = new ManualResetEvent(false);

            worker.DoWork += (sender, e) =>
            {
                if (args.Length > 0)
                {
                    scanner.Scan(worker, e);
                }
                else
                {
                    scanner.ScanAll(worker, e);
                }
            };
            worker.ProgressChanged += (sender, e) =>
            {
                RegistryScannerStatus status = (RegistryScannerStatus)e.UserState;
                if (status.match)
                {
                    count++;
                    Console.WriteLine("{0}\t{1}", status.path, status.value);
                }
            };
            worker.RunWorkerCompleted += (sender, e) => done.Set();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Keeping the process alive lets the scan notice the cancellation, finish, and
                // print the count.
                e.Cancel = true;
                worker.CancelAsync();
            };

            // This must come before RunWorkerAsync, because the worker captures the current
            // context when it starts.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            worker.RunWorkerAsync();
            done.WaitOne();
            Console.WriteLine("{0} matches", count);
        }
    }
}
