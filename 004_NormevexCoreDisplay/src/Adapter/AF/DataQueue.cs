/*
 * Runs queued, unstarted tasks one at a time on a single long-running consumer that Start
 * launches, and records each task's processing time and the processed count in Diagnostics under
 * keys prefixed by the data type. Add caps the backlog by dropping a queued task, and a dropped
 * task never runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
	public class DataQueue : IClientService
	{
		private readonly string                               dataType;
		private readonly int                                  max;
		private readonly BlockingCollection <Task> collectionQueue = new BlockingCollection <Task>();

		public DataQueue(string dataTypeToProcess, int maxSnapshots)
		{
			dataType = dataTypeToProcess;
			max      = maxSnapshots;
		}

		public void Start()
		{
			Task.Factory.StartLongRunning(ProcessData);
		}

		public int Count => collectionQueue.Count;

		public bool Add(Task dataTask)
		{
			// Once the count exceeds max, one task is taken and discarded, waiting at most 1 ms;
			// the default backing queue is FIFO, so this is the oldest task.
			if (collectionQueue.Count > max)
			{
				Task task;
				collectionQueue.TryTake(out task, 1);
				Diagnostics.IncrementResetMapBy(dataType + " SnapshotsRemoved");
			}

			return collectionQueue.TryAdd(dataTask);
		}

		private void ProcessData()
		{
			foreach (var snapshotTask in collectionQueue.GetConsumingEnumerable())
			{
				try
				{
					Diagnostics.AppendMinMaxAverage(dataType + " Processing Time (s)", Log.It(LogAt.Info, dataType + " Overall Snapshot", () =>
							{
								// An exception from the task is logged and the loop goes on to the
								// next task.
								snapshotTask.RunSynchronously();
							}
						)
						.TotalMilliseconds      / 1000d);
					Diagnostics.IncrementResetMapBy(dataType + " Snapshots Processed");
				}
				catch (Exception e)
				{
					e.Log($"Failed to process data: {dataType}");
				}
			}
		}
	}
}
