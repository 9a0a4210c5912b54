using System;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Extension methods for better Task handling and cancellation support.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Awaits the provided task but returns early if the provided cancellation token is triggered.
        /// Note: this will NOT cancel the underlying task (most APIs don't support that generically), but it will
        /// stop waiting and return a cancellation so the caller can abort and handle the situation.
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The registration is disposed when the wait ends, so the callback does not hold the
            // completion source after that. TrySetResult tolerates firing more than once.
            using (token.Register(s => ((TaskCompletionSource<object>)s).TrySetResult(null), tcs))
            {
                var completed = await Task.WhenAny(task, tcs.Task).ConfigureAwait(false);
                if (completed == task)
                {
                    // task finished first
                    return await task.ConfigureAwait(false);
                }

                // else the cancellation token fired first
                throw new OperationCanceledException(token);
            }
        }

        public static async Task WithCancellation(this Task task, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (token.Register(s => ((TaskCompletionSource<object>)s).TrySetResult(null), tcs))
            {
                var completed = await Task.WhenAny(task, tcs.Task).ConfigureAwait(false);
                if (completed == task)
                {
                    // ensure continuation happens
                    await task.ConfigureAwait(false);
                    return;
                }

                throw new OperationCanceledException(token);
            }
        }
    }
}
