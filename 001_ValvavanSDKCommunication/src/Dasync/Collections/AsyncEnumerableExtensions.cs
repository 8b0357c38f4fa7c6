/*
 * Select, ToArrayAsync and ForEachAsync over an async sequence.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class AsyncEnumerableExtensions
    {
        public static IAsyncEnumerable<TResult> Select<TSource, TResult>(this IAsyncEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            return new AsyncEnumerable<TResult>(async yield =>
            {
                await source.ForEachAsync(item => yield.ReturnAsync(selector(item)), yield.CancellationToken).ConfigureAwait(false);
            });
        }

        public static async Task<T[]> ToArrayAsync<T>(this IAsyncEnumerable<T> source, CancellationToken cancellationToken = default)
        {
            var list = new List<T>();
            await source.ForEachAsync(item => list.Add(item), cancellationToken).ConfigureAwait(false);
            return list.ToArray();
        }

        public static Task ForEachAsync<T>(this IAsyncEnumerable<T> source, Action<T> action, CancellationToken cancellationToken = default)
        {
            return source.ForEachAsync(item =>
            {
                action(item);
                return Task.CompletedTask;
            }, cancellationToken);
        }

        public static async Task ForEachAsync<T>(this IAsyncEnumerable<T> source, Func<T, Task> action, CancellationToken cancellationToken = default)
        {
            var enumerator = source.GetAsyncEnumerator(cancellationToken);
            try
            {
                while (await enumerator.MoveNextAsync().ConfigureAwait(false))
                    await action(enumerator.Current).ConfigureAwait(false);
            }
            finally
            {
                await enumerator.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
