/*
 * SignalR hub that keeps connection ids in static sets and groups client ids under an
 * application-level id, so one server call can tell every client in a group to pull fresh data.
 * Connect, reconnect and disconnect events move the caller's connection id between Connected,
 * Disconnected and Stopped under the lock on Connected, while group membership has its own lock on
 * GroupsDict. A stopped connection is removed from every group, but one that only disconnects
 * keeps its group entries, so a reconnect needs no new join.
 */
using Microsoft.AspNet.SignalR;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppCompleteGenericCommon;
using Microsoft.AspNet.SignalR.Hubs;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class ClientPushHub : Hub
    {
        /// <summary>
        /// Static because every hub instance must see the same sets; the lock taken on Connected
        /// also guards Stopped and Disconnected.
        /// </summary>
        public static HashSet<string> Connected = new HashSet<string>();
        public static HashSet<string> Stopped = new HashSet<string>();
        public static HashSet<string> Disconnected = new HashSet<string>();
        /// <summary>
        /// Maps an application-level id to the client ids that joined it, and is read and written
        /// only under its own lock.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GroupsDict = new Dictionary<string, HashSet<string>>();

        public override Task OnConnected()
        {
            lock (Connected)
                Connected.Add(Context.ConnectionId);
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stop)
        {
            ManageDisconnect(stop);
            return base.OnDisconnected(stop);
        }

        public override Task OnReconnected()
        {
            lock (Connected)
            {
                Disconnected.Remove(Context.ConnectionId);
                Connected.Add(Context.ConnectionId);
            }
            return base.OnReconnected(); 
        }

        public void ManageDisconnect(bool stop)
        {
            lock (Connected)
            {
                Connected.Remove(Context.ConnectionId);
                if (stop)
                {
                    Stopped.Add(Context.ConnectionId);
                    // Locks are nested as Connected then GroupsDict, while JoinGroup and
                    // AskClientToPullNowWeGotNews take only GroupsDict, so no opposite nesting
                    // occurs.
                    lock(GroupsDict)
                        foreach (var v in GroupsDict.Values)
                            v.Remove(Context.ConnectionId);
                }
                else
                    Disconnected.Add(Context.ConnectionId);
            }
        }

        /// <summary>
        /// Registers the given clientid rather than the calling connection, creating the set on
        /// first use; joining twice leaves a single entry.
        /// </summary>
        public void JoinGroup(string clientid,string applevelid)
        {
            lock (GroupsDict)
            {
                if (!GroupsDict.ContainsKey(applevelid))
                    GroupsDict.Add(applevelid, new HashSet<string>());
                GroupsDict[applevelid].Add(clientid);
            }
        }

        public void AskClientToPullNowWeGotNews(string applevelid)
        {
            // Stays null when nobody joined applevelid, and then nothing is sent, though the
            // request is still logged.
            List<string> recievers = null;
            lock (GroupsDict)
            {
                HashSet<string> hashSet;
                if (GroupsDict.TryGetValue(applevelid, out hashSet))
                {
                    recievers = hashSet.ToList(); //2018.12.28 Must do a copy in order to avoid a crash below
                }
            }
            Common.CentralLogging("SignalR pullNowWeGotNews for all " + applevelid);
            if (recievers!=null)
                Clients.Clients(recievers).pullNowWeGotNews();
        }

        /// <summary>
        /// Sends straight to one connection id, without looking at groups or the tracked sets.
        /// </summary>
        public void AskSpecificClientToPullNowWeGotNews(string clientid)
        {
            Clients.Client(clientid).pullNowWeGotNews();
        }
    }
}
