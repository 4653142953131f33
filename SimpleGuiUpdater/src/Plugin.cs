/*
 * Updates a local folder from a project folder at a repository URL. It loads the project's
 * filelist.txt, downloads the files whose checksums differ, and rolls every changed file back when
 * any one fails. Certificates and startup entries are registered and listed files deleted only
 * after all changed files succeed; executables and the version run only when something changed.
 * The public Update sets the static Logger's filter from the arguments first, so all later logging
 * goes through that filter.
 */
using cybevo.Checksum;
using cybevo.StringLogger;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using UpdaterLib;

namespace SimpleGuiUpdater
{
    /// <summary>
    /// Entry of Updater.dll, called by Startapp in a temporary AppDomain.
    /// </summary>
    public class Plugin
    {
        /// <summary>
        /// Platform names are lowercased before the match, so Win32NT gives true and Unix gives
        /// false.
        /// </summary>
        private static readonly bool isWindows = Environment.OSVersion.Platform.ToString().ToLower().Contains("win");

        /// <summary>
        /// Updates the folder path from the project's folder in the repository.
        /// </summary>
        /// <returns>true when files were updated</returns>
        public bool Update(string[] args, string path, string repository, string project)
        {
            // Any argument beginning with verb, such as verbose, turns on DEBUG logging and the
            // final message box.
            bool verbose = args != null && args.Any(arg => arg.StartsWith("verb"));
            Logger.Filter = verbose ? LogLevelFilter.DEBUG : LogLevelFilter.INFO;
            try
            {
                return Update(path, repository + "/" + project);
            }
            finally
            {
                // This sits in finally, so the log is shown even when the update throws.
                if (verbose && isWindows && Logger.HaveLog)
                {
                    MessageBox.Show(Logger.GetString, "Updater", MessageBoxButtons.OK, Logger.HighestLevel);
                }
            }
        }

        private static bool Update(string path, string baseurl)
        {
            FileUpdate.CleanupOlder(path);
            using (WebClient webclient = new WebClient())
            {
                FileList list = FileList.Load(webclient, baseurl + "/filelist.txt", new MD5String(), path);
                // An unreadable list returns false before any file is downloaded.
                if (list == null)
                {
                    return false;
                }

                FileUpdate fileUpdate = new FileUpdate(webclient, baseurl, path);
                List<FileItem> changed = list.ChangedFiles.ToList();
                bool succeeded;
                try
                {
                    // All stops at the first file whose update returns false. Rollback still gets
                    // the whole changed list, which was materialised once above.
                    succeeded = changed.All(fileUpdate.Update);
                }
                catch (Exception E)
                {
                    Logger.Error("Update error: {0}", E.Message);
                    succeeded = false;
                }
                if (!succeeded)
                {
                    // Cleanup runs only when Rollback reports success; the result is false either
                    // way.
                    if (fileUpdate.Rollback(changed))
                    {
                        fileUpdate.Cleanup();
                    }
                    return false;
                }

                RegisterCertificates(list, path);
                RegisterToStartup(list.StartupFiles, path);
                list.ToDelete.ToList().ForEach(file => fileUpdate.DeleteFile(Path.Combine(path, file)));

                // The result is true only when at least one file changed, so a run with only
                // deletions or certificates returns false.
                bool updated = changed.Count > 0;
                if (updated)
                {
                    Execute(list.Executables, path);
                    try
                    {
                        // Trim drops a trailing newline, so a file holding 2.0 and a newline
                        // records 2.0.
                        fileUpdate.UpdateVersionInfo(webclient.DownloadString(baseurl + "/version.txt").Trim());
                    }
                    catch (WebException)
                    {
                        // the project has no version.txt
                    }
                }
                fileUpdate.Cleanup();
                return updated;
            }
        }

        private static void RegisterCertificates(FileList list, string path)
        {
            foreach (FileItem item in list.Where(file => file.IsCertificate || file.IsRootCertificate))
            {
                string file = Path.Combine(path, item.Name);
                int? port = item.BindToPort ? item.PortToBind : null;
                // The item is skipped when the file is not present locally or its thumbprint is
                // already installed in the wanted store and port.
                if (!File.Exists(file) || CertificateUpdate.IsInstalled(isWindows, item.CertificateThumbprint, item.IsRootCertificate, port))
                {
                    continue;
                }
                if (isWindows)
                {
                    CertificateUpdate.RegisterCertificate(file, item.IsRootCertificate, port);
                }
                else
                {
                    // Outside Windows the store registration gets no port; a wanted port is bound
                    // separately through BindMono.
                    CertificateUpdate.RegisterCertificate(file, item.IsRootCertificate, null);
                    if (port.HasValue)
                    {
                        CertificateUpdate.BindMono(file, port.Value);
                    }
                }
            }
        }

        private static void RegisterToStartup(IEnumerable<string> files, string path)
        {
            foreach (string file in files)
            {
                try
                {
                    using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        // The value is named by the file name without extension and holds the full
                        // path, so tray.sh becomes the value tray. A failure is logged and the
                        // next file is still handled.
                        run.SetValue(Path.GetFileNameWithoutExtension(file), Path.GetFullPath(Path.Combine(path, file)));
                    }
                    Logger.Info("Registered to startup: {0}", file);
                }
                catch (Exception E)
                {
                    Logger.Error("Startup registration error: {0}", E.Message);
                }
            }
        }

        private static void Execute(IEnumerable<KeyValuePair<string, string>> executables, string path)
        {
            foreach (KeyValuePair<string, string> executable in executables)
            {
                try
                {
                    Logger.Info("Executing {0} {1}", executable.Key, executable.Value);
                    // Key is the path relative to the folder and Value holds the arguments, with
                    // null turned into an empty string. The process is not awaited, and a failed
                    // start does not stop the rest.
                    Process.Start(Path.Combine(path, executable.Key), executable.Value ?? "");
                }
                catch (Exception E)
                {
                    Logger.Error("Execute error: {0}", E.Message);
                }
            }
        }
    }
}
