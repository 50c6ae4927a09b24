/*
 * Runs a delegate on a new thread with a single-threaded apartment and blocks the caller until the
 * thread finishes. Any exception thrown by the delegate is caught on the worker thread and thrown
 * again on the calling thread.
 */
using System;
using System.Threading;

namespace Pilot.Xps.Domain.Tools
{
    class ThreadExtensions
    {
        public static T RunInStaThreadWithResult<T>(Func<T> function)
        {
            T result = default(T);
            Exception exception = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = function();
                }
                catch (Exception e)
                {
                    exception = e;
                }
            })
            {
                // As a background thread, the worker does not keep the process running on its own.
                IsBackground = true
            };

            // WPF objects require an STA thread, and the apartment state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The caller waits at most 300000 ms, which is five minutes.
            thread.Join(300000);

            // Throwing the captured exception here passes the failure to the caller instead of
            // leaving it unhandled on the worker thread.
            if (exception != null)
                throw exception;

            return result;
        }

        public static void RunInStaThread<T>(Action action)
        {
            Exception exception = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    exception = e;
                }
            })
            {
                IsBackground = true
            };

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join(300000);

            if (exception != null)
                throw exception;
        }
    }
}
