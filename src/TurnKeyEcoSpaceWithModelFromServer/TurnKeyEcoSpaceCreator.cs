using Eco.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eco.Support;
using Eco.Handles;
using System.ComponentModel.Design;
using Eco.MVC;
using Eco.Modlr.ModelEditor.NoUI;
using System.Security.Principal;
using StreamingApp;
using Eco.Logging;
using System.Diagnostics;
using Modlr.Logic.NoUI;
using AppCompleteGenericCommon;
using static StreamingAppGenericAPIAndControllers.ViewOverrideLogic;

namespace TurnKeyEcoSpaceWithModelFromServer
{
    public sealed class TurnKeyEcoSpaceCreator : IDisposable, IEcoSpaceCacheProvider, IExecutionAndDebug
    {
        #region Pool handling

        private static volatile TurnKeyEcoSpaceCreator _ecoSpaceCreatorSingleton;
        private static object syncRoot = new object();

        public static TurnKeyEcoSpaceCreator Singleton
        {
            get
            {
                // implementing double-check locking pattern
                if (_ecoSpaceCreatorSingleton == null)
                {
                    lock (syncRoot)
                    {
                        if (_ecoSpaceCreatorSingleton == null)
                            _ecoSpaceCreatorSingleton = new TurnKeyEcoSpaceCreator();
                    }
                }
                return _ecoSpaceCreatorSingleton;
            }
        }

        [Obsolete]
        public static TurnKeyEcoSpaceCreator Get()
        {
            return Singleton;
        }

        private static List<TurnKeyEcoSpaceWrapper> _availableEcoSpaces = new List<TurnKeyEcoSpaceWrapper>();
        private static List<TurnKeyEcoSpaceWrapper> _lockedEcoSpaces = new List<TurnKeyEcoSpaceWrapper>();
        private static ReaderWriterLockReporting _EcoSpacesListlock = new ReaderWriterLockReporting();

        public static int EcoSpaceMinumumTargetCountConstant = 10;
        public static int RemoveWrapperAfterMinutes = 10;

        AppCompleteGeneric.AppCompleteAdminEcoSpace _adminEcoSpace = null;

        #endregion

        #region ctor

        private TurnKeyEcoSpaceCreator()
        {
            if (string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_MDrivenServerUser))
                throw new Exception("The TurnKeySetting_MDrivenServerUser is not set - do you miss your App_Data/TurnkeySettings.xml file?");
            SetUserCredentials(TurnkeySettingFromFile.TurnKeySetting_MDrivenServerUser, TurnkeySettingFromFile.TurnKeySetting_MDrivenServerPWD);

            if (!PrototypeWithMDrivenDesignerInPathInEffect && !EcoSpaceGenericx.RunningModelEcoSpaceBase.DESIGNERMODE)
            {
                try
                {
                    _adminEcoSpace = AppCompleteGeneric.AppCompleteAdminEcoSpace.Borrow(true);
                }
                catch (Exception e)
                {
                    throw new Exception("During startup of Turnkey we initiate communication with your MDrivenServer - this failed\r\n Check __MDrivenServer, if it is up - is the a-account possible to login with or locked out? Try SendSettingsAndRestart - it will reset the a-account if locked.\r\n " + e.Message);
                }
            }
        }

        public void Dispose()
        {
            if (_adminEcoSpace != null)
            {
                AppCompleteGeneric.AppCompleteAdminEcoSpace.BorrowedReturn(_adminEcoSpace);
                _adminEcoSpace = null;
            }
            _ecoSpaceCreatorSingleton = null;
        }

        public void SetUserCredentials(string user, string pwd)
        {
            AppCompleteGeneric.AppCompleteAdminEcoSpace.SetUserCredentials(user, pwd);
            EcoSpaceGenericx.RunningModelEcoSpaceBase.SetUserCredentials(user, pwd);
        }

