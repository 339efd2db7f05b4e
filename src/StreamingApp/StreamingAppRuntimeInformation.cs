/*
 * Holds a status snapshot of one streaming app as public fields, covering session key, view model
 * count, checksum, async errors, locks, queues, CodeDress state and SignalR state. It also holds
 * wrapper information and a list of per-view-model entries. Disposing releases the wrapper
 * information and each listed entry.
 */
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.Services;
using System;
using System.Collections.Generic;
using TurnKeyEcoSpaceWithModelFromServer;

namespace StreamingApp
{
    public class StreamingAppRuntimeInformation : EcoRuntimeInformation
    {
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
        private bool disposedValue;

        /// <summary>
        /// Dispose(true) sets this to null, so reads after disposal must check for null.
        /// </summary>
        public List<StreamingViewModelRuntimeInformation> StreamingViewModelRuntimeInformation = new List<StreamingViewModelRuntimeInformation>();

        /// <summary>
        /// The wrapper entry is disposed whether or not disposing is true, but list entries only
        /// when it is true. The list is then cleared and set to null, and later calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                TurnKeyEcoSpaceWrapperRuntimeInformation?.Dispose();

                if (disposing)
                {

                    if (StreamingViewModelRuntimeInformation != null)
                    {
                        foreach (var p in StreamingViewModelRuntimeInformation)
                        {
                            p?.Dispose();
                        }
                        StreamingViewModelRuntimeInformation.Clear();
                        StreamingViewModelRuntimeInformation = null;
                    }
                }

                disposedValue = true;
            }
        }
    }
}
