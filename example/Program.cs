// What a game's scripts do with the library, for each client type, against the stand-in servers;
// it also does the engine's part: frames through the engine stand-in, and the quit at the end.
// Usage: Example [host] [pomeloPort] [wsPort] [httpPort] [mqttPort]
using System;
using System.Collections.Generic;
using System.Threading;
using api.hero;
using chat.chatHandler;
using GameNetClient;
using LitJson;
using UnityEngine;
using UserServer.Net;

namespace Example
{
    /// <summary>
    /// The notify that the servers push back on the hero route.
    /// </summary>
    public class HeroNotify : MsgBaseRequest
    {
        /// <summary>
        /// The push payload that HeroNotify carries; Run later prints arrHeroInfo and the first
        /// ucAmount entry of the push it receives on the hero route.
        /// </summary>
        private OnHeroPush hero = new OnHeroPush { ucAmount = new List<double> { 1.1 }, arrHeroInfo = "hero-1", auint = 7, bbool = 0.5f };

        public HeroNotify()
        {
            // The route is taken from the OnHeroPush object, so the notify goes out under that
            // message's route.
            route = hero.route;
        }

        public override void Serialize(JsonData json)
        {
            // The body is written entirely by OnHeroPush.Serialize, so the notify carries exactly
            // the field values set above.
            hero.Serialize(json);
        }
    }

    public class Program
    {
        public static int Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            GameClientCacheMgr cache = GameClientCacheMgr.GetInstance();
            cache.SaveCacheClient(NDClientFactory.CreateNDClient(ClientType.Pomelo, host, args.Length > 1 ? args[1] : "3010"), "pomelo");
            cache.SaveCacheClient(NDClientFactory.CreateNDClient(ClientType.WebSocket, host, args.Length > 2 ? args[2] : "3011", "player-1"), "websocket");
            // The MQTT port (args[4]) is passed before the HTTP host and port (args[3]), which
            // follows the factory's parameter order rather than the command-line order.
            cache.SaveCacheClient(NDClientFactory.CreateNDClient(ClientType.MqttAndHttp, host, args.Length > 4 ? args[4] : "1883", host, args.Length > 3 ? args[3] : "3012"), "mqtt+http");
            bool ok = true;
            foreach (string key in new[] { "pomelo", "websocket", "mqtt+http" })
            {
                // Run sits on the left of && so that every client runs even after an earlier one
                // failed; with the operands swapped, a false ok would skip the remaining runs.
                ok = Run(key, cache.GetCacheClient(key)) && ok;
            }
            EngineLoop.Quit();
            // The exit code is 0 only when all three runs returned true.
            return ok ? 0 : 1;
        }

        private static bool Run(string name, INDGameClient client)
        {
            // Null means the connect callback has not fired yet; RunFrames polls until it turns
            // true or false.
            bool? connected = null;
            client.Connect(result => connected = result);
            // This fails on a timeout of 1000 frames or when the callback reported false.
            if (!RunFrames(() => connected != null) || connected == false)
            {
                Console.WriteLine(name + ": connect failed");
                return false;
            }
            // Counts the events still awaited: one chat reply and one hero push, plus one HTTP
            // reply for the MQTT+HTTP client, which brings that client's total to 3.
            int waiting = 2;
            SendRequest request = new SendRequest { from = "player-1", toName = "player-2", content = "v1", scope = 3 };
            new ChatHandlerService(client).SendRequestSend(request, response =>
            {
                Console.WriteLine("{0}: reply code {1}, from {2}, scope {3}", name, response.code, response.from, response.scope);
                waiting--;
            });
            if (client.GetClientType() == ClientType.MqttAndHttp)
            {
                waiting++;
                new UserService(client).SendRequestCreateUser(new CreateUserRequest { acc_type = "guest", acc_id = "42" }, response =>
                {
                    Console.WriteLine("{0}: create_user HTTP {1}", name, response.HttpCode);
                    waiting--;
                });
            }
            HeroService hero = new HeroService(client);
            // The push handler is registered before the notify is sent, so the handler is already
            // in place by the time a push answers the notify.
            hero.SubscribeOnHero(push =>
            {
                Console.WriteLine("{0}: push {1}, arrHeroInfo {2}, ucAmount {3}", name, push.route, push.arrHeroInfo, push.ucAmount[0]);
                waiting--;
            });
            hero.SendNotify(new HeroNotify());
            // Done is true only if every awaited reply and push arrived within the frame budget;
            // the client is disconnected in either case.
            bool done = RunFrames(() => waiting == 0);
            client.DisConnect();
            Console.WriteLine(name + (done ? ": done" : ": no reply or push"));
            return done;
        }

        private static bool RunFrames(Func<bool> done)
        {
            // Allows at most 1000 frames with a 10 ms sleep between them, which is roughly ten
            // seconds plus the time the frames take.
            for (int i = 0; i < 1000; i++)
            {
                EngineLoop.RunFrame();
                // The predicate is checked right after each frame, so a callback delivered during
                // that frame ends the wait without a further sleep.
                if (done())
                {
                    return true;
                }
                Thread.Sleep(10);
            }
            return false;
        }
    }
}
