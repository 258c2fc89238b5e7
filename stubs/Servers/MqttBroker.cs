// The MQTT broker for runs and tests: MQTTnet.Server on 127.0.0.1. Given a user name, it refuses
// connections that do not bring that user name and password.
using System;
using System.Net;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace Servers
{
    /// <summary>
    /// Construction blocks until the server listens and Dispose blocks until it stops; a null user
    /// name accepts any credentials.
    /// </summary>
    public class MqttBroker : IDisposable
    {
        private readonly MqttServer server;

        public MqttBroker(int port, string userName = null, string password = null)
        {
            MqttServerOptions options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                .WithDefaultEndpointBoundIPV6Address(IPAddress.None)
                .WithDefaultEndpointPort(port)
                .Build();
            server = new MqttServerFactory().CreateMqttServer(options);
            server.ValidatingConnectionAsync += e =>
            {
                if (userName != null && (e.UserName != userName || e.Password != password))
                {
                    e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                }
                return Task.CompletedTask;
            };
            server.StartAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            server.StopAsync().GetAwaiter().GetResult();
            server.Dispose();
        }
    }
}
