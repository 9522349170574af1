// Stands in for the maker's QuabeNix library: its threading helpers.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.Threading
{
    public static class Tasks
    {
        private static readonly ConditionalWeakTable<Task, Action> Cancellations = new ConditionalWeakTable<Task, Action>();

        /// <summary>
        /// Runs <paramref name="function"/> in the background; the task that it returns can be
        /// cancelled, which ends it at once while the function runs on unheeded
        /// </summary>
        public static Task<T> Run<T>(Func<T> function, bool longRunning)
        {
            var source = new TaskCompletionSource<T>();
            Cancellations.Add(source.Task, () => source.TrySetCanceled());
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        source.TrySetResult(function());
                    }
                    catch (Exception error)
                    {
                        source.TrySetException(error);
                    }
                },
                longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None);
            return source.Task;
        }

        public static void Cancel(this Task task)
        {
            if (Cancellations.TryGetValue(task, out var cancel))
            {
                cancel();
            }
        }
    }

    public static class Threads
    {
        /// <summary>
        /// True once <paramref name="condition"/> holds, false when <paramref name="timeout"/> passes first
        /// </summary>
        public static bool WaitFor(TimeSpan timeout, Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed >= timeout)
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }
    }
}
