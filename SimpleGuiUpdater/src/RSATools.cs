using System.IO;
using System.Security.Cryptography;

namespace SimpleGuiUpdater
{
    public static class RSATools
    {
        /// <summary>
        /// Private key in the PVK file format, as Mono's HttpListener reads it beside the port's .cer file.
        /// </summary>
        public static byte[] ExportPrivateKeyMono(RSACryptoServiceProvider rsa)
        {
            byte[] blob = rsa.ExportCspBlob(true);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(0xB0B5F11E); // magic
                writer.Write(0u);         // reserved
                writer.Write(1u);         // key type
                writer.Write(0u);         // not encrypted
                writer.Write(0u);         // salt length
                writer.Write((uint)blob.Length);
                writer.Write(blob);
                return stream.ToArray();
            }
        }
    }
}
