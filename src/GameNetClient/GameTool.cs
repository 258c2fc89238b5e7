/*
 * Writes timestamped warnings to the Unity console, but only while the "log" flag in the timer
 * manager's config is true.
 */
using System;
using LitJson;
using UnityEngine;


namespace GameNetClient
{
    public class GameTool
    {
        public static void Log(string msg)
        {
            // Any exception raised while reading the flag or logging is caught here, so Log never
            // throws to its caller.
            try
            {
                if (PomeloTimerManager.Instance.config["log"].AsBool )
                {
                    UnityEngine.Debug.LogWarning(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "#########" + msg);
                }
               
            }
            catch (Exception)
            {
                
            }
           
        }

        public static JsonData data = null;

    }
}
