// Replacement for the MqttModule client library that NDMqGameClient is written against, which no
// registry serves: only the members NDMqGameClient calls, handing the MQTT work on to MQTTnet.
using System;
using System.Buffers;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;

namespace MqttModule
{
    public enum MqttQos
    {
        AtMostOnce,
        AtLeastOnce,
        ExactlyOnce
    }

    public class MqttConnectionArgs
    {
        public string ClientId { get; set; }
        public string Hostname { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public TimeSpan Keepalive { get; set; }
    }

    public class PublishReceivedEventArgs : EventArgs
    {
        public string Topic { get; private set; }
        public byte[] Message { get; private set; }

        public PublishReceivedEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }
    }

    /// <summary>
    /// Events are raised on MQTTnet's threads. Subscribe, Unsubscribe and Publish throw while the
    /// link is down.
    /// </summary>
    public class MqttConnection
    {
        public event EventHandler<PublishReceivedEventArgs> PublishReceived;
        /// <summary>
        /// The link dropped after a connect.
        /// </summary>
        public event EventHandler ConnectionClosed;

        private readonly MqttConnectionArgs args;
        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();

        /// <summary>
        /// persistence and options are not used: NDMqGameClient always passes null.
        /// </summary>
        public MqttConnection(MqttConnectionArgs args, object persistence, object options)
        {
            this.args = args;
            client.ApplicationMessageReceivedAsync += e =>
            {
                PublishReceived?.Invoke(this, new PublishReceivedEventArgs(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            client.DisconnectedAsync += e =>
            {
                if (e.ClientWasConnected)
                {
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
                }
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Connects, then calls back with the result.
        /// </summary>
        public void Connect(Action<bool> callback)
        {
            bool connected;
            try
            {
                MqttClientOptionsBuilder options = new MqttClientOptionsBuilder()
                    .WithTcpServer(args.Hostname, args.Port)
                    .WithClientId(args.ClientId)
                    .WithKeepAlivePeriod(args.Keepalive);
                if (args.Username != null)
                {
                    options.WithCredentials(args.Username, args.Password);
                }
                connected = client.ConnectAsync(options.Build()).GetAwaiter().GetResult().ResultCode == MqttClientConnectResultCode.Success;
            }
            catch (Exception)
            {
                connected = false;
            }
            callback(connected);
        }

        public void Disconnect()
        {
            client.DisconnectAsync().GetAwaiter().GetResult();
        }

        public void Subscribe(string topic, MqttQos qos)
        {
            client.SubscribeAsync(topic, (MqttQualityOfServiceLevel)qos).GetAwaiter().GetResult();
        }

        public void Unsubscribe(string topic)
        {
            client.UnsubscribeAsync(topic).GetAwaiter().GetResult();
        }

        public void Publish(string topic, byte[] message, MqttQos qos, bool retain)
        {
            client.PublishBinaryAsync(topic, message, (MqttQualityOfServiceLevel)qos, retain).GetAwaiter().GetResult();
        }
    }
}
