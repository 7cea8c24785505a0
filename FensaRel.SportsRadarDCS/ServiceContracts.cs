using System;
using System.ServiceModel;
using FensaRel.SR3600Manager;

namespace FensaRel.SportsRadar.ServiceContracts
{
    /// <summary>
    /// Clients subscribe here and get each reading back through their callback channel.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ISportRadarDCSCallback))]
    public interface ISubscriptionServer
    {
        [OperationContract]
        Guid SubscribeSpeedEvent(string clientDescription);

        [OperationContract]
        void UnsubscribeSpeedEvent(Guid clientId);
    }

    /// <summary>
    /// The service pushes each reading to the subscriber; nothing comes back.
    /// </summary>
    public interface ISportRadarDCSCallback
    {
        [OperationContract(IsOneWay = true)]
        void SignalSpeedData(SpeedRecord sr);
    }
}
