/*
 * Response message for route "api.hero.OnHero". Its four fields are filled from JSON and then each
 * is logged to the Unity console.
 */
using System.Collections.Generic;
using GameNetClient;
using LitJson;
using UnityEngine;

namespace api.hero
{
    /// <summary>
    /// 这是等一个方法返回值的定义对象
    /// </summary>
    public class OnHeroPush:MsgBaseResponse
	{
        /// <summary>
        /// Has no initialiser, so it stays null until DeSerialize assigns it.
        /// </summary>
        public List<double> ucAmount;

		public string  arrHeroInfo;

		public byte auint;

		public float  bbool;
        
        

        public OnHeroPush()
        {
            route = "api.hero.OnHero";
        }

        public override void DeSerialize(JsonData json)
        {
			ucAmount = JsonHelper.ReadArrayBaseType<double>(json, "ucAmount");
			arrHeroInfo = JsonHelper.ReadBaseType<string>(json, "arrHeroInfo");
			auint = JsonHelper.ReadBaseType<byte>(json, "auint");
			bbool = JsonHelper.ReadBaseType<float>(json, "bbool");
     
			Debug.Log("ucAmount"+ucAmount);

			Debug.Log("arrHeroInfo"+ arrHeroInfo);
			
			Debug.Log("auint" + auint);
			
			Debug.Log("bbool" + bbool);
		}

        /// <summary>
        /// Writes the four fields under keys named after them; route is not written.
        /// </summary>
        public override void Serialize(JsonData json)
        {
			JsonHelper.WriteBaseType(json, "ucAmount", ucAmount);
			JsonHelper.WriteBaseType(json, "arrHeroInfo", arrHeroInfo);
			JsonHelper.WriteBaseType(json, "auint", auint);
			JsonHelper.WriteBaseType(json, "bbool", bbool);
      
			}

      
        
    }
}
