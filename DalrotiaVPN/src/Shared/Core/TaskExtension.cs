using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotia.VPN.Shared.Core
{
    public static class TaskExtension
    {
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
            {
                // The delay is linked to the token so it can be stopped once the task wins the
                // race.
                if (task == await Task.WhenAny(task, Task.Delay(timeout, cancellationTokenSource.Token)))
                {
                    cancellationTokenSource.Cancel(); // to cancel the Delay, avoiding a memory leak in a rare case
                    // Awaiting the finished task rethrows its exception or cancellation instead of
                    // hiding it.
                    TResult result = await task; // very important in order to propagate exceptions
                    return result;
                }
                else
                {
                    // The timed-out task is not cancelled and may still complete later.
                    throw new TimeoutException($"The operation has timed out after {timeout}.");
                }
            }
        }
    }
}
