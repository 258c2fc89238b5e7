/*
 * Builds a game client from a transport choice and a loosely typed argument list, passing each
 * argument on as its ToString text. In every branch the second argument is parsed with int.Parse,
 * and so is the fourth for MqttAndHttp, so text that is not a number throws FormatException. An
 * unknown ClientType returns null instead of throwing.
 */
using System;

namespace GameNetClient
{
    public class NDClientFactory
    {
        /// <summary>
        /// objs must hold no null among the elements a branch reads, since each one is turned into
        /// a string with ToString.
        /// </summary>
        public static INDGameClient CreateNDClient(ClientType type,params object[] objs)
        {
            switch (type)
            {
                case ClientType.Pomelo:
                    // Pomelo reads the first two arguments and ignores any extras.
                    if (objs.Length < 2)
                    {
                        throw new Exception("Pomelo模式,objs的长度必须不小于2");
                    }
                    return new NDGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()));
                case ClientType.MqttAndHttp:
                    // MqttAndHttp accepts only the exact counts 4, 6, 7, 8, 9 and 10; other
                    // counts, such as 5, throw.
                    if (objs.Length == 4)
                    {
                        return new NDMqGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()), objs[2].ToString(), int.Parse(objs[3].ToString()));
                    }
                    else if (objs.Length == 6)
                    {
                        return new NDMqGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()), objs[2].ToString(), int.Parse(objs[3].ToString()),objs[4].ToString(), objs[5].ToString());
                    }
                    else if (objs.Length == 7)
                    {
                        // With seven arguments a null goes in as the sixth constructor argument,
                        // and objs[5] and objs[6] move to the seventh and eighth places.
                        return new NDMqGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()), objs[2].ToString(), int.Parse(objs[3].ToString()), objs[4].ToString(),null, objs[5].ToString(), objs[6].ToString());

                    }
                    else if (objs.Length == 8)
                    {
                        return new NDMqGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()), objs[2].ToString(), int.Parse(objs[3].ToString()), objs[4].ToString(), objs[5].ToString(),objs[6].ToString(), objs[7].ToString());
                    }
                    else if (objs.Length == 9)
                    {
                        return new NDMqGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()), objs[2].ToString(), int.Parse(objs[3].ToString()), objs[4].ToString(), objs[5].ToString(), objs[6].ToString(), objs[7].ToString(), objs[8].ToString());
                    }
                    else if (objs.Length == 10)
                    {
                        return new NDMqGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()), objs[2].ToString(), int.Parse(objs[3].ToString()), objs[4].ToString(), objs[5].ToString(), objs[6].ToString(), objs[7].ToString(), objs[8].ToString(), objs[9].ToString());
                    }

                    throw new Exception("MqttAndHttp模式,objs的长度必须必须是4，6，7,8,9,10");
                case ClientType.WebSocket:
                    // WebSocket reads the first three arguments and ignores any extras.
                    if (objs.Length < 3)
                    {
                        throw new Exception("WebSocket模式,objs的长度必须不小于3");
                    }
                    return new NDWsGameClient(objs[0].ToString(), int.Parse(objs[1].ToString()), objs[2].ToString());

                default:
                    return null;

            }
        }
    }
}
