/*
 * Turns protobuf bytes back into JsonData using the same proto tables as MsgEncoder. decode starts
 * with the route's proto as the only scope. decodeMsg reads key varints until the end of its
 * range, maps each tag to a field name and decodes the value with decodeValue. Nested message
 * types recurse over a length-limited range, with the nested proto appended to a copy of scopes
 * through MsgEncoder.findMessage. Repeated fields collect into a JSON array and accept both packed
 * and one-key-per-item input. Tags that are not in the proto are skipped according to their wire
 * type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;

namespace Pomelo.Protobuf
{
    /// <summary>
    /// Decodes a route's message by its proto, the counterpart of MsgEncoder. Unknown tags are
    /// skipped.
    /// </summary>
    public class MsgDecoder
    {
        private readonly JsonData protos;

        public MsgDecoder(JsonData protos)
        {
            this.protos = protos;
        }

        public JsonData decode(string route, byte[] buffer)
        {
            int offset = 0;
            // The route's proto becomes the outermost scope.
            return decodeMsg(buffer, ref offset, buffer.Length, new List<JsonData> { protos[route] });
        }

        private JsonData decodeMsg(byte[] buffer, ref int offset, int end, List<JsonData> scopes)
        {
            JsonData proto = scopes[scopes.Count - 1];
            JsonData msg = new JsonData();
            while (offset < end)
            {
                ulong key = readVarint(buffer, ref offset);
                // The key is tag << 3 | wire; for example, key 0x12 gives tag 2 and wire type 2.
                int tag = (int)(key >> 3);
                int wire = (int)(key & 7);
                string name = null;
                // Scans all of the proto's fields for each key; "__messages" holds type
                // definitions rather than a field, so it is left out.
                foreach (string fieldName in ((IDictionary)proto).Keys)
                {
                    if (fieldName != "__messages" && proto[fieldName]["tag"].AsInt == tag)
                    {
                        name = fieldName;
                    }
                }
                if (name == null)
                {
                    skip(buffer, ref offset, wire);
                    continue;
                }
                string type = proto[name]["type"].AsString;
                if (proto[name]["option"].AsString != "repeated")
                {
                    // When a non-repeated field appears twice, the later value overwrites the
                    // earlier one.
                    msg[name] = decodeValue(buffer, ref offset, type, scopes);
                    continue;
                }
                if (!msg.ContainsKey(name))
                {
                    // An empty JSON array is created at the first occurrence, so that later
                    // occurrences append to it.
                    msg[name] = new JsonData(new object[0]);
                }
                // Wire type 2 on a numeric type means packed input: the length varint marks where
                // the items end. For example, length 3 followed by 01 02 03 yields [1,2,3].
                if (wire == 2 && MsgEncoder.wireType(type) != 2)
                {
                    int stop = (int)readVarint(buffer, ref offset) + offset;
                    while (offset < stop)
                    {
                        msg[name].Add(decodeValue(buffer, ref offset, type, scopes));
                    }
                }
                else
                {
                    msg[name].Add(decodeValue(buffer, ref offset, type, scopes));
                }
            }
            return msg;
        }

        private JsonData decodeValue(byte[] buffer, ref int offset, string type, List<JsonData> scopes)
        {
            switch (type)
            {
                case "uInt32":
                    // The value is truncated to 32 bits; number stores it as an int if it fits and
                    // otherwise as a long, so 3000000000 stays a long.
                    return number((uint)readVarint(buffer, ref offset));
                case "int32":
                    return number((int)readVarint(buffer, ref offset));
                case "uInt64":
                    return number((long)readVarint(buffer, ref offset));
                case "sInt32":
                case "sInt64":
                    ulong zigzag = readVarint(buffer, ref offset);
                    // Zigzag decoding: 1 becomes -1, 2 becomes 1, and 3 becomes -2.
                    return number((long)(zigzag >> 1) ^ -(long)(zigzag & 1));
                case "float":
                    // The offset advances first, then 4 bytes are read at the old position in
                    // BitConverter's byte order, the same order MsgEncoder writes.
                    offset += 4;
                    return new JsonData(BitConverter.ToSingle(buffer, offset - 4));
                case "double":
                    offset += 8;
                    return new JsonData(BitConverter.ToDouble(buffer, offset - 8));
                case "string":
                    int length = (int)readVarint(buffer, ref offset);
                    offset += length;
                    return new JsonData(Encoding.UTF8.GetString(buffer, offset - length, length));
                default:
                    // The length prefix fixes the end of the nested message; scopes is copied, so
                    // sibling fields never see the nested scope.
                    int end = (int)readVarint(buffer, ref offset) + offset;
                    return decodeMsg(buffer, ref offset, end, new List<JsonData>(scopes) { MsgEncoder.findMessage(type, scopes) });
            }
        }

        private static JsonData number(long value)
        {
            // Gives an int JsonData when the value fits in an int and a long JsonData otherwise.
            return value >= int.MinValue && value <= int.MaxValue ? new JsonData((int)value) : new JsonData(value);
        }

        private static ulong readVarint(byte[] buffer, ref int offset)
        {
            ulong value = 0;
            int shift = 0;
            byte b;
            do
            {
                b = buffer[offset++];
                value |= (ulong)(b & 0x7f) << shift;
                shift += 7;
            } while (b >= 0x80);
            return value;
        }

        private static void skip(byte[] buffer, ref int offset, int wire)
        {
            if (wire == 0)
            {
                readVarint(buffer, ref offset);
            }
            else if (wire == 1)
            {
                offset += 8;
            }
            else if (wire == 5)
            {
                offset += 4;
            }
            else
            {
                // Wire type 2 and any wire type other than 0, 1 and 5 are skipped as
                // length-delimited.
                int length = (int)readVarint(buffer, ref offset);
                offset += length;
            }
        }
    }
}
