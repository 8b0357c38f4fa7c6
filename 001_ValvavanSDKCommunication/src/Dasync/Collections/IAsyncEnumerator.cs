/*
 * Declares stepping by awaiting MoveNextAsync and reading Current; the typed version hides the
 * object-typed Current and supports both disposal kinds.
 */
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public interface IAsyncEnumerator : System.IDisposable, IAsyncDisposable
    {
        object Current { get; }
        ValueTask<bool> MoveNextAsync();
    }

    public interface IAsyncEnumerator<out T> : IAsyncEnumerator
    {
        new T Current { get; }
    }
}
