using System;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.Logging;

namespace Valvavan.SDK.Communication.Utils
{
    public static class InvokeUtils
    {
        /// <summary>
        /// Invokes every subscriber of the event; an exception thrown by a subscriber is logged and not passed on.
        /// </summary>
        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args, Logger log)
        {
            if (handler == null)
                return;

            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception ex)
                {
                    log?.WriteLine(ex, LogErrorSeverity.Error);
                }
            }
        }

        public static void SafeInvoke(this EventHandler handler, object sender, EventArgs args, Logger log)
        {
            if (handler == null)
                return;

            foreach (EventHandler subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception ex)
                {
                    log?.WriteLine(ex, LogErrorSeverity.Error);
                }
            }
        }

        public static Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            return task.TimeoutAfter(millisecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Completes with the task, or throws <see cref="TimeoutException"/> when it does not complete in time.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var completed = await Task.WhenAny(task, Task.Delay(millisecondsTimeout, timeoutCts.Token)).ConfigureAwait(false);
                if (completed != task)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }
                timeoutCts.Cancel();
                await task.ConfigureAwait(false);
            }
        }

        public static Task<T> TimeoutAfter<T>(this Task<T> task, int millisecondsTimeout)
        {
            return task.TimeoutAfter(millisecondsTimeout, CancellationToken.None);
        }

        public static async Task<T> TimeoutAfter<T>(this Task<T> task, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            await ((Task)task).TimeoutAfter(millisecondsTimeout, cancellationToken).ConfigureAwait(false);
            return task.Result;
        }
    }
}
