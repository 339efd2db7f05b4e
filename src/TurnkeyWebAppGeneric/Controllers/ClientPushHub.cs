/* This hook works to support the RemoteClient, by sending push request to the client */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TurnkeyWebAppGeneric.Controllers {
  /// <summary>
  /// SignalR hub that records connection ids in static sets shared by every hub instance, and sends
  /// "pullNowWeGotNews" either to every id filed under an applevelid or to one id. Locking on
  /// Connected guards the three id sets, and locking on GroupsDict guards the group map.
  /// </summary>
  public class ClientPushHub : Microsoft.AspNetCore.SignalR.Hub {

    static public HashSet<string> Connected = new HashSet<string>();
    static public HashSet<string> Stopped = new HashSet<string>();
    static public HashSet<string> Disconnected = new HashSet<string>();

    /// <summary>
    /// The HashSet ignores duplicates, so calling JoinGroup twice with the same pair stores one
    /// entry.
    /// </summary>
    static public Dictionary<string, HashSet<string>> GroupsDict = new Dictionary<string, HashSet<string>>(); // applevelid, set of connectionids

    public override Task OnConnectedAsync() {
      lock (Connected) {
        Disconnected.Remove(this.Context.ConnectionId);
        Connected.Add(this.Context.ConnectionId);
      }
      return base.OnConnectedAsync();
    }
    public override Task OnDisconnectedAsync(Exception exception) {
      ManageDisconnect(true);
      return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// With stop true, the id moves to Stopped and is removed from every group, so later group
    /// broadcasts skip it. With stop false, it moves to Disconnected and keeps its groups.
    /// OnDisconnectedAsync always passes true.
    /// </summary>
    public void ManageDisconnect(bool stop) {
      lock (Connected) {
        Connected.Remove(this.Context.ConnectionId);
        if (stop) {
          Stopped.Add(this.Context.ConnectionId);
          lock (GroupsDict) {
            foreach (var item in GroupsDict.Values) {
              item.Remove(this.Context.ConnectionId);
            }
          }
        }
        else
          Disconnected.Add(this.Context.ConnectionId);
      }
    }

    public void JoinGroup(string clientid,string applevelid) {
      lock (GroupsDict) {
        if (!GroupsDict.ContainsKey(applevelid))
          GroupsDict.Add(applevelid, new HashSet<string>());
        GroupsDict[applevelid].Add(clientid);
      }
    }

    public void AskClientToPullNowWeGotNews(string applevelid) {
      List<string> forall = null;
      lock (GroupsDict) {
        HashSet<string> c;
        if (GroupsDict.TryGetValue(applevelid, out c)) {
          // Copying to a list lets the lock be released before sending, so JoinGroup and
          // disconnects are not held up by the send.
          forall = c.ToList();
        }
      }
      AppCompleteGenericCommon.Common.CentralLogging("SignalR pullNowWeGotNews for all " + applevelid);
      // An applevelid that nobody joined leaves forall null, so only the log line is written.
      if (forall != null)
        Clients.Clients(forall).SendAsync("pullNowWeGotNews");
    }

    public void AskSpecificClientToPullNowWeGotNews(string clientid) {
      System.Diagnostics.Debug.Print("SignalR Hub Relaying pullNowWeGotNews to:" + clientid);
      Clients.Client(clientid).SendAsync("pullNowWeGotNews");
    }
  }
}
