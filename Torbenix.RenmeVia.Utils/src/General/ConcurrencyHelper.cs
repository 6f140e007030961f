using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torbenix.RenmeVia.Utils.General
{
    /// <summary>
    /// Collection of utility methods.
    /// </summary>
    public class ConcurrencyHelper
    {
        /// <summary>
        /// Polls a function returning a boolean result until it returns true or a timeout has occured.
        /// </summary>
        /// <param name="pollingTimeMs">Desired polling time in milliseconds.</param>
        /// <param name="pollingTimeoutMs">Desired waiting time in milliseconds; after this time the waiting is cancelled.</param>
        /// <param name="checkCondition">The single-call evaluator function (to be polled).</param>
        public static void CheckAndWaitForCondition(int pollingTimeMs, int pollingTimeoutMs, Func<bool> checkCondition)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(pollingTimeoutMs))
            {
                // When the timeout ends, Wait throws OperationCanceledException. Callers must
                // catch it to tell a timeout apart from success.
                CheckConditionChangedWithDelay(pollingTimeMs, cancellationTokenSource.Token, checkCondition).Wait(cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Background task to poll for boolean changed.
        /// </summary>
        /// <param name="pollingTimeMs">Desired polling time in milliseconds.</param>
        /// <param name="cancellationToken">Cancellation token to eventually terminate poll job.</param>
        /// <param name="checkCondition">The inner expression to be evaluated.</param>
        /// <returns>The polling task.</returns>
        private static async Task CheckConditionChangedWithDelay(int pollingTimeMs, CancellationToken cancellationToken, Func<bool> checkCondition)
        {
            bool conditionMet = false;

            while (!cancellationToken.IsCancellationRequested && !conditionMet)
            {
                // The first check happens only after one delay, so a condition that is already
                // true still costs pollingTimeMs.
                await Task.Delay(pollingTimeMs, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                conditionMet = checkCondition();
            }
        }
    }
}
