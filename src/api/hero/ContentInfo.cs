/*
 * Text content record with lists of target ids and image ids plus messageId and templetId.
 * JsonHelper maps it to and from JsonData under keys named after the fields. Both lists start
 * empty rather than null.
 */
using System.Collections.Generic;
using GameNetClient;
using LitJson;

namespace api.hero
{
    public class ContentInfo : MsgBase
    {

        public string content;

        public List<int> targetId = new List<int>();

        public List<string> imageId = new List<string>();

        public int messageId;

        public int templetId;

        public override void DeSerialize(JsonData json)
        {
            content = JsonHelper.ReadBaseType<string>(json, "content");
            targetId = JsonHelper.ReadArrayBaseType<int>(json, "targetId");
            imageId = JsonHelper.ReadArrayBaseType<string>(json, "imageId");
            messageId = JsonHelper.ReadBaseType<int>(json, "messageId");
            templetId = JsonHelper.ReadBaseType<int>(json, "templetId");

        }

        public override void Serialize(JsonData json)
        {
            JsonHelper.WriteBaseType(json, "content", content);
            // Every serialised object also gets a "params" key holding the literal string
            // "params"; DeSerialize never reads it back, so a round trip drops it.
            JsonHelper.WriteBaseType(json, "params", "params");
            JsonHelper.WriteArrayBaseType<int>(json, "targetId", targetId);
            JsonHelper.WriteArrayBaseType<string>(json, "imageId", imageId);
            JsonHelper.WriteBaseType(json, "messageId", messageId);
            JsonHelper.WriteBaseType(json, "templetId", templetId);
        }




    }
}
