using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TACResources
{
    public static class TaskHelper
    {
        /// <summary>
        /// Runs the work, then calls done with its exception or null. When async, the work runs on the
        /// thread pool and done on the UI thread (the application's dispatcher); otherwise both run inline.
        /// </summary>
        public static void RunAsync(Action work, Action<Exception> done, bool async)
        {
            if (async)
                RunInBackground(work, done);
            else
                done(Run(work));
        }

        private static void RunInBackground(Action work, Action<Exception> done)
        {
            // Read on the calling thread; without an application, done runs on the pool thread.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            Task.Run(() =>
            {
                Exception error = Run(work);
                if (dispatcher == null)
                    done(error);
                else
                    dispatcher.BeginInvoke(() => done(error));
            });
        }

        /// <summary>
        /// Exceptions come back as values, so done is always called exactly once.
        /// </summary>
        private static Exception Run(Action work)
        {
            try
            {
                work();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
