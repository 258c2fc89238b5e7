/*
 * Lets callers attach or detach OnHeroPush handlers and send one-way request messages through the
 * game client given at construction.
 */
using GameNetClient;

namespace api.hero
{
    public class HeroService
    {
        private INDGameClient client;

        public HeroService(INDGameClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// 消除
        /// </summary>
        public void UnSubscribeOnHero(System.Action<OnHeroPush> handler, string route = null)
        {
            // A null route, the default, is passed on as is, so the client decides what an absent
            // route means.
            client.UnSubscribe(handler, route);
        }

        /// <summary>
        /// 订阅
        /// </summary>
        public void SubscribeOnHero(System.Action<OnHeroPush> handler, string route = null)
        {
            client.Subscribe(handler, route);
        }

        public void SendNotify(MsgBaseRequest k)
        {
            client.SendNotify(k);
           
        }


    }
}