        public string CurrentModelChecksum(string databaseIdString)
        {
            if (PrototypeWithMDrivenDesignerInPathInEffect)
                return GetChecksumForPrototypeWithMDrivenDesignerInPath();
            else if (EcoSpaceGenericx.RunningModelEcoSpaceBase.DESIGNERMODE)
                return "__staticCS__";
            else
            {
                var vce = AppCompleteGeneric.ACApplication.GetFromDatabaseIdentity(_adminEcoSpace, Common.GetDatabaseIdFromString(databaseIdString));
                if (vce != null)
                    return vce.GetCurrentCheckSumstring();
                else
                    return "no checksum available";

            }
        }

        #endregion

        #region Borrow/Return


        public TurnKeyEcoSpaceWrapper GetBlank(string databaseID)
        {
            DefaultEcoSpace newEcoSpace;
            var CurrentCheckSum = "";
            if (!PrototypeWithMDrivenDesignerInPathInEffect && !EcoSpaceGenericx.RunningModelEcoSpaceBase.DESIGNERMODE)
            {
                var ACApp = AppCompleteGeneric.ACApplication.GetStartedAndRunningFromDatabaseIdentity(_adminEcoSpace, Common.GetDatabaseIdFromString(databaseID));
                CurrentCheckSum = ACApp.GetCurrentCheckSumstring();
                newEcoSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(ACApp.GetCurrentCheckSumstring(), () => ACApp.CurrentVersion.ModlrFile, CodeDressOverridePath, MapPathService.GetDataDirectory(), TurnkeySettingFromFile.TurnKeySetting_CodeDressAssemblies);
                if (_loggedForThisChecksum != CurrentCheckSum)
                {
                    // The checksum is stored by the check below, which also marks the model as new.
                    MvcRazorPartialView.AllViewModelsHasChangedUseNewHash(CurrentCheckSum);
                    AngularAndBlazorMetaPageCache.Clear();
                }

            }
            else
            {
                byte[] modelBytes = null;
                if (EcoSpaceGenericx.RunningModelEcoSpaceBase.DESIGNERMODE)
                {
                    // we take the definition details from RebelMode handler - we are in a designer test mode
                }
                else
                {
                    modelBytes = LoadModlrBytesForPrototypeWithMDrivenDesignerInPath();
                    SetUpFileWatchForAutoReload();
                }
                newEcoSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.BorrowEqvivalentForLocalPrototyping(GetChecksumForPrototypeWithMDrivenDesignerInPath(), modelBytes, Common.GetDatabaseIdFromString(databaseID), PrototypeWithMDrivenDesignerInPath, MapPathService.GetDataDirectory());
                CurrentCheckSum = GetChecksumForPrototypeWithMDrivenDesignerInPath();
            }


            var newModel = false;
            if (CurrentCheckSum != _loggedForThisChecksum)
            {
                newModel = true;
                _loggedForThisChecksum = CurrentCheckSum;
                MvcRazorPartialView.AllViewModelsHasChangedUseNewHash(_loggedForThisChecksum);
                //start clean
                AngularAndBlazorMetaPageCache.Clear();
                Common.CentralLogging(EcoSpaceGenericx.RunningModelEcoSpaceBase.LastLogFromCreationOfPrototypeTypeSystem.ToString());
            }

            var result = new TurnKeyEcoSpaceWrapper(newEcoSpace, newModel);
            return result;
        }

        public static byte[] LoadModlrBytesForPrototypeWithMDrivenDesignerInPath()
        {
            byte[] modelBytes = null;
            if (System.IO.Path.GetExtension(PrototypeWithMDrivenDesignerInPath).ToLower() == ".ecomdl")
            {
                var loadSpace = Common.LoadTypeDictionary();
                var loader = new ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams(loadSpace, null, null);
                try
                {
                    loader.Active = true;
                    var mdlLoad = new EcoMdlHandlerBase(loader);
                    mdlLoad.Load(PrototypeWithMDrivenDesignerInPath, false, false);

                    string ModelTempFile = System.IO.Path.GetTempFileName();
                    Modlr.Logic.ModlrFileHandler.SaveModlrFile(loader, ModelTempFile, true, true, false, () => { }, () => { });
                    using (var stream = File.OpenRead(ModelTempFile))
                    {
                        modelBytes = new byte[stream.Length];
                        stream.Read(modelBytes, 0, (int)stream.Length);
                        stream.Close();
                    }
                    File.Delete(ModelTempFile);
                    loader.Active = false;
                }
                finally
                {
                    loader.Dispose();
                }

            }
            else
            {
                using (var stream = File.OpenRead(PrototypeWithMDrivenDesignerInPath))
                {
                    modelBytes = new byte[stream.Length];
                    stream.Read(modelBytes, 0, (int)stream.Length);
                    stream.Close();
                }
            }
            return modelBytes;
        }

