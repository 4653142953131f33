/*
 * Checks how FileList parses a list read through a file URL and how its rows survive a round trip
 * through getUpdaterRow. Also checks the null result for an unreadable list and the static
 * Logger's filtering inside a separate AppDomain.
 */
using cybevo.Checksum;
using cybevo.StringLogger;
using SimpleGuiUpdater;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class CybevoTests
    {
        [Fact]
        public void FileListLoadsRowsAndWritesThemBack()
        {
            string dir = Files.NewFolder();
            Files.Write(dir, "same.txt", "same");
            Files.Write(dir, "old.exe", "old");
            // Rows take the form name=checksum with optional flags and a further field. same.txt
            // carries the real MD5 of its local content and gone.txt has no checksum; the first
            // and last rows are expected to be dropped.
            string list = Files.Write(dir, "filelist.txt", string.Join("\n",
                "# comment=ABC",
                "same.txt=" + Files.Md5("same"),
                "setup.exe=11=XN=/quiet",
                "old.exe=22=XN",
                "server.pfx=33=CB=port: 8443;tp:ab cd",
                "ca.cer=44=T",
                "app.diff=55=F=app.config",
                "tray.exe=66=KR",
                "gone.txt==D",
                "../outside.txt=77"));

            using (WebClient webclient = new WebClient())
            {
                FileList files = FileList.Load(webclient, Files.Url(list), new MD5String(), dir);

                Assert.Equal(new[] { "same.txt", "setup.exe", "old.exe", "server.pfx", "ca.cer", "app.diff", "tray.exe", "gone.txt" }, files.Select(f => f.Name));
                // Items 1 to 6 count as changed, because same.txt matches its local checksum and
                // gone.txt is only marked for deletion.
                Assert.Equal(files.Skip(1).Take(6), files.ChangedFiles);
                Assert.Equal("setup.exe=/quiet", string.Join(",", files.Executables.Select(e => e.Key + "=" + e.Value)));
                Assert.Equal(new[] { "tray.exe" }, files.StartupFiles);
                Assert.Equal(new[] { "gone.txt" }, files.ToDelete);
                // gone.txt does not exist locally, so filtering by ExistsLocal leaves nothing.
                Assert.Empty(files.ToDeleteFn(f => f.ExistsLocal));
                // From port: 8443;tp:ab cd, the port parses to 8443 and the thumbprint is
                // upper-cased to AB CD with the space kept.
                FileItemAssert(files[3], true, false, 8443, "AB CD");
                FileItemAssert(files[4], false, true, null, null);
                Assert.True(files[5].ConfigUpdate && files[6].KeepIfExists);
                Assert.Equal("old.exe: [22], Local: [" + Files.Md5("old") + "] (XN)", files[2].ToString());

                // Writing each item's row back and loading it again must give identical rows, and
                // the port must survive the round trip.
                string rows = Files.Write(dir, "rows.txt", string.Join("\n", files.Select(f => f.getUpdaterRow())));
                FileList again = FileList.Load(webclient, Files.Url(rows), new MD5String(), dir);
                Assert.Equal(files.Select(f => f.getUpdaterRow()), again.Select(f => f.getUpdaterRow()));
                Assert.Equal(8443, again[3].PortToBind);
            }
        }

        private static void FileItemAssert(UpdaterLib.FileItem item, bool certificate, bool root, int? port, string thumbprint)
        {
            Assert.Equal(certificate, item.IsCertificate);
            Assert.Equal(root, item.IsRootCertificate);
            Assert.Equal(port, item.PortToBind);
            Assert.Equal(thumbprint, item.CertificateThumbprint);
        }

        [Fact]
        public void FileListIsNullWhenTheListCannotBeRead()
        {
            using (WebClient webclient = new WebClient())
                Assert.Null(FileList.Load(webclient, Files.Url(Path.Combine(Files.NewFolder(), "filelist.txt")), new MD5String(), "."));
        }

        [Fact]
        public void LoggerKeepsTheLinesItsFilterLetsThrough()
        {
            // The Logger is static: a domain of its own starts it afresh.
            AppDomain domain = AppDomain.CreateDomain("logger", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(LogSomeLines);
            // Expected: no log before the calls, a WARNING filter, and the info line filtered out.
            // So the log file's last line, the highest level and the collected text all come from
            // the warning.
            Assert.Equal("False|WARNING|Updater warning 1|Warning|warning 1" + Environment.NewLine, domain.GetData("result"));
            AppDomain.Unload(domain);
        }

        private static void LogSomeLines()
        {
            bool before = Logger.HaveLog;
            Logger.Filter = LogLevelFilter.WARNING;
            Logger.Info("info {0}", 1);
            Logger.Warning("warning {0}", 1);
            // The file log sits beside the executable and is named by its path, a dot, the user
            // name and .log.
            string logfile = Application.ExecutablePath + "." + Environment.UserName + ".log";
            AppDomain.CurrentDomain.SetData("result", string.Join("|", before, Logger.Filter, File.ReadAllLines(logfile).Last(), Logger.HighestLevel, Logger.GetString));
        }
    }
}
