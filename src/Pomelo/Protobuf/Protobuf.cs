/*
 * Wraps a message encoder and a decoder, each built from its own proto description, and passes
 * route-keyed encode and decode calls on to them.
 */
using LitJson;

namespace Pomelo.Protobuf {

    public class Protobuf {
        private MsgDecoder decoder;
        private MsgEncoder encoder;

        public Protobuf(JsonData encodeProtos, JsonData decodeProtos) {
            encoder = new MsgEncoder(encodeProtos);
            decoder = new MsgDecoder(decodeProtos);
        }

        public byte[] encode(string route, JsonData msg) {
            return encoder.encode(route, msg);
        }

        public JsonData decode(string route, byte[] buffer) {
            return decoder.decode(route, buffer);
        }
    }
}
