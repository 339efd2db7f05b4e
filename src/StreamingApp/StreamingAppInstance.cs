/*
 * Keeps one streaming application per user-and-session key in a static registry guarded by a
 * reader-writer lock. Each application is bound to a borrowed TurnKey EcoSpace wrapper and a
 * SignalR hub connection. GetOrAddEnter creates or reuses an instance, wires document, realtime
 * and async events to it, and starts a 4-second timer that decides whether browser clients must be
 * told to pull. CleanForFree undoes that wiring and hands the wrapper back. Per instance, the code
 * tracks open StreamingViewModels, which client shows which view, download mailboxes, global
 * action generations and one-shot modal and on-show registrations that the next opened view
 * consumes. Static parts hold expected images, views marked for reload, and a trace queue that
 * PruneApps flushes into SysTurnkeyTrace objects.
 */
using Eco.Services;
using MDriven.Net.Http;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Support;
using Eco.UmlRt;

using System.Timers;
using StreamingAppGenericAPIAndControllers;
using System.Security.Policy;
using Eco.ViewModel.Runtime;
using Eco.Actions.Runtime;
using Eco.Framework.Impl;
using Eco.Framework.Impl.Frontside;
using AppCompleteGeneric.EcoSpace;
using System.Xml.Linq;

namespace StreamingApp
{
	/// <summary>
	/// Each instance also serves as its own monitor. TryEnter, Enter and Exit lock on this, and the
	/// timer callback and SignalClientsToPullGotNEws try the same monitor for only 1 ms. Work on an
	/// app that another thread holds is therefore skipped rather than waited for.
	/// </summary>
	public class StreamingAppInstance: IExecutionAndDebug
	{
		/// <summary>
		/// The key is userId + "_" + sessionId. A null userId concatenates as an empty string, so
		/// user null with session "s1" gives the key "_s1".
		/// </summary>
		static Dictionary<string, StreamingAppInstance> _StreamingAppInstances = new Dictionary<string, StreamingAppInstance>();
		/// <summary>
		/// Lookups and enumerations take the read lock. The check-then-remove paths in
		/// GetOrAddEnter and PruneApps take the upgradeable read lock and enter the write lock only
		/// around the actual Remove or Add.
		/// </summary>
		static Eco.Support.ReaderWriterLockReporting _StreamingAppInstancesLock = new Eco.Support.ReaderWriterLockReporting();

		static StreamingAppPruner pruner = new StreamingAppPruner();

		/// <summary>
		/// Copies the turnkey file settings into both the free-EcoSpace count and the creator's
		/// minimum target, and the removal minutes into both the stale limit here and the wrapper
		/// removal time, so both sides work with the same numbers. Static field initializers run
		/// before this body, so the initial 10 of NumberOfMinutesBeforeConsideringStale is always
		/// replaced by the file value.
		/// </summary>
		static StreamingAppInstance()
		{
			EcoSpaceGenericx.RunningModelEcoSpaceBase.TheCountOfFreeEcoSpacesToSave = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_NumberOfTurnkeyEcoSpacesToKeepWhenFree;
			TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.EcoSpaceMinumumTargetCountConstant = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_NumberOfTurnkeyEcoSpacesToKeepWhenFree;
			NumberOfMinutesBeforeConsideringStale = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_RemoveTurnkeyAppAfterMinutes;
			TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.RemoveWrapperAfterMinutes = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_RemoveTurnkeyAppAfterMinutes;
		}

		/// <summary>
		/// The EcoSpace is activated and the global action subscription is created before the
		/// SignalR connection is tried. A failed connection is only logged and the instance stays
		/// usable. Later sends go through CheckSignalRConnectionThenDo, which starts the connection
		/// again when it finds it Disconnected.
		/// </summary>
		public StreamingAppInstance(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper es, string usersessioncombo, Action<TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper> actionToReturnEs
			)
		{
			_esWrapper = es;
			_esWrapper.EcoSpace.Active = true;
			_usersessioncombo = usersessioncombo;
			_actionToReturnEs = actionToReturnEs;
			// CleanForFree dereferences _GlobalActionsEventSubscriber without a null check, so the
			// subscriber has to exist from construction onward.
			SetupGlobalActionSubscription();

			try	// Non essential - could be done in controller when needed - in a lazily initiated
			{
				// "ClientPushHub" is appended directly to the application server URL. No separator
				// is added here.
				_ConnectionUrl = AppCompleteGenericCommon.Common.GetApplicationServerUrl() + "ClientPushHub";
				_Connection = new HubConnectionBuilder().WithUrl(_ConnectionUrl).Build();
				// _Proxy and _Connection refer to the same HubConnection. CleanForFree clears both
				// together.
				_Proxy = _Connection;
				// Keeps the closing exception so GetSignalRConnectionDebugString can report it.
				// The handler returns a completed task because the Closed event expects a
				// Task-returning delegate.
				_Connection.Closed += (ex) => { _ConnectionLastError = ex; AppCompleteGenericCommon.Common.CentralLogging("SignalR Error:", ex, true); return System.Threading.Tasks.Task.CompletedTask; };
				_Connection.Reconnected += (id) => { AppCompleteGenericCommon.Common.CentralLogging("SignalR StateChange: Reconnecting to Connected"); return System.Threading.Tasks.Task.CompletedTask; };

				// Waits at most 200 ms. If the start takes longer, Wait returns false and the
				// start continues in the background. A start that faults within that time throws
				// an AggregateException, which the catch below only logs.
				_Connection.StartAsync().Wait(200);

			}
			catch (Exception ex)
			{
				AppCompleteGenericCommon.Common.CentralLogging("SignalR Realtime ConnectStart FAILED, Historically this was fixed by setting a HardServerUrl.xml for turnkey - since the first seen external adress might be to reverse proxy ", ex);
			}
		}

		/// <summary>
		/// Used by PruneApps for instance age and by PruneStaleVMs for the idle time of views and
		/// clients.
		/// </summary>
		public static int NumberOfMinutesBeforeConsideringStale = 10;
		/// <summary>
		/// When false, PruneApps no longer queues PruneResources for instances older than twice the
		/// stale limit. Removal of empty stale instances still happens.
		/// </summary>
		public static bool PruneEcospaces = true;

		/// <summary>
		/// Lends the EcoSpace wrapper of an existing instance to an MVC request, but only when the
		/// instance was built for the caller's model checksum; otherwise it returns null. Each call
		/// raises a counter on the wrapper, so nested hand-overs stack up. Every successful call
		/// must be paired with TemporaryHandOverEcoSpaceToMVC_Return. The read lock is enough
		/// because the registry is not changed here; the lock on the wrapper serialises the
		/// counter.
		/// </summary>
		public static TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper TemporaryHandOverEcoSpaceToMVCIfExists(string userId, string sessionId, string currentModelChecksum)
		{
			string key = userId + "_" + sessionId;
			_StreamingAppInstancesLock.EnterReadLock(); // we need above exceptional Lock here, or the opened one will die!
			try
			{
				if (_StreamingAppInstances.ContainsKey(key))
				{
					var sapp = _StreamingAppInstances[key];
					if (sapp.ModelChecksum == currentModelChecksum)
					{
						lock (sapp._esWrapper)
						{
							if (Eco.Logging.EcoLogSwitches.WebDebugPrint)
								System.Diagnostics.Debug.Print("EcoSpaceTemporaryHandedOverToMVC " + sessionId + " " + ((userId == null) ? "NoUser" : userId));
							sapp._esWrapper.EcoSpaceTemporaryHandedOverToMVC = true;
							// Counter example: two overlapping hand-overs bring the count to 2.
							// The first return brings it to 1 and the flag stays true. The second
							// return brings it to 0 and clears the flag.
							sapp._esWrapper.EcoSpaceTemporaryHandedOverToMVCCount++;
							// Only the first hand-over records whether async handling was on. The
							// Return call uses that value to switch async handling back on once
							// the count drops to zero.
							if (sapp._esWrapper.EcoSpaceTemporaryHandedOverToMVCCount == 1)
							{
								var asynch = sapp._esWrapper.EcoSpace.GetEcoService<IAsyncSupportService>();

								sapp._esWrapper.TemporaryHandOverEcoSpaceToMVCWasAsync = asynch.AsyncHandlingEnabled;
								if (asynch.AsyncHandlingEnabled)
								{
								}
							}
						}
						return sapp._esWrapper;
					}
				}

			}
			finally
			{
				_StreamingAppInstancesLock.ExitReadLock();
			}
			// Reached when no instance exists for the key or its checksum differs from
			// currentModelChecksum.
			return null;
		}
		/// <summary>
		/// Undoes one TemporaryHandOverEcoSpaceToMVCIfExists. Locking the wrapper again is allowed
		/// even if the caller already holds it, because Monitor locks are re-entrant on the same
		/// thread. Switching async handling back on happens after the lock is released.
		/// </summary>
		public static void TemporaryHandOverEcoSpaceToMVC_Return(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper wrapper)
		{
			// it is locked already in the call from Mvc.SharedLogic.
			lock (wrapper)
			{
				wrapper.EcoSpaceTemporaryHandedOverToMVCCount--;
				if (wrapper.EcoSpaceTemporaryHandedOverToMVCCount == 0)
					wrapper.EcoSpaceTemporaryHandedOverToMVC = false;
			}
			// Async handling is restored only when the first hand-over saw it enabled and the last
			// outstanding hand-over has come back. The flag is then cleared so that a later first
			// hand-over records the state afresh.
			if (wrapper.TemporaryHandOverEcoSpaceToMVCWasAsync && wrapper.EcoSpaceTemporaryHandedOverToMVCCount == 0)
			{
				var asynch = wrapper.EcoSpace.GetEcoService<IAsyncSupportService>();
				asynch.TurnOnAsyncHandling();
				wrapper.TemporaryHandOverEcoSpaceToMVCWasAsync = false;
			}
		}

