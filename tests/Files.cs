/*
 * Test helpers that create a new unique temporary folder per call and write a file, returning its
 * path. They also give the uppercase hex MD5 of UTF-8 text, as list rows expect, and a file URI
 * for a local path so WebClient can read it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Tests
{
    static class Files
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "startapp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string dir, string name, string text)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        public static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }

        public static string Url(string path) => new Uri(path).AbsoluteUri;
    }
}
