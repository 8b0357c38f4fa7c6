/*
 * Declares an untyped async enumerable and a covariant typed one whose enumerator yields items of
 * type T.
 */
using System.Threading;

namespace Dasync.Collections
{
    public interface IAsyncEnumerable
    {
        IAsyncEnumerator GetAsyncEnumerator(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Supports a simple iteration over a generic collection.
    /// </summary>
    /// <typeparam name="T">The type of objects to enumerate.</typeparam>
    public interface IAsyncEnumerable<out T> : IAsyncEnumerable
    {
        /// <summary>
        /// Uses new to hide the untyped method with a typed return; the cancellation token defaults
        /// to none in both.
        /// </summary>
        new IAsyncEnumerator<T> GetAsyncEnumerator(
            CancellationToken cancellationToken = default);
    }
}