		/// <summary>
		/// Returns the instance for the key, building a new one when none exists, when
		/// ResetServerApp is set, or when the model checksum changed. A new EcoSpace wrapper is
		/// fetched outside every registry lock. Under the write lock the key is checked again: if
		/// another caller added it meanwhile, that instance is returned and the unused wrapper goes
		/// back through actionToReturnEs. Event wiring, executeOnAdd and the refresh timer apply
		/// only to an instance created by this call.
		/// </summary>
		public static StreamingAppInstance GetOrAddEnter(string userId, string sessionId, string remoteIP, Action executeOnAdd, Func<TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper> functionToGetEs, Action<TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper> actionToReturnEs, bool ResetServerApp, string currentModelChecksum)
		{
			string key = userId + "_" + sessionId;

			_StreamingAppInstancesLock.EnterUpgradeableReadLock();
			try
			{
				// A reset removes the existing instance so that the code further down builds a
				// fresh one. The old instance is freed after the write lock is released, while the
				// upgradeable read is still held.
				if (ResetServerApp)
				{
					if (_StreamingAppInstances.ContainsKey(key))
					{
						var sapp = _StreamingAppInstances[key];
						_StreamingAppInstancesLock.EnterWriteLock();
						try
						{
							_StreamingAppInstances.Remove(key);
						}
						finally { _StreamingAppInstancesLock.ExitWriteLock(); }
						sapp.CleanForFree();
					}
				}

				// After a reset the key is gone, so this branch only sees instances that were not
				// reset. A checksum mismatch means the model changed: the old instance is removed
				// and freed, and a new one is built below.
				if (_StreamingAppInstances.ContainsKey(key))
				{
					var sapp = _StreamingAppInstances[key];
					if (sapp.ModelChecksum == currentModelChecksum)
					{
						return sapp;
					}
					else
					{
						_StreamingAppInstancesLock.EnterWriteLock();
						try
						{
							_StreamingAppInstances.Remove(key);
						}
						finally { _StreamingAppInstancesLock.ExitWriteLock(); }
						sapp.CleanForFree();
					}
				}
			}
			finally
			{
				_StreamingAppInstancesLock.ExitUpgradeableReadLock();
			}

			// We need to get a wrapper and ES BEFORE the WriteLock of _StreamingAppInstancesLock - since creation of wrapper and es causes DateServer and Timer Lock! - deadlockhaz


			DefaultEcoSpace _esnew = null;
			StreamingAppInstance result = null;

			// Called on every path that gets this far, even when another thread adds the same key
			// before the write lock is taken. In that case the finally block hands the wrapper
			// straight back.
			var es = functionToGetEs();
			_StreamingAppInstancesLock.EnterWriteLock();
			try
			{
				// Checked again because the registry lock was released between the upgradeable
				// read above and here.
				if (!_StreamingAppInstances.ContainsKey(key))
				{

					// The constructor, including its SignalR start wait of up to 200 ms, runs
					// while the write lock is held. Other registry users wait for that time.
					result = new StreamingAppInstance(es, key, actionToReturnEs);
					_esnew = es.EcoSpace;
					// The trace check keeps static state per model checksum, so it does real work
					// only for the first instance built with each checksum.
					ConsiderTraceStart(_esnew, currentModelChecksum);
					_StreamingAppInstances.Add(key, result);
				}
				else
				{
					var possiblyNew = _StreamingAppInstances[key];
					return possiblyNew;
				}
			}
			finally
			{
				_StreamingAppInstancesLock.ExitWriteLock();
				// A wrapper that no instance took is handed back, outside the lock.
				if (result == null)
					actionToReturnEs(es);
			}

			// Runs only for an instance this call created, and only after the registry lock has
			// been released.
			if (executeOnAdd != null)
				executeOnAdd();
			var oads = _esnew.GetEcoService<Eco.Services.IOpenDocumentService>();
			// Removing before adding keeps the handler attached just once. Removing a delegate
			// that is not attached has no effect.
			oads.OnOpenDocument -= result.StreamingAppInstance_OnOpenDocument;
			oads.OnOpenDocument += result.StreamingAppInstance_OnOpenDocument;

			oads.OnInitiateUserDownloadOfData -= result.StreamingAppInstance_OnInitiateUserDownloadOfData;
			oads.OnInitiateUserDownloadOfData += result.StreamingAppInstance_OnInitiateUserDownloadOfData;


			_esnew.GetEcoService<IAsyncSupportService>().TurnOnAsyncHandling(); // !we need async stuff since we migth open new esses and savem,
			_esnew.GetEcoService<IAsyncSupportService>().AsyncPriorityAboveNormal = true;
			_esnew.GetEcoService<IAsyncSupportService>().ExecuteTaskDispatchedToMainThreadImmediately(true);

			// AsyncExc is static, so the same delegate is added here and removed again in
			// CleanForFree.
			_esnew.GetEcoService<IAsyncSupportService>().AsyncExceptionsEvent += AsyncExc;

			// Realtime invalidations lead to a group-wide nudge of all clients of this instance
			// through SignalLiveClientsWeGotNews.
			_esnew.GetEcoService<IPersistenceService>().InvalidateByRealtimeDone -= result.StreamingAppInstance_InvalidateByRealtimeDone;
			_esnew.GetEcoService<IPersistenceService>().InvalidateByRealtimeDone += result.StreamingAppInstance_InvalidateByRealtimeDone;


			// The timer is started only after all events are wired. Each new instance attaches its
			// Elapsed handler exactly once here.
			result.SetupServerSideRefreshTimerToCheckForNeedToSignalWeGotNews();
			return result;
		}


		/// <summary>
		/// Maps a browser client id to what that client last showed. UpdateClientRegistry adds and
		/// refreshes entries. SignalClientsToPullGotNEws drops entries whose view model is gone,
		/// and PruneStaleVMs drops entries idle longer than the stale limit.
		/// </summary>
		Dictionary<string, ClientSlowPollRefreshRegistryEntry> _clientHasThisViewOnScreen = new Dictionary<string, ClientSlowPollRefreshRegistryEntry>();


		/// <summary>
		/// Ignores an empty id and the literal "undefined". The first time an id is seen, the
		/// client joins the SignalR group named by this instance's usersessioncombo, so group
		/// broadcasts reach it. Every call records the client's cursor, view id and Updated time;
		/// SignalClientsToPullGotNEws compares these values later.
		/// </summary>
		public void UpdateClientRegistry(string clientId, StreamingViewModel vm)
		{
			if (!String.IsNullOrEmpty(clientId) && clientId != "undefined") // no point in updating the client page unless they clientId is transported OK (that is they are using the openapp update controller)
			{
				if (!_clientHasThisViewOnScreen.ContainsKey(clientId))
				{
					_clientHasThisViewOnScreen.Add(clientId, new ClientSlowPollRefreshRegistryEntry() { ClientId = clientId, LastKnownClientShownVMId = vm.Identity.ToString(), FirstSeen = DateTime.Now });

					// When the connection is down, the join is sent in a continuation after the
					// restart. That continuation runs whatever the outcome of the start. Each join
					// waits up to 100 ms.
					if (_Connection.State == HubConnectionState.Disconnected)
					{
						_Connection.StartAsync().ContinueWith((x) =>
						{
							_Proxy.InvokeAsync("JoinGroup", clientId, _usersessioncombo).Wait(100);
						});

					}
					else
					{
						_Proxy.InvokeAsync("JoinGroup", clientId, _usersessioncombo).Wait(100);
					}
				}
				ClientSlowPollRefreshRegistryEntry clientregistry = _clientHasThisViewOnScreen[clientId];
				clientregistry.LastKnownClientCursor = vm.GetCurrentCursor();
				clientregistry.LastKnownClientShownVMId = vm.Identity.ToString();
				// Updated moves past CausedSendAtThisTime once the client pulls again. Only then
				// may SignalClientsToPullGotNEws nudge that client again.
				clientregistry.Updated = DateTime.Now;
			}
		}
		/// <summary>
		/// Reports the connection state, the exception from the last Closed event (empty text when
		/// there was none, via ?.), and the hub URL.
		/// </summary>
		private string GetSignalRConnectionDebugString()
		{
			if (_Connection != null)
			{
				return "SignalR Connection=" + _Connection.State.ToString() + " LastError="
					+ _ConnectionLastError?.ToString() + " Url:" + _ConnectionUrl;
			}
			else
			{
				return ("SignalR Connection=null");
			}
		}
		/// <summary>
		/// Builds one entry per registered client, with times formatted as HH:mm:ss. The view class
		/// is blank when the client's last view id is no longer in ViewModels. The "\\r\\n" literal
		/// puts backslash characters into the text, not a line break.
		/// </summary>
		private string GetSignalRClientsDebugString()
		{
			string result = "";
			foreach (var item in _clientHasThisViewOnScreen.Values)
			{
				result += "ID=" + item.ClientId
					+ " FirstSeen=" + item.FirstSeen.ToString("HH:mm:ss")
					+ " CausedSendAtThisTime=" + item.CausedSendAtThisTime.ToString("HH:mm:ss")
					+ " Updated=" + item.Updated.ToString("HH:mm:ss")
					+ " LastKnownShownView=" + (ViewModels.TryGetValue(item.LastKnownClientShownVMId.ToString(), out var shown) ? shown.VMClassId : "") + "\\r\\n";
			}
			return result;
		}


		public class ClientInfo
		{
			public string SignalRId { get; set; }
			public string ConnectionStateInfo { get; set; }
			public string LastError { get; set; }
		}


		/// <summary>
		/// Holds one browser client's slow-poll state. CausedSendAtThisTime starts at
		/// DateTime.MinValue, so the first comparison with Updated lets a nudge through.
		/// </summary>
		public class ClientSlowPollRefreshRegistryEntry
		{
			public string ClientId { get; set; }
			public string LastKnownClientShownVMId { get; set; }
			public int LastKnownClientCursor { get; set; }
			public DateTime Updated { get; set; }
			public DateTime CausedSendAtThisTime { get; set; }
			public DateTime FirstSeen { get; set; }
		}

		/// <summary>
		/// The Elapsed handler of System.Timers.Timer runs on a thread-pool thread. The callback
		/// stops the timer while it works and starts it again, so runs of one instance do not
		/// overlap through its own restarts.
		/// </summary>
		System.Timers.Timer _timerForServerSideRefresh = new System.Timers.Timer();
		/// <summary>
		/// Version id from the realtime service's all-is-well info at the last check. It starts at
		/// 0, so the first nonzero version triggers work.
		/// </summary>
		private int _lasttimewecheckedversionid;
		private DateTime _lastknownEvolveTime;

		/// <summary>
		/// The baseline evolve time is set to now, so evolves from before the instance existed do
		/// not force a full reload. GetOrAddEnter calls this once per instance; a second call would
		/// attach a second Elapsed handler.
		/// </summary>
		void SetupServerSideRefreshTimerToCheckForNeedToSignalWeGotNews()
		{
			_lastknownEvolveTime = DateTime.Now;
			_timerForServerSideRefresh.Interval = 4000;
			_timerForServerSideRefresh.Elapsed += CheckForNeedToSignalWeGotNews;
			_timerForServerSideRefresh.Start();
		}

