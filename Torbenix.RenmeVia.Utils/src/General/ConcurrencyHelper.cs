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
            using (var cancellationtokenSource = new CancellationTokenSource(pollingTimeoutMs))
            {
                // When the timeout ends, Wait throws OperationCanceledException. Callers must
                // catch it to tell a timeout apart from success.
                CheckConditionChangedWithDelay(pollingTimeMs, cancellationtokenSource.Token, checkCondition).Wait(cancellationtokenSource.Token);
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
            bool doneImageConversion = false;

            while (!cancellationToken.IsCancellationRequested && !doneImageConversion)
            {
                // The first check happens only after one delay, so a condition that is already
                // true still costs pollingTimeMs.
                await Task.Delay(pollingTimeMs, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                doneImageConversion = checkCondition();
            }
        }
    }
}
