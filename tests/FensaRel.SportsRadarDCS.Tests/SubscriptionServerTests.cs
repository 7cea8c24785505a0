/*
 * Checks that a subscriber registered over net.tcp receives readings pushed through
 * NotifySubscribers and stops receiving them after it unsubscribes. The server that sends
 * notifications is a separate instance from the one the ServiceHost creates for the client's
 * calls. The test therefore passes only when a subscription made through one instance is seen by
 * the other. A duplex channel with a Subscriber callback acts as the client.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using FensaRel.SportsRadar.ServiceContracts;
using FensaRel.SportsRadarDCS;
using FensaRel.SR3600Manager;
using Xunit;

namespace FensaRel.SportsRadarDCS.Tests
{
    public class SubscriptionServerTests
    {
        /// <summary>
        /// Callbacks run on WCF threads instead of being posted to a synchronization context, so
        /// they are not held up behind the blocked test thread.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false)]
        private class Subscriber : ISportRadarDCSCallback
        {
            public readonly BlockingCollection<SpeedRecord> Received = new BlockingCollection<SpeedRecord>();

            public void SignalSpeedData(SpeedRecord sr)
            {
                Received.Add(sr);
            }
        }

        [Fact]
        public void SubscriberGetsReadingsUntilItUnsubscribes()
        {
            // As in DCS: the server that notifies is created before the host creates its own.
            SubscriptionServer speedServer = new SubscriptionServer();
            // Binding to port 0 lets the OS pick a free port; the listener is stopped right away
            // so the host can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Uri address = new Uri("net.tcp://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
            probe.Stop();

            ServiceHost host = new ServiceHost(typeof(SubscriptionServer), address);
            // Security is off on both the host and client bindings, and the two must match for the
            // client to connect.
            host.AddServiceEndpoint(typeof(ISubscriptionServer), new NetTcpBinding(SecurityMode.None), "SubscriptionServer");
            host.Open();
            try
            {
                Subscriber subscriber = new Subscriber();
                DuplexChannelFactory<ISubscriptionServer> factory = new DuplexChannelFactory<ISubscriptionServer>(
                    new InstanceContext(subscriber), new NetTcpBinding(SecurityMode.None),
                    new EndpointAddress(new Uri(address, "SubscriptionServer")));
                ISubscriptionServer client = factory.CreateChannel();
                Guid id = client.SubscribeSpeedEvent("test client");

                SpeedRecord reading = new SpeedRecord { timestamp = DateTime.Now, speedValueMPH = 45, speedValueKPH = 72.45, speedUnit = "MPH" };
                speedServer.NotifySubscribers(reading);
                SpeedRecord got;
                Assert.True(subscriber.Received.TryTake(out got, TimeSpan.FromSeconds(10)));
                Assert.Equal(45, got.speedValueMPH);
                Assert.Equal(72.45, got.speedValueKPH);
                Assert.Equal("MPH", got.speedUnit);

                client.UnsubscribeSpeedEvent(id);
                speedServer.NotifySubscribers(reading);
                // Waits two seconds; no reading arriving in that time shows the unsubscribe took
                // effect.
                Assert.False(subscriber.Received.TryTake(out got, TimeSpan.FromSeconds(2)));
                factory.Abort();
            }
            finally
            {
                // Aborting in finally releases the port even when an assertion throws.
                host.Abort();
            }
        }
    }
}