		/// <summary>
		/// Runs every 4 seconds. If the monitor is busy for 1 ms, the tick does nothing. An evolve
		/// newer than the last known one triggers SignalLostContextToAll across all apps. A changed
		/// version id, more than 20 seconds of server silence, or the absence of a realtime service
		/// makes the tick refresh the EcoSpace and nudge clients. The refresh and the nudge happen
		/// after the monitor is released. Example: lastsent 10:00:00 and now 10:00:21 give 10:00:20
		/// &lt; now, so work is done.
		/// </summary>
		void CheckForNeedToSignalWeGotNews(object obj, EventArgs e)
		{
			bool needToWorkHard = false;
			if (Monitor.TryEnter(this, 1))// don't do anything if someone is using this AppInstance! - no need to ask for renewal in that instance
			{
				_timerForServerSideRefresh.Stop();
				try
				{
					// Returning here still exits the monitor through finally, but the timer stays
					// stopped. A freed or inactive instance therefore stops polling.
					if (EcoSpace == null || !EcoSpace.Active)
						return;
					// only do stuff if we actuall have a client using this AppInstance, 
					//heavy monitoring - to see if we need to refresh something
					var realtimeservice = EcoSpace.GetEcoService<IRealtimeStateSubscriberService>();
					if (realtimeservice != null)
					{
						string usersessioncombo;
						int versionid;
						DateTime lastsent, lastevolved;
						realtimeservice.GetAllIsWellInfoSentByServer(out usersessioncombo, out versionid, out lastsent, out lastevolved);
						if (lastevolved > _lastknownEvolveTime)
						{
							//hardcore pull since we got an evolve - so a prop was possibly changed but we did not know OR we got the prop change but also the evolve...
							//When we get an evolve, we need to call all open viewmodels - even the ones that were visited and then closed since these can have actions etc that got whacked...use SignalLostContextToAll
							_lastknownEvolveTime = lastevolved;
							//This will force a hard refresh of all StreamingViewModels. There are good chances it could take VERY LONG TIME...
							SignalLostContextToAll();
							// Restarted here because this return skips the restart at the end of
							// the method.
							_timerForServerSideRefresh.Start();
							return;
						}
						// Work is also done when the server has sent nothing for more than 20
						// seconds.
						if ((versionid != _lasttimewecheckedversionid) || (lastsent.AddSeconds(20) < DateTime.Now))
						{
							// Remembers the new version, so the same version seen again within 20
							// seconds of the last send does not trigger work. Example: last 4, now
							// 5: work is done and 5 is stored.
							_lasttimewecheckedversionid = versionid;
							needToWorkHard = true;
						}
						else
						{

						}
					}
					else
					{
						needToWorkHard = true;
					}
				}
				finally { Monitor.Exit(this); }

			}
			if (needToWorkHard)
			{
				var per = EcoSpace.GetPersistenceService();
				if (per.SupportsSync)
				{
					EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(() =>
					{
						// The refresh runs on the EcoSpace's async thread, and this timer thread
						// waits until it finishes. Clients are therefore nudged only after the
						// refresh is done.
						per.RefreshSafePeriodic(4);
					});
				}
				SignalClientsToPullGotNEws();
			}
			// Restarts only while the EcoSpace is active. After CleanForFree the wrapper is gone
			// and the timer stays off.
			if (EcoSpace != null && EcoSpace.Active)
				_timerForServerSideRefresh.Start();
		}

		/// <summary>
		/// For each registered client, looks up the view model it last showed. If that model's
		/// cursor is beyond the client's known cursor, or it has invalidated members, the client is
		/// nudged, but only if it reported in after the previous nudge. Example: Updated 10:00:05
		/// and CausedSendAtThisTime 10:00:03 lead to a send stamped 10:00:08. The next tick skips
		/// this client until it reports in again. Clients whose view model is gone are dropped.
		/// </summary>
		private void SignalClientsToPullGotNEws()
		{
			if (Monitor.TryEnter(this, 1))
			{
				try
				{
					// Iterating over a copy allows entries to be removed from the dictionary
					// inside the loop.
					foreach (ClientSlowPollRefreshRegistryEntry clientregistry in _clientHasThisViewOnScreen.Values.ToArray()) // note the copy
					{
						if (clientregistry != null && ViewModels.TryGetValue(clientregistry.LastKnownClientShownVMId, out StreamingViewModel amivm))
						{
							if (amivm.GetCurrentCursor() > clientregistry.LastKnownClientCursor || amivm.HasInvalidatedMembers())
							{
								if (clientregistry.CausedSendAtThisTime > clientregistry.Updated)
								{
									//No reason to bugger them if they arent' done with the last update...
								}
								else
								{
									clientregistry.CausedSendAtThisTime = DateTime.Now;
									AskSpecificClientToPullNowWeGotNews(clientregistry.ClientId);
								}
							}
						}
						else
						{
							if (clientregistry != null)
								_clientHasThisViewOnScreen.Remove(clientregistry.ClientId);
						}
					}


				}
				finally
				{
					Monitor.Exit(this);
				}
			}

		}
		/// <summary>
		/// Nudges every client whose last shown view is this view model. There is no cursor or
		/// timing check and no monitor, unlike SignalClientsToPullGotNEws.
		/// </summary>
		public void AskStreamingViewModelToPullGotNews(StreamingViewModel streamVM)
		{//Used when id has changed

			foreach (ClientSlowPollRefreshRegistryEntry clientregistry in _clientHasThisViewOnScreen.Values)
			{
				if (clientregistry.LastKnownClientShownVMId == streamVM.Identity.ToString())
				{
					clientregistry.CausedSendAtThisTime = DateTime.Now;
					AskSpecificClientToPullNowWeGotNews(clientregistry.ClientId);
				}
			}


		}
		/// <summary>
		/// Keyed by the StreamingViewModel's Identity as text, which OpenOrFindExistingViewModel
		/// assigns from a new Guid.
		/// </summary>
		private Dictionary<string, StreamingViewModel> _ViewModels = new Dictionary<string, StreamingViewModel>();

		private void StreamingAppInstance_InvalidateByRealtimeDone(object sender, InvalidateByRealtimeDoneArgs e)
		{
			AppCompleteGenericCommon.Common.CentralLogging("SignalR Realtime event - initiating SignalAll ");
			SignalLiveClientsWeGotNews();
		}

		/// <summary>
		/// Logs every pending async exception once, then empties the list while holding the list's
		/// own lock. The next event therefore reports only new errors.
		/// </summary>
		private static void AsyncExc(object sender, EventArgs e)
		{
			if (sender is IAsyncSupportService)
			{
				var lst = (sender as IAsyncSupportService).AsyncExceptions;
				lock (lst)
				{
					foreach (var error in lst)
						AppCompleteGenericCommon.Common.CentralLogging("StreamingAppInstance AsyncEx", error);
					lst.Clear();
				}
			}
		}

		/// <summary>
		/// Phase one runs under the upgradeable read. For each app, it tries the app's monitor for
		/// 10 ms to prune stale views. It then tries for 1 ms to either remove an app that is older
		/// than the limit and has no views, or to mark an app older than twice the limit for
		/// resource pruning. Phase two runs after the lock is released: removed apps are freed, and
		/// pruning of marked EcoSpaces is queued. Example: with a 10-minute limit at 12:00, an
		/// empty app from 11:45 is removed, an app with views from 11:35 gets its resources pruned,
		/// and an app from 11:55 is left alone.
		/// </summary>
		public static void PruneApps()
		{
			var killlist = new List<KeyValuePair<string, StreamingAppInstance>>();
			var killorigin = new List<StreamingAppInstance>();

			var olderThanLimit = DateTime.Now.AddMinutes(-NumberOfMinutesBeforeConsideringStale);
			var olderThanTwiceTheLimit = DateTime.Now.AddMinutes(-2 * NumberOfMinutesBeforeConsideringStale);
			_StreamingAppInstancesLock.EnterUpgradeableReadLock();
			try
			{

				// Iterates over a snapshot so that Remove inside the loop does not disturb the
				// enumeration.
				foreach (var item in _StreamingAppInstances.ToList())
				{
					var sapp = item.Value;
					if (sapp.TryEnter(10))
					{
						try
						{
							sapp.PruneStaleVMs(sapp.Usersessioncombo);
						}
						finally { sapp.Exit(); }
					}
					if (sapp.TryEnter(1))
					{
						try
						{
							// Age is measured from _CreationTime, not from the last use of the
							// app.
							if (sapp._CreationTime < olderThanLimit && sapp.ViewModels.Count == 0)
							{
								_StreamingAppInstancesLock.EnterWriteLock();
								try
								{
									killlist.Add(item);
									_StreamingAppInstances.Remove(item.Key);
								}
								finally
								{
									_StreamingAppInstancesLock.ExitWriteLock();
								}

							}
							else

							{
								// pruning cold ess
								if (PruneEcospaces && sapp._CreationTime < olderThanTwiceTheLimit)
									killorigin.Add(sapp);
							}
						}
						finally { sapp.Exit(); }
					}
				}
			}
			finally
			{
				_StreamingAppInstancesLock.ExitUpgradeableReadLock();
			}

			foreach (var item in killlist)
			{
				if (_traceIsOn)
					ActionTraceCommon(item.Key, "PRUNEAPP", "PRUNEAPP", "PRUNEAPP", "PRUNEAPP", "PRUNEAPP", "PRUNEAPP");
				// Freed after the registry lock is released. CleanForFree hands the wrapper back
				// through the return action given at construction.
				item.Value.CleanForFree();
				AppCompleteGenericCommon.Common.CentralLogging("Cleaned up and removed streaming app " + item.Key);
			}
			// Passed on to PruneResources. The flag changes the pruning done inside each EcoSpace,
			// not which apps are chosen.
			var runningoutofmemory = EcoRuntimeInformation.RunningOutOfMemory;
			if (runningoutofmemory)
				AppCompleteGenericCommon.Common.CentralLogging("System memory low, pruning apps harder.");

			foreach (var a in killorigin)
				if (a.TryEnter(10))
				{
					try
					{
						var app = a;
						// The outer monitor is held only while the task is queued. The queued task
						// tries the monitor again for 10 ms on the EcoSpace's async thread and
						// does nothing if the app is busy.
						app.EcoSpace.GetEcoService<IAsyncSupportService>().PerformTaskAsync(() =>
						{
							if (app.TryEnter(10))
							{
								try
								{
									var es = app.EcoSpace as DefaultEcoSpace;
									es.PruneResources(runningoutofmemory);
								}
								finally { app.Exit(); }
							}
						});
					}
					finally { a.Exit(); }
				}

			// Trace rows collected since the previous call are written once per prune run.
			ActionTraceFlushQueue();

		}


		/// <summary>
		/// Frees every view model whose last client contact is older than the stale limit. It also
		/// drops client registry entries whose Updated time is that old. Example: with a limit of
		/// 10, a LastClientContact of 11:49 and a current time of 12:00 gives 11 minutes, so the
		/// view is freed. myReference is used only in the log message.
		/// </summary>
		internal void PruneStaleVMs(string myReference)
		{
			if (_esWrapper == null)
				return;

			int NumberOfItemsPruned = 0;

			DefaultEcoSpace defaultecospace = _esWrapper.EcoSpace;
			foreach (var item in ViewModels.Values.ToArray())
			{
				if ((DateTime.Now - item.LastClientContact) > TimeSpan.FromMinutes(NumberOfMinutesBeforeConsideringStale))
				{
					item.CleanForFree();
					NumberOfItemsPruned++;
				}
			}
			if (NumberOfItemsPruned > 0)
				AppCompleteGenericCommon.Common.CentralLogging($"Pruned {NumberOfItemsPruned} stale viewmodels from app {myReference}");
			foreach (var item in _clientHasThisViewOnScreen.ToArray())
			{
				if (item.Value != null && ((DateTime.Now - item.Value.Updated) > TimeSpan.FromMinutes(NumberOfMinutesBeforeConsideringStale)))
				{
					_clientHasThisViewOnScreen.Remove(item.Key);
				}
			}
		}


		/// <summary>
		/// The checksum the wrapper was created with. After CleanForFree clears the wrapper, this
		/// returns "unknownCS".
		/// </summary>
		public string ModelChecksum
		{
			get { if (_esWrapper == null) return "unknownCS"; else return _esWrapper.CreationChecksum; }
		}

