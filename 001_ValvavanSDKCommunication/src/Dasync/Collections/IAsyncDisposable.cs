/*
 * Declares asynchronous disposal that returns a ValueTask.
 */
namespace Dasync.Collections
{
    public interface IAsyncDisposable
    {
        System.Threading.Tasks.ValueTask DisposeAsync();
    }
}
