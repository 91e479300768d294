/*
 * Lets callers attach a callback to a backend task and always receive an EconomyResult. A null,
 * faulted or cancelled task becomes a failed result rather than an exception.
 */
using System;
using System.Threading.Tasks;

namespace Tellatia.Economy
{
    /// <summary>
    /// Branches from <see cref="IEconomyBackend"/>'s tasks kindly.
    /// </summary>
    public static class EconomyTaskExtensions
    {
        /// <summary>Runs <paramref name="done"/> with the call's answer when it ends.</summary>
        public static void Then(this Task<EconomyResult> task, Action<EconomyResult> done)
        {
            if (task == null) { if (done != null) done(EconomyResult.Fail(EconomyError.Internal, "no task")); return; }
            // A finished task calls back at once on the caller's thread. Otherwise the
            // continuation runs synchronously on whichever thread completes the task.
            if (task.IsCompleted) { if (done != null) done(Unwrap(task)); return; }
            task.ContinueWith(t => { if (done != null) done(Unwrap(t)); }, TaskContinuationOptions.ExecuteSynchronously);
        }

        private static EconomyResult Unwrap(Task<EconomyResult> t)
        {
            return t.Status != TaskStatus.RanToCompletion
                ? EconomyResult.Fail(EconomyError.Unavailable,
                    t.Exception != null ? t.Exception.GetBaseException().Message : "cancelled")
                : t.Result;
        }
    }
}
