/*
 * Holds diagnostics for one streaming app, with child records for its view models and one for its
 * ecospace wrapper, and runs a timer that prunes stale apps and wrappers. StreamingAppPruner sets
 * its interval to half the configured removal time. On each tick it stops the timer, takes a lock
 * on itself, calls StreamingAppInstance.PruneApps and then
 * TurnKeyEcoSpaceCreator.Singleton.CleanStaleWrappers, and starts the timer again.
 */
using System;
using System.Collections.Generic;
using TurnKeyEcoSpaceWithModelFromServer;

namespace StreamingApp
{
	public class StreamingAppRuntimeInformation : Eco.Services.EcoRuntimeInformation
	{
		public List<StreamingViewModelRuntimeInformation> StreamingViewModelRuntimeInformation = new List<StreamingViewModelRuntimeInformation>();
		public string Usersessioncombo;
		public int ViewModels;
		public string ModelChecksum;
		public string asyncErrors;
		public string vmLocks;
		public string vmQueues;
		public DateTime LastAsyncLoop;
		public int messagesInQue;
		public int UsingWrapperNumber;
		public string CodeDressStatus;
		public string CodeDressInfo;
		public string CodeDressChanged;
		public string CreationTime;
		public string SignalRClients;
		public string SignalRStatus;
		public TurnKeyEcoSpaceWrapperRuntimeInformation TurnKeyEcoSpaceWrapperRuntimeInformation;
		#region IDisposable Support
		private bool disposedValue = false; // To detect redundant calls

		protected override void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				// The wrapper record is disposed even when disposing is false, unlike the view
				// model records below.
				this.TurnKeyEcoSpaceWrapperRuntimeInformation?.Dispose();
				if (disposing)
				{
					if (StreamingViewModelRuntimeInformation != null)
					{
						foreach (var t in StreamingViewModelRuntimeInformation)
							t?.Dispose();
						// Cleared before being nulled, so any other holder of this list reference
						// sees it empty.
						StreamingViewModelRuntimeInformation.Clear();
						StreamingViewModelRuntimeInformation = null;
					}
				}
				disposedValue = true;
			}
		}
		#endregion

	}

	class StreamingAppPruner
	{
		/// <summary>
		/// Timer intervals are in milliseconds; this default is replaced as soon as a pruner is
		/// constructed.
		/// </summary>
		public static int IntervalForServerSidePruning = 300;
		System.Timers.Timer _timerForServerSidePruning = new System.Timers.Timer();

		public StreamingAppPruner()
		{
			// Example: a removal setting of 20 minutes gives 10 minutes, which is 600000 ms,
			// stored in the shared static field.
			StreamingAppPruner.IntervalForServerSidePruning =(int) TimeSpan.FromMinutes(TurnkeySettingFromFile.TurnKeySetting_RemoveTurnkeyAppAfterMinutes / 2d).TotalMilliseconds;
			_timerForServerSidePruning.Interval = IntervalForServerSidePruning;
			_timerForServerSidePruning.Elapsed += (s, e) =>
			{
				// The timer is stopped while a pass runs so passes cannot overlap. It restarts
				// after each pass, also one that throws, but if TryEnter fails within 1 ms the
				// timer stays stopped.
				_timerForServerSidePruning.Stop();
				// Rereading the static here lets a changed IntervalForServerSidePruning take
				// effect from the next pass.
				_timerForServerSidePruning.Interval = IntervalForServerSidePruning;
				if (System.Threading.Monitor.TryEnter(this,1))
				{
					try
					{
						// Apps are pruned first, then stale wrappers are cleaned, in the same
						// locked pass.
						StreamingAppInstance.PruneApps();
						TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.CleanStaleWrappers();
					}
					finally
					{
						System.Threading.Monitor.Exit(this);
						_timerForServerSidePruning.Start();
					}
				}
			};
			_timerForServerSidePruning.Interval = IntervalForServerSidePruning;
			_timerForServerSidePruning.Start();
		}
	}
}
