/*
 * An async sequence written as a producer function that hands each item on with
 * yield.ReturnAsync(item) and waits there until the consumer asks for the next one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public sealed class AsyncEnumerable<T> : IAsyncEnumerable<T>
    {
        private readonly Func<AsyncEnumerator<T>.Yield, Task> _enumerationFunction;

        public AsyncEnumerable(Func<AsyncEnumerator<T>.Yield, Task> enumerationFunction)
        {
            _enumerationFunction = enumerationFunction;
        }

        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            return new AsyncEnumerator<T>(_enumerationFunction, cancellationToken);
        }

        IAsyncEnumerator IAsyncEnumerable.GetAsyncEnumerator(CancellationToken cancellationToken)
        {
            return GetAsyncEnumerator(cancellationToken);
        }
    }

    public sealed class AsyncEnumerator<T> : IAsyncEnumerator<T>
    {
        public sealed class Yield
        {
            private readonly AsyncEnumerator<T> _enumerator;

            internal Yield(AsyncEnumerator<T> enumerator)
            {
                _enumerator = enumerator;
            }

            public CancellationToken CancellationToken => _enumerator._cancellationToken;

            /// <summary>Hands the item to the consumer and completes when the consumer asks for the next one.</summary>
            public Task ReturnAsync(T item)
            {
                return _enumerator.OnReturn(item);
            }
        }

        private readonly Func<Yield, Task> _enumerationFunction;
        private readonly CancellationToken _cancellationToken;
        private Task _producer;
        private TaskCompletionSource<bool> _moveNext;
        private TaskCompletionSource<bool> _resume;

        public AsyncEnumerator(Func<Yield, Task> enumerationFunction, CancellationToken cancellationToken = default)
        {
            _enumerationFunction = enumerationFunction;
            _cancellationToken = cancellationToken;
        }

        public T Current { get; private set; }

        object IAsyncEnumerator.Current => Current;

        public ValueTask<bool> MoveNextAsync()
        {
            _cancellationToken.ThrowIfCancellationRequested();
            if (_producer != null && _producer.IsCompleted)
                return new ValueTask<bool>(false);

            var moveNext = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _moveNext = moveNext;

            if (_producer == null)
                _producer = Task.Run(() => _enumerationFunction(new Yield(this))).ContinueWith(OnProducerCompleted, TaskScheduler.Default);
            else
                _resume.TrySetResult(true);

            return new ValueTask<bool>(moveNext.Task);
        }

        private Task OnReturn(T item)
        {
            Current = item;
            _resume = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var resume = _resume;
            _moveNext.TrySetResult(true);
            return resume.Task;
        }

        private void OnProducerCompleted(Task producer)
        {
            if (producer.IsFaulted)
                _moveNext.TrySetException(producer.Exception.InnerExceptions);
            else if (producer.IsCanceled)
                _moveNext.TrySetCanceled();
            else
                _moveNext.TrySetResult(false);
        }

        public ValueTask DisposeAsync()
        {
            // A producer waiting in ReturnAsync is ended instead of left waiting
            _resume?.TrySetCanceled();
            return default;
        }

        public void Dispose()
        {
            DisposeAsync();
        }
    }
}
