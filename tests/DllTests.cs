/*
 * Dll.Call loads cybevo.dll, calls MD5String.GetChecksum on a file by name and returns the result.
 * That is the uppercase MD5 of abc, or an empty string for a missing file.
 */
using DllLoader;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class DllTests
    {
        [Fact]
        public void CallRunsTheMethodInATemporaryDomain()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cybevo.dll");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Dll.Call(dll, "cybevo.Checksum.MD5String", "GetChecksum", file));
            Assert.Equal("", Dll.Call(dll, "cybevo.Checksum.MD5String", "GetChecksum", file + ".missing"));
        }
    }
}
