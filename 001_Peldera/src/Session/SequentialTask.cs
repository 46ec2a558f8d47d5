/*
 * Base for device tasks that run a series of numbered steps, each confirmed by the device echoing
 * a tagged value back. Start and Resume pick a fresh random tag, subscribe to device events and
 * arm a one-shot timeout; subclasses send steps with TxStep and advance in Step when a matching
 * echo arrives, which also restarts the timeout. Completion, timeout, suspension and cancellation
 * all unsubscribe and drop the timer, and completion or timeout also hands the task back to the
 * device executor. _timerLock serializes timer changes against the timer's elapsed callback.
 */
using System;
using System.Timers;

using static Peldera.Session.Executor;

namespace Peldera.Session
{
	/// <summary>
	/// Base for device tasks that perform a sequence of steps.
	/// </summary>
	public class SequentialTask : DeviceClientObservable, ITask, IDisposable
	{
		public const string LoggingCategory = "ZOSequentialTask";

		protected static Random _random = new Random();

		protected double _priority;
		protected uint _order;
		protected TaskState _state;

		protected IDevice _device;
		/// <summary>
		/// In seconds; only read when a timer is created, so changes after the first StartTimer of
		/// a run take effect after the next RedLight.
		/// </summary>
		protected double _timeout;
		protected Timer _timer;
		/// <summary>
		/// Random tag in the upper 24 bits with the low byte left zero for the step number.
		/// </summary>
		protected uint _unique;
		protected readonly object _timerLock = new object();

		public double priority { get { return _priority; } set { _priority = value; } }
		public uint order { get { return _order; } set { _order = value; } }
		/// <summary>
		/// Task state.
		/// </summary>
		public TaskState state { get { return _state; } set { _state = value; } }

		#region IDisposable Implementation

		/// <summary>
		/// True if instance was disposed of, false otherwise.
		/// </summary>
		internal bool disposed;

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes of the resources (other than memory) used.
		/// </summary>
		/// <param name="disposing">
		/// True to release both managed and unmanaged resources;
		/// False to release only unmanaged resources.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				if (null != _timer) _timer.Dispose();
			}

			disposed = true;
		}
		#endregion

		protected SequentialTask(IDevice device)
		{
			_device = device;
			_timeout = 10.0;
		}

		protected void StartTimer()
		{
			Logging.Debug(
				SequentialTask.LoggingCategory,
				string.Format("{0} start timer {1}", GetType().Name, _timeout)
				);
			lock (_timerLock)
			{
				if (null == _timer)
				{
					// Interval is in milliseconds, so the default 10 seconds gives 10000.
					_timer = new Timer(_timeout * 1000.0);
					_timer.Elapsed += new ElapsedEventHandler(SequenceTimedOut);
				}
				// Disabling before enabling restarts the countdown from zero; AutoReset false
				// makes the timer fire at most once per arming.
				_timer.Enabled = false;
				_timer.AutoReset = false;
				_timer.Enabled = true;
			}
		}

		void GreenLight()
		{
			// For example, Next returning 5 gives 0x500; TxStep(3) then sends 0x503.
			_unique = unchecked((uint)(_random.Next(0, 1 << 24) << 8));
			_device.observable.AddObserver(this);
			StartTimer();
		}

		void RedLight()
		{
			lock (_timerLock)
			{
				if (null != _timer)
				{
					_timer.Enabled = false;
					_timer.Dispose();
					// Nulling the timer makes any later echo or stale elapse for this run be
					// ignored.
					_timer = null;
				}
				_device.observable.RemoveObserver(this);
			}
		}

		protected virtual void Begin()
		{
		}

		public void Start()
		{
			Logging.Debug(SequentialTask.LoggingCategory, string.Format("{0} starting", GetType().Name));
			GreenLight();
			Begin();
		}

		protected virtual void TimedOut()
		{
		}

		void SequenceTimedOut(object source, ElapsedEventArgs e)
		{
			lock (_timerLock)
			{
				// An elapse from a dropped or since restarted timer is stale and ignored.
				if (source != _timer || _timer.Enabled)
					return;
				Logging.Log(
					SequentialTask.LoggingCategory, Logging.Level.Warning,
					string.Format("{0} sequence timed out", GetType().Name));
				// Runs under the lock, so an echo arriving concurrently cannot restart the timer
				// between the timeout and the hand-off.
				RedLight();
				TimedOut();
				_device.executor.Completed(this);
			}
		}

		protected void Completed()
		{
			Logging.Debug(
				SequentialTask.LoggingCategory, string.Format("{0} completing", GetType().Name));
			RedLight();
			_device.executor.Completed(this);
		}

		public virtual void Suspending()
		{
		}

		public void Suspend()
		{
			Logging.Debug(SequentialTask.LoggingCategory, string.Format("{0} suspend", GetType().Name));
			RedLight();
		}

		protected virtual void Restart()
		{
		}

		public void Resume()
		{
			Logging.Debug(SequentialTask.LoggingCategory, string.Format("{0} resuming", GetType().Name));
			GreenLight();
			Restart();
		}

		public virtual void Cancel()
		{
			Logging.Debug(SequentialTask.LoggingCategory, string.Format("{0} canceling", GetType().Name));
			RedLight();
		}

		protected virtual void Step(byte step)
		{
		}

		public override void DeviceEcho(IDevice device, uint value)
		{
			Logging.Debug(
				SequentialTask.LoggingCategory,
				string.Format("{0} device echo {1}", GetType().Name, value));
			if (TaskState.Ready == state)
			{
				// Masking off the low byte compares only the tag: an echo of 0x503 with tag 0x500
				// matches and calls Step(3), while echoes from an earlier run carry a different
				// tag and are dropped.
				if (_unique == (value & unchecked((uint)~0xff)))
				{
					lock (_timerLock)
					{
						// The task was stopped after the echo was checked, so the step is ignored.
						if (null == _timer)
							return;
						// Re-arms the timeout before the step runs, so each step gets a full
						// timeout period; the lock is re-entrant, so StartTimer can take it again
						// here.
						StartTimer();
						Step((byte)value);
					}
				}
				else
				{
					Logging.Debug(
						SequentialTask.LoggingCategory,
						string.Format("{0} unexpected device echo", GetType().Name)
						);
				}
			}
		}

		protected void TxStep(byte step)
		{
			Logging.Debug(SequentialTask.LoggingCategory, string.Format("{0} tx step {1}", GetType().Name, step));
			// ORs the step number into the tag's empty low byte; the device is expected to echo
			// this value back to trigger the next Step.
			_device.TxEcho(unchecked(_unique | step));
		}
	}
}
