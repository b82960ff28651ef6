/*
 * Runs a function on a dispatcher's thread and returns its result. On that thread it calls the
 * function directly; from any other thread it queues the call with BeginInvoke and blocks until it
 * finishes.
 */
using System;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace TelmeVik.Util
{
    internal static class Extensions
    {
        public static T Invoke<T>(this Dispatcher dispatcher, Func<T> func)
        {
            if (dispatcher.CheckAccess())
            {
                return func();
            }
            else
            {
                var threadCallTcs = new TaskCompletionSource<T>();
                dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        var result = func();
                        threadCallTcs.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        // Storing the exception in the task lets GetResult rethrow it on the
                        // waiting thread.
                        threadCallTcs.SetException(ex);
                    }
                }
                );

                return threadCallTcs.Task.GetAwaiter().GetResult();
            }
        }
    }
}
