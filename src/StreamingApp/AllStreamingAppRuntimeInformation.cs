/*
 * Collects runtime status for all streaming apps in one object. A static log string is written
 * through UpdateLatestAssetsTkExtractionLog and read back through the AssetsTKInfo instance
 * property. Static properties forward the staleness and pruning settings to StreamingAppInstance
 * and StreamingAppPruner. A list holds one StreamingAppRuntimeInformation per app, and disposing
 * this object disposes each entry in that list.
 */
using System.Collections.Generic;
using Eco.Modlr;
using Eco.Services;
using EcoSpaceGenericx;

namespace StreamingApp;

public class AllStreamingAppRuntimeInformation:EcoRuntimeInformation
{
    /// <summary>
    /// Static, so every instance reads the same log, and each update replaces the previous one.
    /// </summary>
    private static string _AssetsTKLog;
   
    public static string CodeDressExpansionInfo;
    private bool disposedValue;
    public string AssetsTKInfo => _AssetsTKLog;
    public static void UpdateLatestAssetsTkExtractionLog(string log)
    {
        _AssetsTKLog = log;
    }

    /// <summary>
    /// Keeps no value of its own; reads and writes go straight to StreamingAppInstance.
    /// </summary>
    public static int NumberOfMinutesBeforeConsideringStale
    {
        get => StreamingAppInstance.NumberOfMinutesBeforeConsideringStale;
        set => StreamingAppInstance.NumberOfMinutesBeforeConsideringStale = value;
    }

    public static bool PruneEcospaces
    {
        get => StreamingAppInstance.PruneEcospaces;
        set => StreamingAppInstance.PruneEcospaces = value;
    }

    public static int IntervalForServerSidePruning
    {
        get => StreamingAppPruner.IntervalForServerSidePruning;
        set => StreamingAppPruner.IntervalForServerSidePruning = value;
    }

    public string LastLogFromCreationOfPrototypeTypeSystem()=>RunningModelEcoSpaceBase.LastLogFromCreationOfPrototypeTypeSystem?.ToString() ?? "No info found";

    /// <summary>
    /// The body runs once, because disposedValue blocks repeat calls. Null entries are skipped, and
    /// the list field is null after a disposing call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (AllStreamingAppsRuntimeInformation != null)
                {
                    foreach (var p in AllStreamingAppsRuntimeInformation)
                    {
                        p?.Dispose();                        
                    }
                }
                AllStreamingAppsRuntimeInformation = null;

            }

            disposedValue = true;
        }
    }

    public List<StreamingAppRuntimeInformation> AllStreamingAppsRuntimeInformation = new List<StreamingAppRuntimeInformation>();
  
}
