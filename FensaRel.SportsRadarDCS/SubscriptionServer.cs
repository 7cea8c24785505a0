/*
 * Keeps the subscribed clients and pushes each speed record to them over WCF duplex callbacks.
 * SubscribeSpeedEvent stores the caller's callback channel under a new Guid, which the client
 * later passes to UnsubscribeSpeedEvent. DCS calls NotifySubscribers for every reading. A
 * subscriber whose callback throws is logged and removed.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using FensaRel.SportsRadar.ServiceContracts;
using FensaRel.SR3600Manager;

namespace FensaRel.SportsRadarDCS
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SubscriptionServer : ISubscriptionServer
    {
        /// <summary>
        /// The dictionary is static, so the DCS-owned instance and the hosted instance share it.
        /// Each constructor call replaces it with a new empty dictionary.
        /// </summary>
        private static IDictionary<Guid, SportsRadarSubscriber> subscribers;
        
        public SubscriptionServer()
        {
            subscribers = new Dictionary<Guid, SportsRadarSubscriber>();
        }

        public void NotifySubscribers(SpeedRecord sr)
        {
            // Iterates over a copy because a failing subscriber is removed during the loop, which
            // would otherwise break enumeration of the live collection.
            foreach (SportsRadarSubscriber subscriber in new List<SportsRadarSubscriber>(subscribers.Values))
            {
                try
                {
                    subscriber.Callback.SignalSpeedData(sr);
                    subscriber.CallCount++;
                }
                catch (Exception ex)
                {
                    DCS.WriteToApplicationLog(ex.Message, System.Diagnostics.EventLogEntryType.Error);
                    DCS.WriteToApplicationLog("Subscriber callback error - removed from subscribers" + subscriber.ClientDescription + ".", System.Diagnostics.EventLogEntryType.Error);
                    this.UnsubscribeSpeedEvent(subscriber.ClientId);
                }
            }
        }

        public Guid SubscribeSpeedEvent(string clientDescription)
        {
            SportsRadarSubscriber newClient = new SportsRadarSubscriber();
            newClient.ClientDescription = clientDescription;
            // GetCallbackChannel depends on OperationContext.Current, so this works only while
            // handling a WCF call over the duplex binding.
            newClient.Callback = OperationContext.Current.GetCallbackChannel<ISportRadarDCSCallback>();
            subscribers.Add(newClient.ClientId, newClient);
            DCS.WriteToApplicationLog("Registered client " + clientDescription + ".", System.Diagnostics.EventLogEntryType.Information);
            return newClient.ClientId;
        }

        public void UnsubscribeSpeedEvent(Guid clientId)
        {
            try
            {
                // An unknown or already removed id makes the indexer throw. The empty catch turns
                // that into a silent no-op, so no log entry is written.
                DCS.WriteToApplicationLog("Unregistered client " + subscribers[clientId].ClientDescription + ".", System.Diagnostics.EventLogEntryType.Information);
                subscribers.Remove(clientId);
            }
            catch (Exception)
            {
            }
        }


    }
}
