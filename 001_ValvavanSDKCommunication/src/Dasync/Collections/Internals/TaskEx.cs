/*
 * Wraps Task.FromException and keeps shared, already completed tasks for true, false and no
 * result, so callers reuse them.
 */
using System.Threading.Tasks;

namespace Dasync.Collections.Internals
{
    internal static class TaskEx
    {
        public static Task<T> FromException<T>(System.Exception ex)
        {
            return Task.FromException<T>(ex);
        }

        public static readonly Task<bool> True = Task.FromResult(true);
        public static readonly Task<bool> False = Task.FromResult(false);
        public static readonly Task Completed = Task.CompletedTask;
    }
}