		/// <summary>
		/// Tears the instance down in order: stops and detaches the timer, frees all view models,
		/// removes this instance's handlers from the EcoSpace services, frees the global action
		/// subscriber, hands the wrapper back, and drops the hub connection. It dereferences the
		/// wrapper and subscriber and then clears them, so it runs once per instance.
		/// </summary>
		public void CleanForFree()
		{
			_timerForServerSideRefresh.Stop();
			_timerForServerSideRefresh.Elapsed -= CheckForNeedToSignalWeGotNews;

			foreach (var item in ViewModels.Values.ToArray())
			{
				item.CleanForFree();
			}

			if (_esWrapper.EcoSpace != null)
			{
				_esWrapper.EcoSpace.GetEcoService<IAsyncSupportService>().AsyncExceptionsEvent -= AsyncExc;

				_esWrapper.EcoSpace.GetEcoService<IPersistenceService>().InvalidateByRealtimeDone -= this.StreamingAppInstance_InvalidateByRealtimeDone;
				_esWrapper.EcoSpace.GetEcoService<IOpenDocumentService>().OnOpenDocument -= this.StreamingAppInstance_OnOpenDocument;
				_esWrapper.EcoSpace.GetEcoService<IOpenDocumentService>().OnInitiateUserDownloadOfData -= this.StreamingAppInstance_OnInitiateUserDownloadOfData;
			}

			_GlobalActionsEventSubscriber.CleanForFree();
			_GlobalActionsEventSubscriber = null;

			// The wrapper is returned only after this instance's handlers are detached, so whoever
			// borrows it next receives no callbacks into this instance.
			_actionToReturnEs(_esWrapper);
			_esWrapper = null;
			_actionToReturnEs = null;

			LastAsyncErrorException = null;
			// StopAsync is not awaited. The reference is dropped immediately while the stop
			// continues.
			if (_Connection != null && (_Connection.State == HubConnectionState.Connected || _Connection.State == HubConnectionState.Connecting || _Connection.State == HubConnectionState.Reconnecting))
				_Connection.StopAsync();
			_Connection = null;
			_Proxy = null;
		}



		/// <summary>
		/// Three maps shared by all apps: member to generated id, id to bytes, and id to content
		/// type. All access is serialised by locking _expectedImagesFromGeneratedID.
		/// </summary>
		static Dictionary<VMNativeTypeAttribute, string> _expectedImagesIds = new Dictionary<VMNativeTypeAttribute, string>();
		static Dictionary<string, byte[]> _expectedImagesFromGeneratedID = new Dictionary<string, byte[]>();
		static Dictionary<string, string> _expectedImagesContentTypeFromGeneratedID = new Dictionary<string, string>();

		/// <summary>
		/// Gives each image member a stable generated id. The first call creates a 32-hex-digit id
		/// (the "N" format has no hyphens). Later calls for the same member return the same id with
		/// refreshed bytes. A non-empty content type replaces the stored one; an empty one keeps
		/// it. bytes is null when the member's value is not a byte array.
		/// </summary>
		internal static string AddExpectedImage(Guid identity, string thisAsExternalId, string propertyName, VMNativeTypeAttribute member, string contentType)
		{
			//Memorize the image

			byte[] bytes = member.Value as byte[];
			lock (_expectedImagesFromGeneratedID)
			{
				if (!_expectedImagesIds.TryGetValue(member, out var generatedid))
				{
					generatedid = Guid.NewGuid().ToString("N");
					_expectedImagesIds.Add(member, generatedid);
					_expectedImagesFromGeneratedID.Add(generatedid, bytes);
					if (!string.IsNullOrEmpty(contentType))
						_expectedImagesContentTypeFromGeneratedID.Add(generatedid, contentType);
				}
				else
				{
					if (!string.IsNullOrEmpty(contentType))
						_expectedImagesContentTypeFromGeneratedID[generatedid] = contentType;
					_expectedImagesFromGeneratedID[generatedid] = bytes;
				}
				return generatedid;
			}
		}


		public class TraceRow
		{
			public string Usersessioncombo { get; set; }
			public string TypeOfTrace { get; set; }
			public string ClassName { get; set; }
			public string Idstring { get; set; }
			public string Defaultstringrep { get; set; }
			public string Level { get; set; }
			public string Action { get; set; }
			public DateTime Time { get; set; }
		}



		/// <summary>
		/// Only the text before the first '-' is used as the id, so "abc-photo.png" looks up "abc".
		/// Since generated ids have no hyphens, the id survives the split. For an unknown id,
		/// resultasbytes stays null and optionalContentType is left unchanged.
		/// </summary>
		internal static void GetExpectedImage(string filename, ref string optionalContentType, out byte[] resultasbytes)
		{
			resultasbytes = null;
			string s = filename.Split(new char[] { '-' })[0]; //makes input javascript easier
			lock (StreamingAppInstance._expectedImagesFromGeneratedID)
			{
				if (StreamingAppInstance._expectedImagesFromGeneratedID.TryGetValue(s, out var simage))
				{
					resultasbytes = simage;
				}
				if (StreamingAppInstance._expectedImagesContentTypeFromGeneratedID.TryGetValue(s, out string conttype))
				{
					optionalContentType = conttype;
				}

			}
		}
		/// <summary>
		/// For each member, removes its id, its bytes and any content type, so a later
		/// AddExpectedImage for that member gets a new id.
		/// </summary>
		internal static void ClearExpectedImages(HashSet<VMNativeTypeAttribute> expectedImagesToClearOnCleanForFree)
		{
			lock (_expectedImagesFromGeneratedID)
			{
				foreach (var memberImage in expectedImagesToClearOnCleanForFree)
				{
					if (_expectedImagesIds.TryGetValue(memberImage, out string generatedid))
					{
						_expectedImagesFromGeneratedID.Remove(generatedid);
						_expectedImagesIds.Remove(memberImage);
						if (_expectedImagesContentTypeFromGeneratedID.ContainsKey(generatedid))
							_expectedImagesContentTypeFromGeneratedID.Remove(generatedid);
					}
				}
			}
		}

		/// <summary>
		/// Maps a view name to the time it was last marked for reload. The _InUse flag is only ever
		/// set to true, which lets the check skip the lock until the first mark is made.
		/// </summary>
		static Dictionary<string, DateTime> _ViewsWeShouldConsiderToSignalLostContextTo = new Dictionary<string, DateTime>();
		static bool _ViewsWeShouldConsiderToSignalLostContextTo_InUse = false;

