/*
 * Packet holder pairing a package type with body bytes; length is copied from body.Length only
 * once, in the constructor.
 */
namespace Pomelo.DotNetClient
{
    /// <summary>
    /// 封包
    /// </summary>
    public class Package
    {
        public PackageType type;

        public int length;

        public byte[] body;

        public Package(PackageType type, byte[] body)
        {
            this.type = type;
            this.length = body.Length; 
            this.body = body;
        }
    }
}