        // One watcher at a time; it is dropped when it fires, and the next blank space sets up another.
        private FileSystemWatcher _autoReloadWatcher;
        private void SetUpFileWatchForAutoReload()
        {
            if (_autoReloadWatcher != null)
                return;
            FileSystemWatcher watcher = new FileSystemWatcher();
            _autoReloadWatcher = watcher;
            watcher.Path = Path.GetDirectoryName(PrototypeWithMDrivenDesignerInPath);
            watcher.Filter = Path.GetFileName(PrototypeWithMDrivenDesignerInPath);
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Changed += (s, e) =>
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                _autoReloadWatcher = null;
                StreamingAppInstance.SignalLostContextToAll();
            };
            watcher.EnableRaisingEvents = true;
        }

        private static string GetChecksumForPrototypeWithMDrivenDesignerInPath()
        {
            if (EcoSpaceGenericx.RunningModelEcoSpaceBase.DESIGNERMODE)
                return "__staticCS__";
            else
                return File.GetLastWriteTime(PrototypeWithMDrivenDesignerInPath).Ticks.ToString();
        }

        public void Return(TurnKeyEcoSpaceWrapper es_wrapper)
        {
            ReturnEcoSpace(es_wrapper);
        }



        public IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo)
        {
            if (Common.ShutDownAndKillEverything)
                throw new Exception("Hard close");

            var turnkeyRequest = requestInfo as TurnKeyEcoSpaceRequestInfo;

            var CurrentCheckSum = CurrentModelChecksum(turnkeyRequest.databaseID);

            var possible = StreamingAppInstance.TemporaryHandOverEcoSpaceToMVCIfExists(turnkeyRequest.UserName, turnkeyRequest.SessionID, CurrentCheckSum);
            if (possible != null)
                return possible;

            _EcoSpacesListlock.EnterWriteLock("BorrowEcoSpace: part1");
            try
            {
                var toKill = _availableEcoSpaces.Where(e => e.CreationChecksum != CurrentCheckSum || !string.IsNullOrEmpty(e.AsyncExceptionsOnLastReturn));
                foreach (var e in toKill.ToArray())
                {
                    _availableEcoSpaces.Remove(e);
                    e.ReturnEcoSpace();
                    Common.CentralLogging("Removing incorrect wrapper with ecospace, destroying content");
                }
            }
            finally
            {
                _EcoSpacesListlock.ExitWriteLock();
            }

            TurnKeyEcoSpaceWrapper ecoSpaceWrapper = null;

            var refresh = true;

            _EcoSpacesListlock.EnterWriteLock("BorrowEcoSpace: part2");
            var p = new Stopwatch();
            p.Start();
            try
            {
                //Grab an EcosSpace with correct checksum
                var correctCSList = _availableEcoSpaces.Where(e => e.CreationChecksum == CurrentCheckSum);

                if (correctCSList.Count() > 0)
                {
                    IEnumerable<TurnKeyEcoSpaceWrapper> possibleChoices = null;
                    // 1 find explicit SessionID match 
                    IEnumerable<TurnKeyEcoSpaceWrapper> subset1;

                    if (!string.IsNullOrEmpty(turnkeyRequest.UserName)) // we have a user
                        subset1 = correctCSList.Where(e => e.LastRequestInfo != null &&
                                   e.LastRequestInfo.SessionID == turnkeyRequest.SessionID && e.LastRequestInfo.UserName == turnkeyRequest.UserName);
                    else
                        subset1 = correctCSList.Where(e => e.LastRequestInfo != null &&
                                    e.LastRequestInfo.SessionID == turnkeyRequest.SessionID && string.IsNullOrEmpty(e.LastRequestInfo.UserName));

                    if (subset1.Count() > 0)
                    {
                        possibleChoices = subset1;
                        ecoSpaceWrapper = subset1.OrderByDescending(e => e.LastBorrowed).FirstOrDefault();
                        refresh = false;
                        if (EcoLogSwitches.WebDebugPrint) Debug.Print("Existing EcoSpace used by TurnKeyEcoSpaceCreator, match on SessionID " + turnkeyRequest.SessionID);
                        if (ecoSpaceWrapper.ReserveForSessionUntil != null)
                            if (EcoLogSwitches.WebDebugPrint) Debug.Print("Existing EcoSpace used by TurnKeyEcoSpaceCreator, reserved for session until " + ecoSpaceWrapper.ReserveForSessionUntil);
                    }
                    else // No SessionID match found, find a none - reserved one, or reservation timed out
                    {
                        var subset = correctCSList.Where(e => (DateTime.Now > e.ReserveForSessionUntil) || e.ReserveForSessionUntil == null);
                        possibleChoices = subset;
                        if (subset.Count() == 0) // no possible found that did not have an expired reservation - a very busy case
                        {
                            if (correctCSList.Count() > EcoSpaceMinumumTargetCountConstant)
                            {
                                // "I am very busy now" - let somebody else have their reservation rights and use the 
                                // otherwise reserved Session when the time is up
                                possibleChoices = correctCSList;
                            }
                        }

                        if (!string.IsNullOrEmpty(turnkeyRequest.UserName))
                        {
                            // try user match instead
                            var subset2 = possibleChoices.Where(e =>
                                    e.LastRequestInfo != null &&
                                    e.LastRequestInfo.UserName == turnkeyRequest.UserName);
                            if (subset2.Count() > 0)
                            {
                                possibleChoices = subset2;
                                ecoSpaceWrapper = subset2.OrderByDescending(e => e.LastBorrowed).FirstOrDefault();
                                refresh = false;
                                if (EcoLogSwitches.WebDebugPrint) Debug.Print("Existing EcoSpace used by TurnKeyEcoSpaceCreator, match on UserName " + turnkeyRequest.UserName);
                            }
                        }

                    }
                    //Continue taking more - we had no option but to continue with possibleChoices
                    if (ecoSpaceWrapper == null)
                    {
                        if (possibleChoices.Count() > EcoSpaceMinumumTargetCountConstant)
                        {
                            ecoSpaceWrapper = possibleChoices.OrderBy(e => e.LastBorrowed).FirstOrDefault();
                        }
                    }
                    if (ecoSpaceWrapper != null)
                    {
                        _availableEcoSpaces.Remove(ecoSpaceWrapper);
                    }
                }
                p.Stop();
                if (p.ElapsedMilliseconds > 2000)
                    Debug.WriteLine(String.Format("BorrowEcoSpace: part2: Excessive execution time {0}", p.ElapsedMilliseconds));
            }
            finally
            {
                _EcoSpacesListlock.ExitWriteLock();
            }

            if (ecoSpaceWrapper == null)
            {
                //no es with correct CheckSum or NO reservation => fetch a new
                ecoSpaceWrapper = GetBlank(turnkeyRequest.databaseID);
#if DEBUG
                Debug.Print("Blank EcoSpace used by TurnKeyEcoSpaceCreator " + turnkeyRequest.databaseID + " " + turnkeyRequest.SessionID + " " + (turnkeyRequest.UserName == null ? "NoUser" : turnkeyRequest.UserName));
#endif
            }
            else
            {

                try
                {
                if (refresh)
                {
                    //currently no way to know if there have been change to the model, so the now is refreshed.
                    ecoSpaceWrapper.EcoSpace.AllowDeactivateDirty = true;
                    ecoSpaceWrapper.EcoSpace.Active = false;
                    ecoSpaceWrapper.EcoSpace.Active = true;
                    ecoSpaceWrapper.EcoSpace.AllowDeactivateDirty = false;
                }
                else
                    ecoSpaceWrapper.EcoSpace.Persistence.Refresh(false);
                }
                catch
                {
                    // The wrapper is in neither list now, so its space is destroyed here.
                    ecoSpaceWrapper.ReturnEcoSpace();
                    throw;
                }

                if (EcoLogSwitches.WebDebugPrint) Debug.Print("Existing EcoSpace used by TurnKeyEcoSpaceCreator");
                if (ecoSpaceWrapper.ReserveForSessionUntil != null)
                {
                    ecoSpaceWrapper.ReserveForSessionUntil = null;
                    if (ecoSpaceWrapper.LastRequestInfo.SessionID != turnkeyRequest.SessionID)
                        Debug.Print("TurnKeyEcoSpaceCreator: ReserveForSessionUntil timed out");
                }

            }

            // --------  Slow down an attacker by increasing the access time
            if (!string.IsNullOrEmpty(turnkeyRequest.RemoteIP))
            {
                int AllreadyLocked = 0;
                _EcoSpacesListlock.EnterReadLock();
                try
                {
                    AllreadyLocked = _lockedEcoSpaces.Where(es => es.RemoteIP == turnkeyRequest.RemoteIP && es.CreationChecksum == CurrentCheckSum).Count();
                }
                finally
                {
                    _EcoSpacesListlock?.ExitReadLock();
                }
                if (AllreadyLocked > TurnkeySettingFromFile.TurnKeySetting_AttackBreakThreshold)
                {
                    var m = $"ATTACK from {turnkeyRequest.RemoteIP} currently {AllreadyLocked} active ES - will sleep a bit before answering the boogey";
                    Debug.Print(m);
                    Common.CentralLogging(m);
                    Thread.Sleep(500);
                }

                if (AllreadyLocked > TurnkeySettingFromFile.TurnKeySetting_AttackBreakThreshold * 2)
                    Thread.Sleep(500);
                if (AllreadyLocked > TurnkeySettingFromFile.TurnKeySetting_AttackBreakThreshold * 4)
                    Thread.Sleep(500);
                if (AllreadyLocked > TurnkeySettingFromFile.TurnKeySetting_AttackBreakThreshold * 8)
                    Thread.Sleep(3000);
                if (AllreadyLocked > TurnkeySettingFromFile.TurnKeySetting_AttackBreakThreshold * 10)
                    Thread.Sleep(6000);

            }

            //Add to locked list of es
            _EcoSpacesListlock.EnterWriteLock("BorrowEcoSpace: part3");
            try
            {
                if (!string.IsNullOrEmpty(turnkeyRequest.RemoteIP))
                {
                    ecoSpaceWrapper.RemoteIP = turnkeyRequest.RemoteIP;
                }
                _lockedEcoSpaces.Add(ecoSpaceWrapper);
            }
            finally
            {
                _EcoSpacesListlock.ExitWriteLock();
            }
            ecoSpaceWrapper.LastRequestInfo = requestInfo as TurnKeyEcoSpaceRequestInfo;
            ecoSpaceWrapper.LastBorrowed = DateTime.Now;
            return ecoSpaceWrapper;
        }

        public void CleanStaleWrappers()
        {
            _EcoSpacesListlock.EnterWriteLock("BorrowEcoSpace: part1");
            try
            {
                var superOld = _availableEcoSpaces.Where(e => e.LastReturned < DateTime.Now.AddMinutes(-RemoveWrapperAfterMinutes));
                foreach (var e in superOld.ToArray())
                {
                    _availableEcoSpaces.Remove(e);
                    e.ReturnEcoSpace();
                    Common.CentralLogging("Removing stale wrapper with ecospace, destroying content");
                }
            }
            finally
            {
                _EcoSpacesListlock.ExitWriteLock();
            }

        }


        /// <summary>
        /// Same as Borrow but that allready opened ecospaces are reused.
        /// </summary>
        /// <param name="ecoSpaceWrapperInterface"></param>
        /// <returns></returns>
        public IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            _EcoSpacesListlock.EnterWriteLock("BorrowAgain");
            try
            {
                if (_lockedEcoSpaces.Contains(ecoSpaceWrapperInterface))
                {
                    if (ecoSpaceWrapperInterface is TurnKeyEcoSpaceWrapper ecoSpaceWrapper &&
                        ecoSpaceWrapper.CreationChecksum == ecoSpaceWrapper.GetLatestAvailableChecksum())
                    {
                        _lockedEcoSpaces.Add(ecoSpaceWrapperInterface as TurnKeyEcoSpaceWrapper);
                        ecoSpaceWrapper.LastBorrowedAgain = DateTime.Now;
                        Debug.Print("EcoSpace BorrowAgain.");
                        return ecoSpaceWrapperInterface;
                    }
                }
            }
            finally
            {
                _EcoSpacesListlock.ExitWriteLock();
            }


            Debug.Print("EcoSpace BorrowAgain - incorrect borrow");
            return null;
        }

        /// <summary>
        /// Return a borrowed EcoSpace wrapper to the pool
        /// </summary>
        /// <param name="ecoSpaceWrapperInterface"></param>
        public void ReturnEcoSpace(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            if (ecoSpaceWrapperInterface == null)
            {
                return;
            }

            if (EcoLogSwitches.WebDebugPrint) Debug.Print("EcoSpace returned to TurnKeyEcoSpaceCreator");

            if (ecoSpaceWrapperInterface is TurnKeyEcoSpaceWrapper ecoSpaceWrapper && ecoSpaceWrapper.EcoSpaceTemporaryHandedOverToMVC)
            {
                StreamingAppInstance.TemporaryHandOverEcoSpaceToMVC_Return(ecoSpaceWrapper);
                if (EcoLogSwitches.WebDebugPrint) Debug.Print("EcoSpace TemporaryHandOverEcoSpaceToMVC_Return");
                return;
            }

            if (ecoSpaceWrapperInterface is TurnKeyEcoSpaceWrapper ecoSpaceWrapper2)
            {
                ecoSpaceWrapper2.LastReturned = DateTime.Now;

                var Feil = "";
                if (ecoSpaceWrapper2.EcoSpace != null)
                {
                    foreach (var e in ecoSpaceWrapper2.EcoSpace.GetAsyncSupportService().AsyncExceptions.ToArray())
                    {
                        Feil += e.Message + ", ";
                    }
                }
                ecoSpaceWrapper2.AsyncExceptionsOnLastReturn = Feil;
            }

            _EcoSpacesListlock.EnterWriteLock("ReturnEcoSpace");
            try
            {
                var p = new Stopwatch();
                p.Start();
                _lockedEcoSpaces.Remove(ecoSpaceWrapperInterface as TurnKeyEcoSpaceWrapper);
                if (!_lockedEcoSpaces.Contains(ecoSpaceWrapperInterface as TurnKeyEcoSpaceWrapper))
                {
                    _availableEcoSpaces.Add(ecoSpaceWrapperInterface as TurnKeyEcoSpaceWrapper);

                    if (EcoLogSwitches.WebDebugPrint) Debug.Print("EcoSpace set as Available in TurnKeyEcoSpaceCreator");
                }
                p.Stop();
                if (p.ElapsedMilliseconds > 2000)
                    if (EcoLogSwitches.WebDebugPrint) Debug.WriteLine(String.Format("ReturnEcoSpace: Excessive execution time {0}", p.ElapsedMilliseconds));
            }
            finally
            {
                _EcoSpacesListlock.ExitWriteLock();
            }
        }

        public static string PrototypeWithMDrivenDesignerInPath { get; private set; }
        public static bool PrototypeWithMDrivenDesignerInPathInEffect { get; private set; }
        public static bool CopyAssetsTKOnStart { get; private set; }

        public static string CodeDressOverridePath { get; private set; }

        public static string ExternalAssetsTK { get; set; }
        public static string EXT_ComponentsRazorPath { get; set; }


        public static void SetPrototypeWithMDrivenDesignerInPath(string path, bool aCopyAssetsTKOnStart)
        {
            PrototypeWithMDrivenDesignerInPathInEffect = true;
            PrototypeWithMDrivenDesignerInPath = path;
            CopyAssetsTKOnStart = aCopyAssetsTKOnStart;
        }

        public static void SetMDrivenDesignerRebelMode()
        {
            EcoSpaceGenericx.RunningModelEcoSpaceBase.DESIGNERMODE = true;
            ModlrRebelBridge.Init();
        }

        public static void SetCodeDressOverridePath(string path)
        {
            CodeDressOverridePath = path;
        }

        static string _buildDate = null;
        static string _buildVersion = null;
        public static string BuildDate()
        {
            if (_buildDate == null)
            {
                var version = typeof(IEcoSpaceService).Assembly.GetName().Version;
                _buildDate = version.ToString();
            }
            return _buildDate;
        }
        public static string BuildVersion()
        {
            if (_buildVersion == null)
            {
                _buildVersion = Eco.Interfaces.VersionInfo.ThisVersionDateTime.ToString("yyyy-MM-dd HH:mm");
            }
            return _buildVersion;
        }

        static String _loggedForThisChecksum;
        public static string GetCurrentUser(IPrincipal principal)
        {
            var currentUser = "";
            if (principal != null && principal.Identity != null && principal.Identity.IsAuthenticated && !String.IsNullOrEmpty(principal.Identity.Name))
                currentUser = principal.Identity.Name;
            return currentUser;
        }

        #endregion

        #region Execution info

        public void PruneResources(Boolean LowMemoryCondition)
        {
        }


        public void CleanForFree()
        {
        }

        public EcoRuntimeInformation GetRuntimeInformation(IExecutionAndDebug owner, DebugSettingsStack settings, int depth)
        {
            var result = new TurnKeyEcoSpaceCreatorRuntimeInformation();

            if (depth > 0)
            {
                _EcoSpacesListlock.EnterReadLock();
                try //depth
                {
                    String relevantWrapperIDString = settings["WrapperIDsToShow"] as string ?? "";
                    var wrapperIDs = relevantWrapperIDString.Split(',').Where(x => x != "").Select(id => int.Parse(id.Trim())).ToList();
                    result.TakenWrappers = _lockedEcoSpaces
                        .Where(es => wrapperIDs.Count == 0 || wrapperIDs.Contains(es.WrapperNumber))
                        .Select(es => (TurnKeyEcoSpaceWrapperRuntimeInformation)es.GetRuntimeInformation(this, settings, depth - 1))
                        .OrderByDescending(es => es.LastBorrowed).ToList();

                    result.AvailableWrappers = _availableEcoSpaces
                        .Where(es => wrapperIDs.Count == 0 || wrapperIDs.Contains(es.WrapperNumber))
                        .Select(es => (TurnKeyEcoSpaceWrapperRuntimeInformation)es.GetRuntimeInformation(this, settings, depth - 1))
                        .OrderByDescending(es => es.LastBorrowed).ToList();
                }
                finally
                {
                    _EcoSpacesListlock.ExitReadLock();
                }
            }

            result.EcoSpaceMinumumTargetCount = EcoSpaceMinumumTargetCountConstant;

            return result;
        }

        public class TurnKeyEcoSpaceCreatorRuntimeInformation : EcoRuntimeInformation
        {
            public List<TurnKeyEcoSpaceWrapperRuntimeInformation> TakenWrappers;
            public List<TurnKeyEcoSpaceWrapperRuntimeInformation> AvailableWrappers;
            public int EcoSpaceMinumumTargetCount;
            #region IDisposable Support
            private bool disposedValue = false; // To detect redundant calls

            protected override void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        if (TakenWrappers != null)
                        {
                            foreach (var w in TakenWrappers)
                            {
                                if (w != null)
                                {
                                    w.Dispose();
                                }
                            }
                            TakenWrappers = null;
                        }
                        if (AvailableWrappers != null)
                        {
                            foreach (var w in AvailableWrappers)
                            {
                                if (w != null)
                                {
                                    w.Dispose();
                                }
                            }
                            AvailableWrappers = null;
                        }

                    }
                    disposedValue = true;
                }
            }

            #endregion


        }

        #endregion
    }

}
