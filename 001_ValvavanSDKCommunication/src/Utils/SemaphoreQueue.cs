/*
 * Wraps a SemaphoreSlim so that waiters are released in the order they called WaitAsync. Each call
 * queues its own TaskCompletionSource and starts a semaphore wait. Whenever any of those waits is
 * granted, its continuation completes the oldest queued source, not necessarily the one from the
 * same call. Release returns one slot, as with a plain semaphore.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Utils
{
    public class SemaphoreQueue
    {
        private readonly SemaphoreSlim _semaphore;
        private readonly ConcurrentQueue<TaskCompletionSource<bool>> _queue = new ConcurrentQueue<TaskCompletionSource<bool>>();

        public SemaphoreQueue(int initialCount)
        {
            _semaphore = new SemaphoreSlim(initialCount);
        }

        public SemaphoreQueue(int initialCount, int maxCount)
        {
            _semaphore = new SemaphoreSlim(initialCount, maxCount);
        }

        public void Wait()
        {
            // Blocks the calling thread until this caller's turn comes.
            WaitAsync().Wait();
        }

        public Task WaitAsync()
        {
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            _queue.Enqueue(taskCompletionSource);
            _semaphore.WaitAsync().ContinueWith(t =>
            {
                // Dequeuing the head, not this call's own source, is what gives first-in,
                // first-out release.
                if (_queue.TryDequeue(out TaskCompletionSource<bool> tcs))
                {
                    tcs.SetResult(true);
                }
            });

            return taskCompletionSource.Task;
        }

        public void Release()
        {
            _semaphore.Release();
        }
    }
}
