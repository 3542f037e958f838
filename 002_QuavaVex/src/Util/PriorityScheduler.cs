/*
 * Runs tasks on dedicated background threads of a chosen priority, one thread per scheduler.
 * CreateScheduler keeps one scheduler per thread name in a static map, so the named properties and
 * repeated calls share instances. Queued tasks go into a blocking collection that the worker
 * thread drains in arrival order. Inline execution is refused, so every task runs on that worker
 * thread.
 */
using NLog;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaVex.Util
{
	/// <summary>
	/// Define a priority for a task so its thread has the priority set.
	/// Priority can be set to one of the following values of ThreadPriority enumeration:
	/// Lowest, BelowNormal, Normal, AboveNormal, Highest (in increasing order)
	/// </summary>
	public class PriorityScheduler : TaskScheduler
	{
		private static Logger _logger = LogManager.GetLogger("PriorityScheduler");

		static Dictionary<string, PriorityScheduler> _allSchedulers = new Dictionary<string, PriorityScheduler>();

		/// <summary>
		/// A name already in the map returns the existing scheduler unchanged, so the priority
		/// passed here is ignored on reuse. For example, asking for "CYVINIX_Backup" at Highest still
		/// returns the BelowNormal scheduler.
		/// </summary>
		public static PriorityScheduler CreateScheduler(ThreadPriority priority,
								string threadName)
		{
			// Only names are compared. Queueing onto the thread you are on and then waiting for
			// the result would block, because the worker runs one task at a time.
			if (threadName == Thread.CurrentThread.Name)
			{
				_logger.Error("Attempting to schedule a task on parent thread.  This can possibly cause a deadlock.");
			}
			PriorityScheduler scheduler;
			lock (_allSchedulers)
			if (!_allSchedulers.TryGetValue(threadName, out scheduler))
			{
				_allSchedulers[threadName] = scheduler = new PriorityScheduler(priority, threadName);
				_logger.Info("PriorityScheduler.CreateScheduler new scheduler created.  Name: {0}  Priority: {1}", threadName, priority);
			}
			else
			{
				_logger.Info("PriorityScheduler.CreateScheduler scheduler reused.  Name: {0}", threadName);
			}
			return scheduler;
		}

		public static PriorityScheduler AboveNormal
		{
			get
			{
				return CreateScheduler(ThreadPriority.AboveNormal, "__CYVINIX_AboveNormal");
			}
		}

		public static PriorityScheduler BelowNormal
		{
			get
			{
				return CreateScheduler(ThreadPriority.BelowNormal, "__CYVINIX_BelowNormal");
			}
		}

		public static PriorityScheduler Lowest
		{
			get
			{
				return CreateScheduler(ThreadPriority.Lowest, "__CYVINIX_Lowest");
			}
		}

		public static PriorityScheduler Backup
		{
			get
			{
				// Uses the same priority as BelowNormal but a different name, so it gets its own
				// worker thread and queue.
				return CreateScheduler(ThreadPriority.BelowNormal, "CYVINIX_Backup");
			}
		}

		private BlockingCollection<Task> _collection = new BlockingCollection<Task>();
		private readonly Thread _workerThread;

		public PriorityScheduler(ThreadPriority priority, string threadName = "PriorityScheduler")
		{
			_workerThread = new Thread(WorkConsumer);
			_workerThread.Name = threadName;
			_workerThread.IsBackground = true;
			_workerThread.Priority = priority;
			_workerThread.Start();
		}

		/// <summary>
		/// Blocks on the consuming enumerable until tasks arrive and runs each one to completion
		/// before taking the next, so a long task delays every later task on this scheduler.
		/// </summary>
		private void WorkConsumer()
		{
			bool runningTask = false;
			foreach (var task in _collection.GetConsumingEnumerable())
			{
				runningTask = true;
				if (!TryExecuteTask(task))
				{
					_logger.Error("PriorityScheduler.WorkConsumer error TryExecuteTask failure on task hash: {0}", task?.GetHashCode().ToString() ?? "null");
				}
			}
			if (!runningTask)
			{
				Thread.Sleep(50);		// yield to a possible (future) sleeping thread
			}
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			return _collection;
		}

		protected override void QueueTask(Task task)
		{
			_collection.Add(task);
		}

		/// <summary>
		/// Returning false keeps tasks off the calling thread even when that thread waits on them,
		/// so they run at the worker's priority.
		/// </summary>
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			return false;
		}
	}
}
