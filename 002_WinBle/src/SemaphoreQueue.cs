using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace WinBle
{
    /// <summary>
    /// Simple queue that guarantees that all requests will process in the same order.
    /// It means that if request A comes before request B, A will start executing before B.
    /// </summary>
    internal class SemaphoreQueue
    {
        private readonly ConcurrentQueue<TaskCompletionSource<bool>> _queue = new ConcurrentQueue<TaskCompletionSource<bool>>();
        private readonly SemaphoreSlim _semaphore;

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
            WaitAsync().Wait();
        }

        public Task WaitAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            _queue.Enqueue(tcs);

            _semaphore.WaitAsync().ContinueWith(t =>
            {
                if (_queue.TryDequeue(out TaskCompletionSource<bool> tcs2))
                {
                    tcs2.SetResult(true);
                }
            });

            return tcs.Task;
        }

        public void Release()
        {
            _semaphore.Release();
        }
    }
}
