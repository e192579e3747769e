/*
 * Runs a callback once, dueTime milliseconds later, unless it is cancelled first. The continuation
 * skips cancelled or faulted delays and runs inline where the delay completes. Dispose only calls
 * Cancel, which is how the manager stops a pending rollover.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessIntelligenceDesktopRecorder
{
	delegate void TaskTimerCallback(object state);
	sealed class TaskSchedulerTimer : CancellationTokenSource, IDisposable
	{
		internal TaskSchedulerTimer(TaskTimerCallback callback, object state, int dueTime, int period)
		{
			Task.Delay(dueTime, Token).ContinueWith((t, s) =>
			{
				var callbackAndState = (Tuple<TaskTimerCallback, object>)s;
				callbackAndState.Item1(callbackAndState.Item2);
			}, Tuple.Create(callback, state),
				CancellationToken.None,
				TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
		}

		public new void Dispose()
		{
			Cancel();
		}
	}
}
