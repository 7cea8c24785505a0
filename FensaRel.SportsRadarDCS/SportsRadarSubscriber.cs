/*
 * Holds one client's subscription: a generated identifier, the client's description, the time it
 * subscribed, the duplex callback channel used to push speed records and a delivery count.
 * SubscriptionServer creates these records and keys them by ClientId.
 */
using System;
using System.ServiceModel;
using FensaRel.SportsRadar.ServiceContracts;

namespace FensaRel.SportsRadarDCS
{
    public class SportsRadarSubscriber
    {
       private Guid _clientId;
       private string _clientDescription;
       private DateTime _subscriptionStart;
       private ISportRadarDCSCallback _callback;
       private int _callCount;

        /// <summary>
        /// Each new subscriber gets a fresh random Guid and the local start time before any
        /// property is set.
        /// </summary>
        public SportsRadarSubscriber()
        {
           _clientId = Guid.NewGuid();            
            _subscriptionStart = DateTime.Now;
            _callCount = 0;
        }

        public Guid ClientId
        {
            get { return _clientId; }
            set { _clientId = value; }
        }

        public string ClientDescription
        {
            get { return _clientDescription; }
            set { _clientDescription = value; }
        }

        public DateTime SubscriptionStart
        {
            get { return _subscriptionStart; }
            set { _subscriptionStart = value; }
        }

        /// <summary>
        /// SubscribeSpeedEvent sets this from the caller's OperationContext, and NotifySubscribers
        /// calls SignalSpeedData through it.
        /// </summary>
        public ISportRadarDCSCallback Callback
        {
            get { return _callback; }
            set { _callback = value; }
        }

        /// <summary>
        /// This is incremented only after a callback succeeds, and nothing reads it.
        /// </summary>
        public int CallCount
        {
            get { return _callCount; }
            set { _callCount = value; }
        }
    }
}
