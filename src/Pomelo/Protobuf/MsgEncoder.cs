/*
 * Turns JsonData into protobuf bytes by following proto tables kept as JSON. encode starts scopes
 * with the route's proto. encodeMsg walks that proto's fields in the proto's own order, writes a
 * key varint (tag << 3 | wire) and calls encodeValue. Nested message types are encoded into a
 * separate buffer, so their length can be written before their bytes; findMessage finds the type's
 * proto from the innermost scope outwards. MsgDecoder reuses wireType and findMessage, so both
 * directions agree on wire types and type lookup. Keys of msg that have no entry in the proto are
 * never written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;

namespace Pomelo.Protobuf
{
    /// <summary>
    /// Encodes a route's message by its proto: each field is "name": {"option", "type", "tag"};
    /// message types sit under "__messages" of the route or of an enclosing message. Repeated
    /// numbers are packed; fields the message lacks are skipped.
    /// </summary>
    public class MsgEncoder
    {
        private readonly JsonData protos;

        public MsgEncoder(JsonData protos)
        {
            this.protos = protos;
        }

        public byte[] encode(string route, JsonData msg)
        {
            List<byte> buffer = new List<byte>();
            // protos[route] is the root scope that every nested lookup falls back to.
            encodeMsg(buffer, msg, new List<JsonData> { protos[route] });
            return buffer.ToArray();
        }

        /// <summary>
        /// scopes holds the route's proto and each enclosing message's, the innermost last.
        /// </summary>
        private void encodeMsg(List<byte> buffer, JsonData msg, List<JsonData> scopes)
        {
            JsonData proto = scopes[scopes.Count - 1];
            // Output follows the proto's key order, not the order of msg's keys.
            foreach (string name in ((IDictionary)proto).Keys)
            {
                // Missing and null fields produce no bytes; "__messages" holds type definitions
                // rather than a field.
                if (name == "__messages" || !msg.ContainsKey(name) || msg[name] == null)
                {
                    continue;
                }
                JsonData field = proto[name];
                string type = field["type"].AsString;
                int tag = field["tag"].AsInt;
                if (field["option"].AsString != "repeated")
                {
                    // For example, a string field with tag 2 gets the key (2 << 3) | 2 = 18,
                    // written as 0x12.
                    writeVarint(buffer, (ulong)((tag << 3) | wireType(type)));
                    encodeValue(buffer, type, msg[name], scopes);
                }
                else if (wireType(type) != 2)
                {
                    // The items go into a temporary buffer first, so that their total length can
                    // come before them; [1,2,300] becomes key, 04, 01, 02, AC, 02.
                    List<byte> packed = new List<byte>();
                    foreach (JsonData item in msg[name])
                    {
                        encodeValue(packed, type, item, scopes);
                    }
                    writeVarint(buffer, (ulong)((tag << 3) | 2));
                    writeVarint(buffer, (ulong)packed.Count);
                    buffer.AddRange(packed);
                }
                else
                {
                    // Repeated strings and messages get one key per item instead of being packed.
                    foreach (JsonData item in msg[name])
                    {
                        writeVarint(buffer, (ulong)((tag << 3) | 2));
                        encodeValue(buffer, type, item, scopes);
                    }
                }
            }
        }

        private void encodeValue(List<byte> buffer, string type, JsonData value, List<JsonData> scopes)
        {
            switch (type)
            {
                case "uInt32":
                case "int32":
                case "uInt64":
                    // A negative value passes through ulong, so -1 becomes a ten-byte varint.
                    writeVarint(buffer, (ulong)value.AsLong);
                    break;
                case "sInt32":
                case "sInt64":
                    long number = value.AsLong;
                    // Zigzag encoding: -1 becomes 1, 1 becomes 2, and -2 becomes 3.
                    writeVarint(buffer, (ulong)((number << 1) ^ (number >> 63)));
                    break;
                case "float":
                    // BitConverter writes the bytes in the machine's byte order, which is the
                    // order MsgDecoder reads.
                    buffer.AddRange(BitConverter.GetBytes(value.AsFloat));
                    break;
                case "double":
                    buffer.AddRange(BitConverter.GetBytes(value.AsDouble));
                    break;
                case "string":
                    byte[] text = Encoding.UTF8.GetBytes(value.AsString);
                    writeVarint(buffer, (ulong)text.Length);
                    buffer.AddRange(text);
                    break;
                default:
                    // The nested message is encoded first, so that its byte count is known before
                    // the length prefix is written.
                    List<byte> inner = new List<byte>();
                    encodeMsg(inner, value, new List<JsonData>(scopes) { findMessage(type, scopes) });
                    writeVarint(buffer, (ulong)inner.Count);
                    buffer.AddRange(inner);
                    break;
            }
        }

        private static void writeVarint(List<byte> buffer, ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7f);
                value >>= 7;
                // For example, 300 becomes AC 02, and 0 still writes one byte, 00, because the
                // loop body always runs once.
                buffer.Add(value == 0 ? b : (byte)(b | 0x80));
            } while (value != 0);
        }

        /// <summary>
        /// 0 varint for integers, 5 for float, 1 for double, 2 length-delimited for the rest.
        /// </summary>
        internal static int wireType(string type)
        {
            switch (type)
            {
                case "uInt32":
                case "int32":
                case "sInt32":
                case "uInt64":
                case "sInt64":
                    return 0;
                case "float":
                    return 5;
                case "double":
                    return 1;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// The message type's proto, looked up from the innermost scope outwards.
        /// </summary>
        internal static JsonData findMessage(string type, List<JsonData> scopes)
        {
            // Searches from the innermost scope outwards, so a nested definition hides an outer
            // one with the same name.
            for (int i = scopes.Count - 1; i >= 0; i--)
            {
                if (scopes[i].ContainsKey("__messages") && scopes[i]["__messages"].ContainsKey(type))
                {
                    return scopes[i]["__messages"][type];
                }
            }
            // Any type name that is neither a scalar type nor found in scope, a misspelled one
            // included, ends the encode or decode with this exception.
            throw new Exception("No proto for message type " + type);
        }
    }
}
