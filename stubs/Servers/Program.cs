// The stand-in servers for runs of the example, all on 127.0.0.1: Pomelo game server, WebSocket
// game server, HTTP user server and the MQTT broker.
// Usage: Servers [pomeloPort] [wsPort] [httpPort] [mqttPort] [macKey]
using System;
using System.Threading;

namespace Servers
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int pomeloPort = args.Length > 0 ? int.Parse(args[0]) : 3010;
            int wsPort = args.Length > 1 ? int.Parse(args[1]) : 3011;
            int httpPort = args.Length > 2 ? int.Parse(args[2]) : 3012;
            int mqttPort = args.Length > 3 ? int.Parse(args[3]) : 1883;
            string macKey = args.Length > 4 ? args[4] : "macKey";
            using (new PomeloServer(pomeloPort, 10))
            using (new WsServer(wsPort))
            using (new HttpUserServer(httpPort, macKey))
            using (new MqttBroker(mqttPort))
            {
                Console.WriteLine("Pomelo {0}, WebSocket {1}, HTTP {2}, MQTT {3} on 127.0.0.1; Ctrl+C stops.", pomeloPort, wsPort, httpPort, mqttPort);
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
            }
        }
    }
}
