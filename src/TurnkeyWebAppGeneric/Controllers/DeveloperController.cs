/*
 * Serves debug pages that show process, streaming app and memory tracking information, and the
 * text of two rolling log files. ServerDebugInfo and MemoryInfoVM are view models whose setters
 * mostly write static runtime settings, so binding them from the request changes behaviour for the
 * whole process, not just the page. Each action first calls CheckOk, which passes when debug
 * display is on in the Turnkey settings or when the password query value matches the configured
 * password. When the check fails, a plain text refusal is returned and nothing is bound.
 */
using Microsoft.AspNetCore.Mvc;

namespace TurnkeyWebAppGeneric.Controllers {
  /// <summary>
  /// ValidateNever keeps model validation from walking these properties, some of which return live
  /// runtime objects such as a Process.
  /// </summary>
  [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
  public class ServerDebugInfo {
    /// <summary>
    /// Each read returns a new Process object for the current process rather than a cached one, so
    /// every read in a view gets its own snapshot.
    /// </summary>
    public System.Diagnostics.Process CurrentProcess {
      get {
        var process = System.Diagnostics.Process.GetCurrentProcess();
        process.Refresh(); //refresh the process info so the counters are updated.
        return process;
      }
    }
    public StreamingApp.AllStreamingAppRuntimeInformation StreamingAppDebugInfo {
      get {
        return StreamingApp.StreamingAppInstance.GetDebugInfo();
      }
    }
    /// <summary>
    /// The setters here and on the next three properties write static values, so a matching query
    /// value bound by TryUpdateModelAsync changes these settings for the whole server.
    /// </summary>
    public int StreamingAppNumberOfMinutesBeforeConsideringStale {
      get {
        return StreamingApp.AllStreamingAppRuntimeInformation.NumberOfMinutesBeforeConsideringStale;
      }
      set {
        StreamingApp.AllStreamingAppRuntimeInformation
          .NumberOfMinutesBeforeConsideringStale = value;
      }
    }
    public int StreamingAppIntervalForServerSidePruning {
      get {
        return StreamingApp.AllStreamingAppRuntimeInformation
          .IntervalForServerSidePruning;
      }
      set {
        StreamingApp.AllStreamingAppRuntimeInformation
          .IntervalForServerSidePruning = value;
      }
    }
    public int RemoveWrapperAfterMinutes {
      get {
        return TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator
          .RemoveWrapperAfterMinutes;
      }
      set {
        TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator
          .RemoveWrapperAfterMinutes = value;
      }
    }
    public bool PruneEcospaces {
      get {
        return StreamingApp.AllStreamingAppRuntimeInformation
          .PruneEcospaces;
      }
      set {
        StreamingApp.AllStreamingAppRuntimeInformation
          .PruneEcospaces = value;
      }
    }
  }

  [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
  public class MemoryInfoVM {
    /// <summary>
    /// The ESD_ values are plain per-request fields. They take effect only while
    /// TurnKeyEcoSpaceCreatorRuntimeInformation is read, which pushes them as debug settings.
    /// </summary>
    public bool EcoSpaceDebugging { get; set; }
    public string ESD_WrapperIDsToShow { get; set; }
    public bool ESD_ShowObjectDetails { get; set; }
    public bool ESD_ShowOclDetails { get; set; }
    public bool ESD_ShowWrapperSummary { get; set; }
    public bool ESD_CollectEcoSpaceDetails { get; set; }
    public bool ESD_ShowSubscriptionsDetails { get; set; }
    public bool ESD_ShowEcoSpaceDerivedMembers { get; set; }
    public string ESD_ObjectFilter { get; set; }

    /// <summary>
    /// Unlike the ESD_ fields, this property and CollectInstantiationStackTrace write static
    /// MemoryTracking flags, which stay set after the request ends.
    /// </summary>
    public bool TrackDisposeLifecycle {
      get {
        return Eco.Support.MemoryTracking.TrackDisposeLifecycle;
      }
      set {
        Eco.Support.MemoryTracking.TrackDisposeLifecycle = value;
      }
    }
    public bool ShowMemoryRecyclingSummary { get; set; }
    public bool ShowMemoryRecyclingDetails { get; set; }
    public bool CollectInstantiationStackTrace {
      get {
        return Eco.Support.MemoryTracking.CollectInstantiationStackTrace;
      }
      set {
        Eco.Support.MemoryTracking.CollectInstantiationStackTrace = value;
      }
    }
    /// <summary>
    /// The getter reads only the Datablock flag, but the setter writes the same value for all eight
    /// listed types. The getter therefore speaks for the others only while nothing sets them
    /// separately.
    /// </summary>
    public bool RunProperDisposeForAll {
      get {
        return Eco.Support.FinalizationDebugger<Eco.DataRepresentation.Datablock>.RunProperDispose;
      }
      set {
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.Datablock>.RunProperDispose = value;
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectContents>.RunProperDispose = value;
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectIdCollection>.RunProperDispose = value;
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.SingleAssociationEnd>.RunProperDispose = value;
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.IndirectSingleAssociationEnd>.RunProperDispose = value;
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.MultiAssociationEnd>.RunProperDispose = value;
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.IndirectMultiAssociationEnd>.RunProperDispose = value;
        Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectIdList>.RunProperDispose = value;
      }
    }
    public bool ShowRecyclableMemoryStreamDetails { get; set; }

    public System.Diagnostics.Process CurrentProcess {
      get {
        var process = System.Diagnostics.Process.GetCurrentProcess();
        process.Refresh(); //refresh the process info so the counters are updated.
        return process;
      }
    }

    /// <summary>
    /// Pushes eight named debug settings taken from the ESD_ fields and asks the creator singleton
    /// for its runtime information. The result is cast to the concrete type, so the property
    /// returns null if it is of any other type.
    /// </summary>
    public TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.TurnKeyEcoSpaceCreatorRuntimeInformation TurnKeyEcoSpaceCreatorRuntimeInformation {
      get {
        var debugSettings = new Eco.Services.DebugSettingsStack();
        debugSettings.Push("WrapperIDsToShow", this.ESD_WrapperIDsToShow);
        debugSettings.Push("ShowWrapperSummary", this.ESD_ShowWrapperSummary);
        debugSettings.Push("CollectEcoSpaceDetails", this.ESD_CollectEcoSpaceDetails);
        debugSettings.Push("ShowOclDetails", this.ESD_ShowOclDetails);
        debugSettings.Push("ShowObjectDetails", this.ESD_ShowObjectDetails);
        debugSettings.Push("ShowSubscriptionsDetails", this.ESD_ShowSubscriptionsDetails);
        debugSettings.Push("ObjectFilter", this.ESD_ObjectFilter);
        debugSettings.Push("ShowEcoSpaceDerivedMembers", this.ESD_ShowEcoSpaceDerivedMembers);
        try {
          var runtimeInformation = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.GetRuntimeInformation(null, debugSettings, 10);
          return runtimeInformation as TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.TurnKeyEcoSpaceCreatorRuntimeInformation;
        }
        finally {
          // The finally block pops once per push, eight in all, so the stack is restored even if
          // GetRuntimeInformation throws. Adding a Push above needs a matching Pop here.
          debugSettings.Pop();
          debugSettings.Pop();
          debugSettings.Pop();
          debugSettings.Pop();
          debugSettings.Pop();
          debugSettings.Pop();
          debugSettings.Pop();
          debugSettings.Pop();
        }
      }
    }

    public Eco.Support.ReportingRecyclableMemoryStreamManager ReportingRecyclableMemoryStreamManager {
      get {
        // Reading this property switches report collection on for the shared singleton, and it
        // stays on afterwards. RecyclableMemoryStreamManager below reads through this property, so
        // it turns collection on too.
        Eco.Support.ReportingRecyclableMemoryStreamManager.Singleton.CollectReport = true;
        return Eco.Support.ReportingRecyclableMemoryStreamManager.Singleton;
      }
    }

    public Microsoft.IO.RecyclableMemoryStreamManager RecyclableMemoryStreamManager {
      get {
        return ReportingRecyclableMemoryStreamManager.MemoryStreamManager;
      }
    }
  }


  public class DeveloperController : Controller {
    /// <summary>
    /// The password branch needs a configured, non-null password. With the flag off and the
    /// password set to abc, ?password=abc passes, while a missing or different query value fails.
    /// </summary>
    private bool CheckOk() {
      if (TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo ||
        (TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfoPassword != null
        &&
        TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfoPassword == Request.Query["password"])) {
        return true;
      }
      else return false;
    }

    public async System.Threading.Tasks.Task<ActionResult> ServerInfo() {
      // Bound only after the check, since the model's setters change process-wide settings.
      var serverDebugInfo = new ServerDebugInfo();
      if (CheckOk()) {
        await TryUpdateModelAsync(serverDebugInfo);
        return View("ServerInfo",serverDebugInfo);
      }
      else {
        return Content("Turnkey server not in debug mode - please turn on Debug mode in Portal or TurnkeySettings.xml.");
      }
    }

    /// <summary>
    /// Same flow as ServerInfo: the check runs before binding, so a refused request changes none of
    /// the static settings that MemoryInfoVM's setters write.
    /// </summary>
    public async System.Threading.Tasks.Task<ActionResult> MemoryInfo() {
      var memoryInfoVM = new MemoryInfoVM();
      if (CheckOk()) {
        await TryUpdateModelAsync(memoryInfoVM);
        return View("MemoryInfo", memoryInfoVM);
      }
      else {
        return Content("Turnkey server not in debug mode - please turn on Debug mode in Portal or TurnkeySettings.xml.");
      }
    }

    /// <summary>
    /// Reads the whole file from the logs folder under the app root. FileShare.ReadWrite lets the
    /// file open while the logger still holds it open for writing. A missing file gives an empty
    /// response rather than an error.
    /// </summary>
    private ActionResult LogBase(string file) {
      string logtext = string.Empty;
      string localFilePath =
        System.IO.Path.Combine(Eco.MVC.MapPathService.MapPath("~/logs"), file);
      if (System.IO.File.Exists(localFilePath)) {
        var fileStream = new System.IO.FileStream(localFilePath, System.IO.FileMode.Open,
          System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

        // Disposing the StreamReader also closes the FileStream it wraps.
        using (var fileStreamReader = new System.IO.StreamReader(fileStream)) {
          logtext = fileStreamReader.ReadToEnd();
        }
      }

      return
        new ContentResult() { Content = logtext };
    }


    /// <summary>
    /// Log and Errors differ only in the file name they pass to LogBase.
    /// </summary>
    public ActionResult Log() {
      if (CheckOk())
        return LogBase("TurnkeyServerRollingDEBUG.txt");
      else return new ContentResult() { Content = "Not debug mode or wrong pwd " };
    }

    public ActionResult Errors() {
      if (CheckOk())
        return LogBase("TurnkeyServerLogRollingERRORS.txt");
      else return new ContentResult() { Content = "Not debug mode or wrong pwd " };
    }
  }
}
