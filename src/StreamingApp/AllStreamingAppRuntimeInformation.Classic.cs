/*
 * Gathers runtime diagnostics for all streaming apps: a list of per-app records, the latest assets
 * extraction log kept in a static field, and static properties that read and write pruning
 * settings stored on StreamingAppInstance and StreamingAppPruner. Disposing it disposes each
 * per-app record and then drops the list.
 */
using System;
using System.Collections.Generic;
using TurnKeyEcoSpaceWithModelFromServer;

namespace StreamingApp
{
	public class EnableVisibleInfo
	{
		public bool Enable { get; set; }
		public bool Visible { get; set; }
	}

	public class AllStreamingAppRuntimeInformation : Eco.Services.EcoRuntimeInformation
	{
		/// <summary>
		/// Static, so the log set by UpdateLatestAssetsTkExtractionLog is shared by every instance
		/// and read back through AssetsTKInfo.
		/// </summary>
		private static string _AssetsTKLog;
		public static string CodeDressExpansionInfo;
		public string AssetsTKInfo => _AssetsTKLog;
	
		public static void UpdateLatestAssetsTkExtractionLog(string log)
		{
			_AssetsTKLog = log;
		}


		public List<StreamingAppRuntimeInformation> AllStreamingAppsRuntimeInformation = new List<StreamingAppRuntimeInformation>();
		/// <summary>
		/// These properties hold no state of their own; a set writes straight to the static on the
		/// other class, so it affects every app at once.
		/// </summary>
		public static int NumberOfMinutesBeforeConsideringStale { get => StreamingAppInstance.NumberOfMinutesBeforeConsideringStale; set => StreamingAppInstance.NumberOfMinutesBeforeConsideringStale = value; }

		public static bool PruneEcospaces { get => StreamingAppInstance.PruneEcospaces; set => StreamingAppInstance.PruneEcospaces = value; }

		/// <summary>
		/// The pruner constructor overwrites this value, and the timer rereads it before each pass.
		/// </summary>
		public static int IntervalForServerSidePruning { get => StreamingAppPruner.IntervalForServerSidePruning; set => StreamingAppPruner.IntervalForServerSidePruning = value; }

		public string LastLogFromCreationOfPrototypeTypeSystem()
		{
			// Returns the text of the shared builder, or a fixed message when none has been built
			// yet.
			var sb = EcoSpaceGenericx.RunningModelEcoSpaceBase.LastLogFromCreationOfPrototypeTypeSystem;
			if (sb != null)
				return sb.ToString();
			else
				return "No info found";
		}

		#region IDisposable Support
		private bool disposedValue = false; // To detect redundant calls

		protected override void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					if (AllStreamingAppsRuntimeInformation != null)
						foreach (var t in AllStreamingAppsRuntimeInformation)
							t?.Dispose();
					// After disposal the list is null, so code reading it later must check for
					// null.
					AllStreamingAppsRuntimeInformation = null;
				}
				disposedValue = true;
			}
		}
		#endregion

	}
}
