/*
 * Keeps one process-wide map from string keys to game clients, reached through the instance that
 * GetInstance creates on first call. Saving under a key already present logs a message and keeps
 * the first client. Deleting returns the removed client, or null when the key is absent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameNetClient
{
    /// <summary>
    /// 缓存管理器
    /// </summary>
    public class GameClientCacheMgr : IGameClientCacheMgr
    {
        private Dictionary<string, INDGameClient> _clients;

        private static GameClientCacheMgr _mgr;

        private GameClientCacheMgr()
        {
            _clients = new Dictionary<string, INDGameClient>();
        }

        public static GameClientCacheMgr GetInstance()
        {
            if (_mgr == null)
            {
                _mgr = new GameClientCacheMgr();
            }
            return _mgr;
        }

        /// <summary>
        /// A duplicate key is ignored rather than overwritten, so replacing an entry needs
        /// DelCacheClient first.
        /// </summary>
        public void SaveCacheClient(INDGameClient client,string key)
        {
            if (_clients.ContainsKey(key))
            {
                Debug.LogFormat("The key for GameClient in the cache has exit!You can del the cache first!  key:{0}",key);
                return;
            }
            _clients.Add(key, client);
        }

        public INDGameClient DelCacheClient(string key)
        {
            INDGameClient rt = null;
            if (_clients.ContainsKey(key))
            {
                rt = _clients[key];
                _clients.Remove(key);
            }
            return rt;
        }

        public INDGameClient GetCacheClient(string key)
        {
           INDGameClient rt=null;
           _clients.TryGetValue(key, out rt);
           return rt;
        }
    }
}