		/// <summary>
		/// Marks the view with the current time, then nudges the clients of every app. Clients
		/// reload through the _Check method, which compares this time with their last check. The
		/// marking lock is released before the registry lock is taken, so the two locks do not nest
		/// here.
		/// </summary>
		internal static void ConsiderIfSignalLostContextToViewersOfThisToMakeThemReload(string viewname)
		{
			lock (_ViewsWeShouldConsiderToSignalLostContextTo)
			{
				_ViewsWeShouldConsiderToSignalLostContextTo_InUse = true;
				if (_ViewsWeShouldConsiderToSignalLostContextTo.ContainsKey(viewname))
					_ViewsWeShouldConsiderToSignalLostContextTo[viewname] = DateTime.Now;
				else
					_ViewsWeShouldConsiderToSignalLostContextTo.Add(viewname, DateTime.Now);
			}

			_StreamingAppInstancesLock.EnterReadLock();
			try
			{
				foreach (StreamingAppInstance item in _StreamingAppInstances.Values)
					item.SignalLiveClientsWeGotNews();
			}
			finally
			{
				_StreamingAppInstancesLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Marks the name of every open view model in every app, then nudges all apps' clients. It
		/// takes the registry read lock first and the marking dictionary lock inside it.
		/// </summary>
		internal static void SignalLostContextToAll()
		{
			_StreamingAppInstancesLock.EnterReadLock();
			try
			{
				lock (_ViewsWeShouldConsiderToSignalLostContextTo)
				{
					foreach (var amiApp in _StreamingAppInstances.Values)
						foreach (var amiViewModel in amiApp.ViewModels.Values)
						{
							_ViewsWeShouldConsiderToSignalLostContextTo_InUse = true;
							if (_ViewsWeShouldConsiderToSignalLostContextTo.ContainsKey(amiViewModel.ViewModel.Name))
								_ViewsWeShouldConsiderToSignalLostContextTo[amiViewModel.ViewModel.Name] = DateTime.Now;
							else
								_ViewsWeShouldConsiderToSignalLostContextTo.Add(amiViewModel.ViewModel.Name, DateTime.Now);
						}
				}
				foreach (StreamingAppInstance item in _StreamingAppInstances.Values)
					item.SignalLiveClientsWeGotNews();
			}
			finally
			{
				_StreamingAppInstancesLock.ExitReadLock();
			}

		}

		/// <summary>
		/// Returns true only when the view was marked after lastMarkedForReloadCheck. Example:
		/// marked at 10:05 with a last check at 10:03 gives true; a last check at 10:06 gives
		/// false. Unmarked views, and all views before the first mark, give false.
		/// </summary>
		internal static bool ConsiderIfSignalLostContextToViewersOfThisToMakeThemReload_Check(string viewname, DateTime lastMarkedForReloadCheck)
		{
			if (_ViewsWeShouldConsiderToSignalLostContextTo_InUse)
			{
				lock (_ViewsWeShouldConsiderToSignalLostContextTo)
				{
					if (_ViewsWeShouldConsiderToSignalLostContextTo.ContainsKey(viewname))
					{
						bool result = _ViewsWeShouldConsiderToSignalLostContextTo[viewname] > lastMarkedForReloadCheck;
						return result;
					}
					return false;
				}
			}
			else
				return false;
		}

		/// <summary>
		/// Sends to the whole group named by this instance's usersessioncombo, which every client
		/// joins in UpdateClientRegistry. It waits up to 100 ms.
		/// </summary>
		private void SignalLiveClientsWeGotNews()
		{
			CheckSignalRConnectionThenDo(() =>
			{
				_Proxy.InvokeAsync("AskClientToPullNowWeGotNews", _usersessioncombo).Wait(100);
			});
		}
		private void AskSpecificClientToPullNowWeGotNews(string clientid)
		{
			CheckSignalRConnectionThenDo(() =>
			{
				_Proxy.InvokeAsync("AskSpecificClientToPullNowWeGotNews", clientid).Wait(100);
			});
		}
		/// <summary>
		/// Does nothing once CleanForFree has cleared the connection. A Disconnected connection is
		/// restarted and the action runs in a continuation whatever the outcome of the start. In
		/// the other states the action runs at once.
		/// </summary>
		private void CheckSignalRConnectionThenDo(Action thendo)
		{
			if (_Connection != null)
			{
				if (_Connection.State == HubConnectionState.Disconnected)
					_Connection.StartAsync().ContinueWith(x => { thendo(); });
				else
					thendo();
			}
		}

		/// <summary>
		/// Removes the view model from ViewModels by its identity and logs it. It does not call
		/// CleanForFree on it.
		/// </summary>
		public void CloseAndRemove(StreamingViewModel svm)
		{
			Logging("CloseAndRemove StreamingViewModel " + svm.Identity.ToString());
			ViewModels.Remove(svm.Identity.ToString());
		}


		public StreamingViewModel LatestKnownViewModel
		{
			get { return _esWrapper.LatestKnownViewModel; }
			internal set { _esWrapper.LatestKnownViewModel = value; }
		}

		/// <summary>
		/// Counter appended to "$null$," ids by GetVMClassIdForMAINMENUAction when the EcoSpace is
		/// GlobalUnRootedAlwaysNew, so each navigation gets a distinct id, such as
		/// "$null$,0;Orders" and then "$null$,1;Orders".
		/// </summary>
		public int UniqifyNullForAlwaysNewViews { get; set; }
		public Eco.Handles.EcoSpace EcoSpace
		{
			get
			{
				if (_esWrapper != null)
					return _esWrapper.EcoSpace;
				else return null;
			}
		}

		/// <summary>
		/// Keeps the last 20 messages. Adding the 21st removes the oldest. GetTheLog returns this
		/// live list, not a copy.
		/// </summary>
		private List<string> _log = new List<string>();
		public void Logging(string log)
		{
			AppCompleteGenericCommon.Common.CentralLogging(log);

			_log.Add(DateTime.Now.ToShortTimeString() + " - " + log);
			if (_log.Count > 20)
				_log.RemoveAt(0);
		}
		public List<string> GetTheLog()
		{
			return _log;
		}


		public string Usersessioncombo
		{
			get
			{
				return _usersessioncombo;
			}
		}
		/// <summary>
		/// _CreationTime is the age PruneApps uses. _locked counts monitor entries made through
		/// TryEnter and Enter, minus those made through Exit.
		/// </summary>
		DateTime _CreationTime = DateTime.Now;
		int _locked = 0;

		/// <summary>
		/// Collects debug data for this app. depth limits recursion into the wrapper and the view
		/// models, and each level passes depth - 1. Model checksum and code-dressing fields are
		/// filled only for a PrototypeEcoSpace. The reported checksum is prefixed "WRONG CS" when
		/// it differs from the latest available checksum.
		/// </summary>
		public EcoRuntimeInformation GetRuntimeInformation(IExecutionAndDebug owner, DebugSettingsStack settings, int depth)
		{
			StreamingAppRuntimeInformation result = new StreamingAppRuntimeInformation();
			result.Usersessioncombo = Usersessioncombo;
			if (depth > 0)
				result.TurnKeyEcoSpaceWrapperRuntimeInformation = _esWrapper.GetRuntimeInformation(this, settings, depth - 1) as TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapperRuntimeInformation;

			foreach (var item in _esWrapper.EcoSpace.GetEcoService<IAsyncSupportService>().AsyncExceptions.ToArray())
			{
				result.asyncErrors += item.Message + ",";
			}



			foreach (var item in _ViewModels)
			{
				result.vmLocks += item.Value.VMClassId + "(B)" + item.Value.DebugLockBefore + "(a)" + item.Value.DebugLockGot + ",   ";
				result.vmQueues += item.Value.VMClassId + "(QL) " + item.Value.GetCurrentQueueLength() + "(QC) " + item.Value.GetCurrentCursor() + ",   ";
				if (depth > 0)
					result.StreamingViewModelRuntimeInformation.Add(item.Value.GetRuntimeInformation(this, settings, depth - 1) as StreamingViewModelRuntimeInformation);
			}
			result.ViewModels = _ViewModels.Count;
			result.LastAsyncLoop = (_esWrapper.EcoSpace.GetEcoService<IAsyncSupportService>() as Eco.Services.Impl.AsyncSupportServiceImpl).LastLoop;
			result.messagesInQue = (_esWrapper.EcoSpace.GetEcoService<IAsyncSupportService>() as Eco.Services.Impl.AsyncSupportServiceImpl).AsyncTasksTodo.Count;

			result.UsingWrapperNumber = _esWrapper.WrapperNumber;
			if (_esWrapper.EcoSpace is PrototypeEcoSpace esn)
			{
				if (ModelChecksum == _esWrapper.GetLatestAvailableChecksum())
					result.ModelChecksum = ModelChecksum;
				else
					result.ModelChecksum = ("WRONG CS " + ModelChecksum + " correct:" + _esWrapper.GetLatestAvailableChecksum());
				result.CodeDressStatus = ((PrototypeEcoSpace)esn).CodeDressing.ToString();
				result.CodeDressInfo = ((PrototypeEcoSpace)esn).CodeDressingInfo;
				result.CodeDressChanged = ((PrototypeEcoSpace)esn).CodeDressingLatestCodeChangeTime.ToLongTimeString();
			}
			result.CreationTime = _CreationTime.ToLongTimeString();
			result.SignalRClients = GetSignalRClientsDebugString();
			result.SignalRStatus = GetSignalRConnectionDebugString();

			return result;
		}







		/// <summary>
		/// Queues a "Navigation" trace row with the root object data, only when tracing is on.
		/// </summary>
		private void ActionTraceNavigateView(StreamingViewModel svm)
		{
			if (_traceIsOn)
			{
				GetTraceRootObjectString(svm, out var cname, out var idstring, out var defaultstringrep);
				ActionTraceCommon(Usersessioncombo, "Navigation", cname, idstring, defaultstringrep, "", "");
			}
		}

		/// <summary>
		/// The report mailbox holds at most one document. The general download mailbox is a list
		/// served oldest first.
		/// </summary>
		public bool IsThereGeneratedReportInTheMailbox()
		{
			return _generatedReportMailbox != null;
		}
		public bool IsThereGeneralDownloadInTheMailbox()
		{
			return _generalDownloadMailbox != null && _generalDownloadMailbox.Count > 0;
		}

		/// <summary>
		/// Turns the oldest queued download into OpenDocumentArgs with an empty InfoOnFailed and
		/// removes it from the queue. Returns null when nothing is queued.
		/// </summary>
		public OpenDocumentArgs HandOverGeneralDownload()
		{
			if (_generalDownloadMailbox != null && _generalDownloadMailbox.Count > 0)
			{
				var r = new OpenDocumentArgs();
				r.OpenDocumentData = _generalDownloadMailbox[0].Filedata;
				r.Reportname = _generalDownloadMailbox[0].Filename;
				r.InfoOnFailed = "";
				_generalDownloadMailbox.RemoveAt(0);
				return r;
			}
			return null;
		}


		public const string _SysDocBatchView_GeneratedAction = "_SysDocBatchView_GeneratedAction";

		/// <summary>
		/// Appends the download request to the queue, creating the list first if it is null.
		/// </summary>
		private void StreamingAppInstance_OnInitiateUserDownloadOfData(object sender, OnInitiateUserDownloadOfDataArgs e)
		{
			if (_generalDownloadMailbox == null)
				_generalDownloadMailbox = new List<OnInitiateUserDownloadOfDataArgs>();
			_generalDownloadMailbox.Add(e);
		}

		/// <summary>
		/// In both branches the document becomes the single report in the mailbox and replaces any
		/// earlier unclaimed one. When the SysDocBatch pattern is in use, it is also added as a row
		/// to the active report catcher.
		/// </summary>
		private void StreamingAppInstance_OnOpenDocument(object sender, OpenDocumentArgs e)
		{
			if (CheckIfHandledBySysDocBatch(e))
			{
				// no need to tell the browser to do anything - since the viewmodel we open will tell the browser it has new data and that the browser should pull
				// Note that this should be visualized by the viewmodel - how to sue this is typicly displayed by the viewmodel property "SysDocBatchViewRequested"
				// but this cannot be visualized in a browser that needs to dl - the client respnse to this THEN has to trigger download off this viewmodel instead...

				_generatedReportMailbox = e; // we do this also - since we might be triggered from a tabbed view - its the only way to get the info - we simply can't hook the submitchanges+download in a viewmodel its not modelled for.
											 // the flaw i see is that we might leave old files in _generatedReportMailbox that never get deleted - meh
			}
			else
				_generatedReportMailbox = e;
		}

		/// <summary>
		/// Puts the given file in the report mailbox, replacing anything waiting there.
		/// </summary>
		internal void InjectFileForDownload(string nameOfFile, byte[] data)
		{
			_generatedReportMailbox = new OpenDocumentArgs() { OpenDocumentData = data, Reportname = nameOfFile };
		}

		/// <summary>
		/// Returns true only when the SysDocBatch pattern is in use and the catcher's SysDocs
		/// member is an ObjectListPropertyAdapter. In that case a new row receives the document's
		/// data, name, directory and failure info. SysDocBatchViewRequested is set to true whenever
		/// the pattern is in use, even if no row is added.
		/// </summary>
		private bool CheckIfHandledBySysDocBatch(OpenDocumentArgs e)
		{
			bool result = false;
			if (ViewModel.SysDocBatchPatternUse(this.EcoSpace)) // quite awful - but better than to have the pattern in two indepenet places
			{
				var ActiveVMReportObject = ViewModel.SysDocBatchReportCatcherGetActive(this.EcoSpace);
				ActiveVMReportObject.Properties["SysDocBatchViewRequested"].SetValue(true); // we want the MVC and AngularJs to hook in and open this viewmodel
				var editcol = ActiveVMReportObject.Properties["SysDocs"] as ObjectListPropertyAdapter;
				if (editcol != null) // paranoid check
				{
					var newrow = editcol.AddNew() as IObject;
					newrow.Properties.TryGetName("InfoOnFailed").AsObject = e.InfoOnFailed;
					newrow.Properties.TryGetName("DocData").AsObject = e.OpenDocumentData;
					newrow.Properties.TryGetName("DocName").AsObject = e.Reportname;
					newrow.Properties.TryGetName("DocDirectory").AsObject = e.ReportDirectoryName;
					newrow.Properties.TryGetName("IsReport").AsObject = true;
					result = true;
				}
			}
			return result;
		}

		string _usersessioncombo;
		Action<TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper> _actionToReturnEs;

		TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper _esWrapper;
		HubConnection _Connection;
		HubConnection _Proxy;
		string _ConnectionUrl;
		Exception _ConnectionLastError;

		private List<OnInitiateUserDownloadOfDataArgs> _generalDownloadMailbox = new List<OnInitiateUserDownloadOfDataArgs>();
		private OpenDocumentArgs _generatedReportMailbox;

		/// <summary>
		/// Hands over the waiting report and clears the mailbox, so each report is delivered once.
		/// Returns null when the mailbox is empty.
		/// </summary>
		public OpenDocumentArgs HandOverGeneratedReport()
		{
			var result = _generatedReportMailbox;
			_generatedReportMailbox = null;
			return result;
		}

		/// <summary>
		/// The flag means the enable and visible results of the global actions must be recomputed.
		/// The generation counts changes, starting at -1. The per-client map records the generation
		/// each client was last sent.
		/// </summary>
		bool _GlobalActionsOutOfDate = false;
		int _GlobalActionGeneration = -1;
		Eco.Subscription.EventSubscriber _GlobalActionsEventSubscriber;
		Dictionary<string, int> _GlobalActionGenerationPerClient = new Dictionary<string, int>();

		/// <summary>
		/// Any change reported by the subscription sets the flag and increments the generation.
		/// Clients are nudged only on the first change since the last recompute. Example: with
		/// generation 3 and the flag false, a change gives generation 4 and a nudge. A second
		/// change before the recompute gives generation 5 and no nudge.
		/// </summary>
		private void SetupGlobalActionSubscription()
		{
			_GlobalActionsEventSubscriber = new Eco.Subscription.EventSubscriber();
			_GlobalActionsOutOfDate = true;
			_GlobalActionsEventSubscriber.Receive += (s, e) =>
			{
				var wasset = !_GlobalActionsOutOfDate; // only at down-transition we tell someone
				_GlobalActionsOutOfDate = true;
				_GlobalActionGeneration++;
				if (wasset)
					SignalLiveClientsWeGotNews();
				System.Diagnostics.Debug.WriteLine("_GlobalActionsOutOfDate");
			};
		}

		/// <summary>
		/// When the results are out of date, this re-adds the subscription, reads IsEnabled and
		/// IsVisible for every global action (which both computes and subscribes them), and clears
		/// the flag. The generation is read before that work, so a change arriving during it makes
		/// the next call send again. The result is true for a new client, for a changed generation,
		/// or when the caller passed true. Example: client "c1" last got 4 and the generation is 5,
		/// so the result is true and 5 is stored.
		/// </summary>
		internal bool DecideIfWeNeedToSendGlobalActionEnableVisibleInfo(bool attachGlobalActionEnableVisibleInfo, string clientId)
		{
			var myGeneration = _GlobalActionGeneration;
			if (_GlobalActionsOutOfDate)// try to do this as infrequently as possible - basically once per change in eanbe - since it only triggers on set of var (not every OCL Evolve is fine for led view)
			{
				if (_esWrapper?.EcoSpace == null)
					return false;
				if (_GlobalActionsEventSubscriber == null || _GlobalActionsEventSubscriber.AsISubscriber == null)
					return false;


				// ?. skips adding the subscription when the service exposes no publisher.
				_esWrapper.EcoSpace.GetEcoService<IAsyncSupportService>().PerformTaskNowIfInAsyncThread(() =>
				{
					_esWrapper.EcoSpace.GetEcoService<IGlobalActionAndAccessGroupService>().ChangeInAnyGlobalActionEnableOrVisiblePublisher?.AddSubscription(_GlobalActionsEventSubscriber.AsISubscriber);
				});

				_GlobalActionsOutOfDate = false;
				var gs = _esWrapper.EcoSpace.GetEcoService<IGlobalActionAndAccessGroupService>();
				var actions = ViewModelDefinitionsInApplication.GetActionsRuntime(_esWrapper.EcoSpace.GetType()).GlobalActions;
				foreach (var a in actions)
				{
					var mem = gs.GetGlobalActionRuntimeResultMemory(a); // calculate and subscribe
					var w = mem.IsEnabled;  // calculate and subscribe
					var s = mem.IsVisible;  // calculate and subscribe
				}
			}

			lock (_GlobalActionGenerationPerClient)
			{
				if (clientId == null)
				{ // happens on autopull without post-vars - use an empty-string as key for this case
					// A null client id is stored under the empty string, so all calls without a
					// client id share one entry.
					clientId = "";
				}
				if (!_GlobalActionGenerationPerClient.ContainsKey(clientId))
				{
					_GlobalActionGenerationPerClient.Add(clientId, myGeneration);
					attachGlobalActionEnableVisibleInfo = true;
				}
				else
				{
					if (_GlobalActionGenerationPerClient[clientId] != myGeneration)
					{
						attachGlobalActionEnableVisibleInfo = true;
					} // else we already attached that to the client	
					_GlobalActionGenerationPerClient[clientId] = myGeneration;
				}
			}
			return attachGlobalActionEnableVisibleInfo;
		}

		/// <summary>
		/// Flags every other view model of this app to refresh its user sidebar on its next pull.
		/// The calling view model is left alone.
		/// </summary>
		internal void PossibleChangeOfUserSidebarShowFromThis(StreamingViewModel streamingViewModel)
		{
			_StreamingAppInstancesLock.EnterReadLock();
			try
			{
				foreach (var item in ViewModels.Values.ToArray())
				{
					if (item != streamingViewModel)
						item.Refresh__UserSidebarShowMemory_OnNextPull = true;
				}
			}
			finally
			{
				_StreamingAppInstancesLock.ExitReadLock();
			}
		}

		public Dictionary<string, StreamingViewModel> ViewModels { get { return _ViewModels; } }

		Exception _LastAsyncErrorException;
		public Exception LastAsyncErrorException
		{
			get { return _LastAsyncErrorException; }
			set { _LastAsyncErrorException = value; }
		}

		/// <summary>
		/// VMClassId has the form "id;ViewName" and needs at least one ';'. For example,
		/// "42;Orders" gives idpart "42" and classpart "Orders". An unknown view name switches to
		/// RedirectView with "$null$" when that view exists. An open model matching the full id or
		/// its pre-save id, with the same parent and not denied access, is reused if access groups
		/// allow it. Otherwise a new model with a fresh Guid is created. Pending on-show and modal
		/// registrations are applied to whichever model is returned.
		/// </summary>
		public StreamingViewModel OpenOrFindExistingViewModel(string VMClassId, string ucparentid = "", bool internalRequestLikeFromModal = false)
		{
			var splits = VMClassId.Split(';');
			var idpart = splits[0];
			var classpart = splits[1];
			bool handlingredirectviewfor_notfound = false;
			var vmclassidOrigianlUsedInNavigate = VMClassId; // For the <A href style redirect we need the URL that WAS

			StreamingViewModel vmhadbadaccessrights = null;
			if (!ViewModelDefinitionsInApplication.HasViewModel(classpart, _esWrapper.EcoSpace.GetType()))
			{
				//All url's leads to this (debug behavable) window - this if should only hit in production code - there are no way to create a view with a name the server does not ahve
				Logging(string.Format("Not able to find viewmodel {0} among the {1} viewmodels in the EcoSpace.", classpart, ViewModelDefinitionsInApplication.ViewModels(_esWrapper.EcoSpace.GetType()).Count));
				if (ViewModelDefinitionsInApplication.HasViewModel("RedirectView", _esWrapper.EcoSpace.GetType()))
				{
					// Only classpart and idpart change. The search below still compares against
					// the original VMClassId, and vmclassidOrigianlUsedInNavigate keeps it for
					// RawURL.
					idpart = "$null$";
					classpart = "RedirectView";
					handlingredirectviewfor_notfound = true;
				}
			}
			foreach (var item in ViewModels)
			{
				if (item.Value.VMClassIdInclUniqifyView == VMClassId || item.Value.VMClassIdPriorToSave == VMClassId)
				{
					if ((!item.Value.WasAccessDenied) && item.Value.UCParentId.ToString() == ucparentid)
					{
						// The model was matched through its pre-save id, so the client is told the
						// new id. This is skipped while handling a missing-page redirect.
						if (item.Value.VMClassId != VMClassId && item.Value.VMClassIdInclUniqifyView != VMClassId)
						{
							if (handlingredirectviewfor_notfound == false)
								item.Value.InformClientThatIdWasChanged(VMClassId, item.Value.VMClassId);
						}
						Logging("Found and returning existing viewmodel " + VMClassId + " id " + item.Key + " "
							+ ((string.IsNullOrEmpty(ucparentid) ? "" : " ucparentid: " + ucparentid)));
						item.Value.PruneMessagesFromNavigations();
						CheckOnShowExpression(item.Value);
						CheckModalStarterAction(item.Value);


						ActionTraceNavigateView(item.Value);
						if (handlingredirectviewfor_notfound)
						{
							HandleMissingPageRedirect(item.Value, vmclassidOrigianlUsedInNavigate);
						}

						// If access groups hide the model now, the loop goes on and a new model is
						// created below. Setting LastClientContact keeps PruneStaleVMs from
						// freeing a model that is in use.
						if (item.Value.ViewModel.VisibleDueToAccessGroups(_esWrapper.EcoSpace, item.Value.ViewModel.RootObject?.AsIObject()))
						{
							item.Value.LastClientContact = DateTime.Now;
							return item.Value; // pefectly fine and rockin - keep using this - matches the idpart and class - and the GET params is not in conflict
						}
					}
					else
						vmhadbadaccessrights = item.Value;
				}
			}
			//Loop end - and discard the vmhadbadaccessrights if any,...it will be removed later on...
			if (vmhadbadaccessrights != null)
				vmhadbadaccessrights.CleanForFree();
			// Example: idpart "$null$,3" gives vmclassidOrg "$null$", while "$null$" and "42" are
			// kept as they are. The uniqified form stays in VMClassIdInclUniqifyView.
			var vmclassidOrg = idpart;

			if (idpart.StartsWith("$null$") && !(idpart == "$null$"))
			{
				//  We NEVER reuse this viewmodel under another view-name for always new viewmodels - view names MUST be unique!
				vmclassidOrg = "$null$";
			}
			var svm = new StreamingViewModel(classpart, this._esWrapper, vmclassidOrg, Guid.NewGuid(), this, ucparentid);

			var identity = svm.Identity.ToString();
			svm.VMClassIdInclUniqifyView = VMClassId;
			// The new model is keyed by its Guid identity, so two models for the same view never
			// collide in the dictionary.
			ViewModels.Add(identity, svm);
			Logging("Creating new " + classpart + " viewmodel " + VMClassId + " id " + identity + " "
				+ ((string.IsNullOrEmpty(ucparentid) ? "" : " ucparentid: " + ucparentid)));

			ActionTraceNavigateView(svm);
			// Must run before CheckOnShowExpression. A pending on-show registration made for the
			// plain id is moved to the uniqified id before it is consumed.
			PossiblyUpgradeVMClassIdToOneInclUniqify(svm.VMClassId, svm.VMClassIdInclUniqifyView);
			CheckOnShowExpression(svm);
			CheckModalStarterAction(svm);
			if (handlingredirectviewfor_notfound)
			{
				HandleMissingPageRedirect(svm, vmclassidOrigianlUsedInNavigate);
			}


			svm.LastClientContact = DateTime.Now;
			return svm;
		}

		/// <summary>
		/// Sets the OCL variables ErrorCode to "404" and RawURL to the path that was requested,
		/// records that path on the model, and redirects. It then also sets RawURL on the first
		/// open model named RedirectView.
		/// </summary>
		private void HandleMissingPageRedirect(StreamingViewModel vm, string vMClassIdPriorToRedirect)
		{
			vm.ViewModel.SetOclVariableValueFromName("ErrorCode", "404");
			vm.ViewModel.SetOclVariableValueFromName("RawURL", vMClassIdPriorToRedirect);
			vm.SetVMClassIdPriorToSaveForUseByPageNotFound(vMClassIdPriorToRedirect);
			Logging("Streaming VM 404 path=" + vMClassIdPriorToRedirect
					+ " will redirect to RedirectView");
			vm.Redirect("RedirectView", null, "AccessDenied", false, false, "", false, true);
			foreach (var item in ViewModels.Values)
			{
				if (item.ViewModel.Name == "RedirectView")
				{
					item.ViewModel.SetOclVariableValueFromName("RawURL", vMClassIdPriorToRedirect);
					break;
				}
			}
		}

		//mechanism to open a view in a modal and refresh the original on closing
		string _ModalStarterActionId;
		string _ModalStarterActionvMClassName;
		string _ModalStarterAction;
		bool _ModalStarterOwnersReadOnlyMode;
		DisplayModeEnum _ModalStarterDisplayMode;
		/// <summary>
		/// Stores one pending modal or popup registration. The next CheckModalStarterAction, on the
		/// next open or find of any view model, consumes it. If the target model, whose id is
		/// contextId + ";" + vMClassName, is already open, its read-only mode and display mode are
		/// set at once.
		/// </summary>
		public void RegisterModalStarterAction(string contextId, string vMClassName, string action, bool ownersReadOnlyMode, bool isPopupAndNotModal)
		{
			_ModalStarterActionId = contextId;
			_ModalStarterActionvMClassName = vMClassName;
			_ModalStarterAction = action;
			_ModalStarterOwnersReadOnlyMode = ownersReadOnlyMode;
			if (isPopupAndNotModal)
				_ModalStarterDisplayMode = DisplayModeEnum.Popup;
			else
				_ModalStarterDisplayMode = DisplayModeEnum.Modal;
			foreach (var item in ViewModels.Values)
			{
				if (item.VMClassId == contextId + ";" + vMClassName)
				{
					item.ViewModel.SetReadOnlyModeIfExists(ownersReadOnlyMode);
					item.ViewModel.DisplayMode = _ModalStarterDisplayMode;
					break;
				}
			}
		}
		/// <summary>
		/// Passes the pending values on, which are null when nothing is registered, and clears
		/// them, so each registration reaches only one view model. The read-only flag is not
		/// cleared and keeps its last value.
		/// </summary>
		private void CheckModalStarterAction(StreamingViewModel svm)
		{
			svm.ModalStarterActionForModalOkExpression(_ModalStarterActionId, _ModalStarterActionvMClassName, _ModalStarterAction, _ModalStarterOwnersReadOnlyMode, _ModalStarterDisplayMode);
			_ModalStarterActionId = null;
			_ModalStarterActionvMClassName = null;
			_ModalStarterAction = null;
			_ModalStarterDisplayMode = DisplayModeEnum.Unknown;
		}

		/// <summary>
		/// Moves a pending on-show target from the plain id to its uniqified form when they match.
		/// </summary>
		void PossiblyUpgradeVMClassIdToOneInclUniqify(string VMClassId, string VMClassIdInclUniqifyView)
		{
			if (_nextExcpectedShow_VMClassIdInclUniqifyView == VMClassId)
				_nextExcpectedShow_VMClassIdInclUniqifyView = VMClassIdInclUniqifyView;

		}
		Eco.ObjectRepresentation.IObjectList _dirtyListAsAResultOfRootExpressionExecute;
		string _nextExcpectedShow_VMClassIdInclUniqifyView;
		AbstractActionRuntime _nextExcpectedShow_Action;
		StreamingViewModel _startingsvm;
		IElement _startingobject;

		/// <summary>
		/// Passes the pending on-show registration to the model and then clears it. The target id
		/// is reset to "" rather than null.
		/// </summary>
		void CheckOnShowExpression(StreamingViewModel svm)
		{
			svm.CheckOnShowExpression(_startingobject, _startingsvm, _nextExcpectedShow_VMClassIdInclUniqifyView, _nextExcpectedShow_Action, _dirtyListAsAResultOfRootExpressionExecute);

			_nextExcpectedShow_VMClassIdInclUniqifyView = "";
			_nextExcpectedShow_Action = null;
			_dirtyListAsAResultOfRootExpressionExecute = null;
			_startingsvm = null;
			_startingobject = null;
		}

		/// <summary>
		/// Stores an action to run when the view with this uniqified id is shown. If such a model
		/// is already open, it is applied and consumed at once. Otherwise it waits for the next
		/// OpenOrFindExistingViewModel.
		/// </summary>
		public void RegisterActionForOnShowExecution(IElement startingobject, StreamingViewModel startingsvm, string vmclassIdInclUniqifyView, AbstractActionRuntime abstractActionRuntime, IObjectList dirtyListAsAResultOfRootExpressionExecute)
		{
			_nextExcpectedShow_VMClassIdInclUniqifyView = vmclassIdInclUniqifyView;
			_nextExcpectedShow_Action = abstractActionRuntime;
			_dirtyListAsAResultOfRootExpressionExecute = dirtyListAsAResultOfRootExpressionExecute;
			_startingsvm = startingsvm;
			_startingobject = startingobject;
			foreach (var item in ViewModels.Values)
			{
				if (item.VMClassIdInclUniqifyView == vmclassIdInclUniqifyView)
				{
					CheckOnShowExpression(item);
					break;
				}
			}
		}


		/// <summary>
		/// Passes the low-memory flag on to every view model and to the global action subscriber.
		/// </summary>
		public void PruneResources(bool LowMemoryCondition)
		{
			foreach (var item in ViewModels.Values.ToArray())
			{
				item.PruneResources(LowMemoryCondition);
			}
			_GlobalActionsEventSubscriber.PruneResources(LowMemoryCondition);
		}

		/// <summary>
		/// Collects runtime data for every app under the registry read lock, passing depth 10 to
		/// each.
		/// </summary>
		public static AllStreamingAppRuntimeInformation GetDebugInfo()
		{
			AllStreamingAppRuntimeInformation result = new AllStreamingAppRuntimeInformation();
			_StreamingAppInstancesLock.EnterReadLock();
			try
			{
				var settings = new DebugSettingsStack();
				foreach (var item in _StreamingAppInstances)
				{
					var p = item.Value.GetRuntimeInformation(item.Value, settings, 10) as StreamingAppRuntimeInformation;
					result.AllStreamingAppsRuntimeInformation.Add(p);
				}
			}
			finally
			{
				_StreamingAppInstancesLock.ExitReadLock();

			}
			return result;
		}
		/// <summary>
		/// Builds the "id;ViewName" target for a main menu action and always returns "ok". A
		/// disabled global action yields "$null$;AccessDenied". Otherwise the root expression is
		/// evaluated; a null result gives "$null$" (plus ",n" when always-new), and an object gives
		/// its external id. Example: unrooted, always-new, with the counter at 2, the result is
		/// "$null$,2;Orders" and the counter becomes 3. An action name not in
		/// AllActionsByUniqifiedName makes the dictionary indexer throw.
		/// </summary>
		public string GetVMClassIdForMAINMENUAction(string action, out string vmclassid)
		{
			var result = "ok";
			vmclassid = "";
			var mmitem = ViewModelDefinitionsInApplication.GetActionsRuntime(_esWrapper.EcoSpace.GetType()).AllActionsByUniqifiedName[action];

			if (mmitem is GlobalActionRuntime g)
			{
				var mem = _esWrapper.EcoSpace.GetEcoService<IGlobalActionAndAccessGroupService>().GetGlobalActionRuntimeResultMemory(g);
				bool ensuredEnable = false;
				// IsEnabled is read on the EcoSpace's async thread, and this thread waits for the
				// result.
				_esWrapper.EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(() =>
				{
					ensuredEnable = mem.IsEnabled;
				});
				if (!ensuredEnable)
				{
					vmclassid = "$null$;AccessDenied";
					return result;
				}
			}

			Eco.ObjectRepresentation.IObject theresult = null;
			if (!string.IsNullOrEmpty(mmitem.ViewModelRootObjectExpression))
			{
				_esWrapper.EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(() =>
				{
					// The expression is evaluated inside PotentialAutoSave, with the action's
					// AutoSave setting, on the async thread.
					using (var p = new PotentialAutoSave(_esWrapper.EcoSpace, mmitem.AutoSave))
					{
						theresult = _esWrapper.EcoSpace.GetActionLanguageService().Evaluate(mmitem.ViewModelRootObjectExpression) as Eco.ObjectRepresentation.IObject;
					}
				});
			}
			if (theresult == null || theresult.IsNull())
			{
				vmclassid = "$null$";
				if (_esWrapper.EcoSpace.GlobalUnRootedAlwaysNew)
				{
					vmclassid += "," + UniqifyNullForAlwaysNewViews++.ToString();
				}
			}
			else
				vmclassid = _esWrapper.EcoSpace.GetEcoService<IExternalIdService>().IdForObject(theresult);
			vmclassid += ";" + mmitem.BringUpViewModel_RuntimeName;
			if (!string.IsNullOrEmpty(mmitem.ViewModelExecuteExpressionOnShow))
			{
				// Registered with no starting object or model, so the on-show expression runs when
				// the target view is next opened or found.
				RegisterActionForOnShowExecution(null, null, vmclassid, mmitem, null);
			}

			return result;
		}

		private TimeSpan _lockedLongestTime = new TimeSpan();
		DateTime _lockedLastEnterTime;
		/// <summary>
		/// Wraps Monitor.TryEnter on this instance. Only a successful entry increments _locked and
		/// stamps the entry time, so only a true result may be followed by Exit.
		/// </summary>
		public bool TryEnter(int mstowait)
		{
			var result = false;
			Monitor.TryEnter(this, mstowait, ref result);
			if (result)
			{
				_locked++;
				_lockedLastEnterTime = DateTime.UtcNow;
			}
			return result;
		}
		public void Enter()
		{
			Monitor.Enter(this);
			_locked++;
			_lockedLastEnterTime = DateTime.UtcNow;
		}



		/// <summary>
		/// Must follow a successful TryEnter or Enter on the same thread. It records the longest
		/// time held and releases the monitor. The time is measured from the most recent entry,
		/// even for nested entries.
		/// </summary>
		public void Exit()
		{
			_locked--;
			var took = DateTime.UtcNow - _lockedLastEnterTime;
			if (took > _lockedLongestTime)
				_lockedLongestTime = took;
			Monitor.Exit(this);
		}

		/// <summary>
		/// Shared by all apps. The list exists only after a model with a valid SysTurnkeyTrace
		/// class has been seen. Trace calls check _traceIsOn, and ActionTraceCommon also needs the
		/// list to be non-null.
		/// </summary>
		private static List<TraceRow> _listOfUnSavedTraceRows = null;
		private static bool _traceIsOn = false;
		private static string _traceIsCheckedForChecksum = null;

		private static IClass _systurnkeytraceclass = null;



		/// <summary>
		/// Checks once per distinct model checksum whether a class SysTurnkeyTrace exists with
		/// seven string attributes: Usersessioncombo, TypeOfTrace, ClassName, Idstring,
		/// Defaultstringrep, Level and Action. If so, it creates the queue, turns tracing on and
		/// queues a TRACESTART row. A class with the wrong shape turns tracing off. A missing class
		/// leaves the flag as it was.
		/// </summary>
		private static void ConsiderTraceStart(DefaultEcoSpace es, string currentModelChecksum)
		{
			if (_traceIsCheckedForChecksum == currentModelChecksum)
				return;
			_traceIsCheckedForChecksum = currentModelChecksum;
			var clas = es.TypeSystem.GetClassifierByName("SysTurnkeyTrace") as IClass;
			if (clas != null)
			{
				_systurnkeytraceclass = clas; // all creation of new sys records and insert should be in a with lock this
				var feature_usersessioncombo = clas.AllStructuralFeatures.GetItemByName("Usersessioncombo");
				var feature_TypeOfTrace = clas.AllStructuralFeatures.GetItemByName("TypeOfTrace");
				var feature_ClassName = clas.AllStructuralFeatures.GetItemByName("ClassName");
				var feature_Idstring = clas.AllStructuralFeatures.GetItemByName("Idstring");
				var feature_Defaultstringrep = clas.AllStructuralFeatures.GetItemByName("Defaultstringrep");
				var feature_Level = clas.AllStructuralFeatures.GetItemByName("Level");
				var feature_Action = clas.AllStructuralFeatures.GetItemByName("Action");


				if (feature_usersessioncombo != null && feature_TypeOfTrace != null && feature_ClassName != null && feature_Idstring != null
					&& feature_Defaultstringrep != null && feature_Level != null && feature_Action != null
					&& feature_usersessioncombo.Type_.ObjectType.StripNullable() == typeof(string)
					&& feature_TypeOfTrace.Type_.ObjectType.StripNullable() == typeof(string)
					&& feature_ClassName.Type_.ObjectType.StripNullable() == typeof(string)
					&& feature_Idstring.Type_.ObjectType.StripNullable() == typeof(string)
					&& feature_Defaultstringrep.Type_.ObjectType.StripNullable() == typeof(string)
					&& feature_Level.Type_.ObjectType.StripNullable() == typeof(string)
					&& feature_Action.Type_.ObjectType.StripNullable() == typeof(string)
					)
				{
					_listOfUnSavedTraceRows = new List<TraceRow>();
					_traceIsOn = true;
					AppCompleteGenericCommon.Common.CentralLogging("SysTurnkeyTrace found and pattern is valid - TraceIsOn=true");
					ActionTraceCommon(_traceIsCheckedForChecksum ?? "nullchecksum", "TRACESTART", "TRACESTART", "TRACESTART", "TRACESTART", "TRACESTART", "TRACESTART");
				}
				else
				{
					_traceIsOn = false;
					AppCompleteGenericCommon.Common.CentralLogging("SysTurnkeyTrace found BUT pattern is invalid - TraceIsOn=false");
				}
			}
			else
			{
				AppCompleteGenericCommon.Common.CentralLogging("SysTurnkeyTrace NOT found - TraceIsOn=false");
			}
		}
		/// <summary>
		/// Queues an "Action" trace row in which the level and action text are stored as given,
		/// only when tracing is on.
		/// </summary>
		public void ActionTrace(StreamingViewModel svm, string level, string action)
		{
			if (_traceIsOn)
			{
				GetTraceRootObjectString(svm, out var cname, out var idstring, out var defaultstringrep);
				ActionTraceCommon(Usersessioncombo, "Action", cname, idstring, defaultstringrep, level, action);
			}
		}
		/// <summary>
		/// Takes all queued rows under the list lock, then borrows a separate EcoSpace with session
		/// and user "SysTurnkeyTrace" and database "A0". It creates one trace object per row, sets
		/// CreateTime when a DateTime attribute of that name exists, and saves all dirty objects.
		/// The EcoSpace is returned in finally. Rows already taken are dropped if the trace class
		/// is null.
		/// </summary>
		private static void ActionTraceFlushQueue()
		{
			if (!_traceIsOn)
				return;
			TraceRow[] todo = null;
			var lst = _listOfUnSavedTraceRows;
			if (lst != null)
			{
				lock (lst)
				{
					todo = lst.ToArray();
					lst.Clear();
				}
				var clas = _systurnkeytraceclass;
				if (clas == null)
					return;

				TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceRequestInfo requestinfo = new TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceRequestInfo();
				requestinfo.SessionID = "SysTurnkeyTrace";
				requestinfo.UserName = "SysTurnkeyTrace";
				requestinfo.databaseID = "A0";


				var whackwrapper = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.BorrowEcoSpace(requestinfo) as TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper;
				try
				{
					foreach (var item in todo)
					{
						var o = whackwrapper.EcoSpace.ObjectFactory.CreateNewObject(clas);
						o.Properties["Usersessioncombo"].SetValue(item.Usersessioncombo);
						o.Properties["TypeOfTrace"].SetValue(item.TypeOfTrace);
						o.Properties["ClassName"].SetValue(item.ClassName);
						o.Properties["Idstring"].SetValue(item.Idstring);
						o.Properties["Defaultstringrep"].SetValue(item.Defaultstringrep);
						o.Properties["Level"].SetValue(item.Level);
						string length = o.Properties["Action"].StructuralFeature.TaggedValues.ValueForTag(EcoTaggedValues.Length.Tag, "-1");
						// Truncates to one character less than the tagged Length. Example: a
						// length of 10 and a 15-character action keep 9 characters. The default
						// tag value "-1" and empty actions are not truncated.
						if (item.Action.Length > 0 && (Int32.TryParse(length, out int i)) && i > 0 && i < item.Action.Length)
							item.Action = item.Action.Substring(0, i - 1);

						o.Properties["Action"].SetValue(item.Action);
						var prop = o.Properties["CreateTime"];
						if (prop != null && prop.StructuralFeature.Type_.ObjectType.StripNullable() == typeof(DateTime))
						{
							prop.SetValue(item.Time);
						}
					}
					whackwrapper.EcoSpace.Persistence.UpdateDatabaseWithList(whackwrapper.EcoSpace.GetEcoService<IDirtyListService>().AllDirtyObjects());
				}
				finally
				{
					TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.ReturnEcoSpace(whackwrapper);
				}
			}
		}


		/// <summary>
		/// Queues a row stamped with local time under the list's lock. Nothing is queued while the
		/// list is null.
		/// </summary>
		private static void ActionTraceCommon(string usersessioncombo, string typeoftrace, string classname, string idstring, string defaultstringrep, string level, string action)
		{
			var lst = _listOfUnSavedTraceRows;
			if (lst != null)
			{
				lock (lst)
				{
					lst.Add(new TraceRow() { Usersessioncombo = usersessioncombo, TypeOfTrace = typeoftrace, ClassName = classname, Idstring = idstring, Defaultstringrep = defaultstringrep, Level = level, Action = action, Time = DateTime.Now });
				}
			}
		}

		/// <summary>
		/// Starts from "unknown", "null" and "". With a view model present, classname is the root
		/// view class name and idstring is the view name. defaultstringrep is filled only when the
		/// root object exists and is not deleted.
		/// </summary>
		private void GetTraceRootObjectString(StreamingViewModel svm, out string classname, out string idstring, out string defaultstringrep)
		{
			classname = "unknown";
			idstring = "null";
			defaultstringrep = "";
			if (svm.ViewModel != null)
			{
				classname = svm.ViewModel.RootViewModelClass.IClass.Name;
				idstring = svm.ViewModel.Name;
				if (svm.ViewModel.RootObject != null && !svm.ViewModel.RootObject.AsIObject().Deleted)
				{
					if ((svm.ViewModel.RootObject.AsIObject() as IElement).AsObject != null
						&& (svm.ViewModel.RootObject.AsIObject() as IObjectContainer).UmlClass != null)
					{
						var id = svm.ViewModel.RootObject.AsIObject().ExternalId();
						var parts = id.Split('!');
						if (parts.Length > 1)
							id = parts[1];
						id = (svm.ViewModel.RootObject.AsIObject() as IObjectContainer).UmlClass.IModelElement.Name + "!" + id;

					}
					defaultstringrep = svm.ViewModel.RootObject.AsIObject().DefaultStringRepresentation;
				}
			}
		}


		/// <summary>
		/// Queues an "Exception" trace row, storing the exception type as the level and the message
		/// as the action, only when tracing is on.
		/// </summary>
		public void ExceptionTrace(StreamingViewModel svm, string exceptionType, string message)
		{
			if (_traceIsOn)
			{
				GetTraceRootObjectString(svm, out var cname, out var idstring, out var defaultstringrep);
				ActionTraceCommon(Usersessioncombo, "Exception", cname, idstring, defaultstringrep, exceptionType, message);
			}
		}

		/// <summary>
		/// Parses a view definition from XML. If the view is unknown or its meta checksum differs,
		/// the definition is injected and every open model of that view in every app is closed.
		/// Outside the lock, when something was closed, the view is re-rendered and marked for
		/// reload, and all clients are nudged. If nothing was closed, the new definition is only
		/// stored.
		/// </summary>
		public static void LocalDesignerUpdate(string viewmodelasxml, Type estype)
		{
			bool didchange = false;
			string viewname = "";
			var aviewmodel = ViewModelRTCreator.LoadFromXmlString(viewmodelasxml);
			_StreamingAppInstancesLock.EnterReadLock();
			try
			{
				viewname = aviewmodel.GetViewModelName();
				var vm = (ViewModelRTCreator)ViewModelDefinitionsInApplication.ViewModelFromIdentity(aviewmodel.GetViewModelIdentity(), estype);
				if (vm == null || vm.GetMetaChecksum(estype) != aviewmodel.GetMetaChecksum(estype))
				{
					ViewModelDefinitionsInApplication.InjectViewModelWithName(viewname, aviewmodel, estype);
					foreach (var app in _StreamingAppInstances.Values)
					{
						foreach (var item in ((app.ViewModels.ToArray()))) // since app.CloseAndRemove modifies the original
						{
							if (item.Value.ViewModel.Name == viewname)
							{
								didchange = true;
								app.CloseAndRemove(item.Value);
							}
						}
					}

				}
			}
			finally
			{
				_StreamingAppInstancesLock.ExitReadLock();
			}
			if (didchange)
			{
				ViewOverrideLogic.InvalidateAndForceReRenderOfViewModelNamed_AngOrBlazor(viewname);
				ConsiderIfSignalLostContextToViewersOfThisToMakeThemReload(viewname);
			}
		}

		/// <summary>
		/// Loads actions and styles from XML: the StylesInModel element is parsed into the current
		/// actions runtime, and the whole document is then loaded as the actions. Every open view
		/// model in every app is closed under the registry read lock. SignalLostContextToAll then
		/// runs after that lock is released, because it takes the lock itself.
		/// </summary>
		public static void LocalDesignerActionsAndStylesUpdate(string stylesasxml, Type estype)
		{

			var aviewmodel = ActionsRTCreator.LoadFromXmlString(stylesasxml);
			var x = aviewmodel.XDoc.Root.Element("StylesInModel");
			aviewmodel.ParseStylesInModel(ViewModelDefinitionsInApplication.GetActionsRuntime(estype), x);
			ViewModelDefinitionsInApplication.ExternalLoadOfActions(estype, aviewmodel.XDoc.ToString());

			_StreamingAppInstancesLock.EnterReadLock();
			try
			{
			foreach (var app in _StreamingAppInstances.Values)
			{
				foreach (var item in ((app.ViewModels.ToArray()))) // since app.CloseAndRemove modifies the original
				{
					app.CloseAndRemove(item.Value);
				}
			}
			}
			finally
			{
				_StreamingAppInstancesLock.ExitReadLock();
			}
			SignalLostContextToAll();
		}
	}
}
