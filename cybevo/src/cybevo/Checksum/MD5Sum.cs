/*
 * Computes a file's MD5 as uppercase hex with no dashes and logs each result at Info level.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using cybevo.StringLogger;

namespace cybevo.Checksum
{
    public interface IChecksumString
    {
        string GetChecksum(string FilePath);
    }

    public class MD5String : IChecksumString
    {
        public string GetChecksum(string FilePath)
        {
            string md5 = "";
            try
            {
                if (File.Exists(FilePath))
                {
                    using (var md5instance = MD5.Create())
                    {
                        using (var stream = File.OpenRead(FilePath))
                        {
                            // BitConverter gives pairs like '0A-1B'; removing dashes leaves 32 hex
                            // characters.
                            md5 = BitConverter.ToString(md5instance.ComputeHash(stream)).Replace("-", string.Empty);
                        }
                    }
                }
                Logger.Info("file: {0}, md5: {1}", Path.GetFileName(FilePath), md5);
            }
            catch (Exception ex)
            {
                // On failure, or when the file is missing, the empty string is returned.
                Logger.Warning("Checksum error: {0}", ex.Message);
            }

            return md5;
        }
    }
}
