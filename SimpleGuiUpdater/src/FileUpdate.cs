/*
 * Applies an update's files to an install folder, downloading each from baseurl + "/" + name with
 * the given WebClient. Each instance creates its own randomly named bak_ folder under the base
 * path. Update moves or copies the local file there before changing it, Rollback moves backups
 * back and Cleanup deletes the folder, so Rollback only works before Cleanup. Config files are
 * merged with a downloaded diff through ConfigUpdater instead of replaced, and every item path
 * goes through CombineWithin, which refuses names resolving outside their folder.
 */
using cybevo;
using StringLogger = cybevo.StringLogger;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using UpdaterLib;
using System.IO;

namespace SimpleGuiUpdater
{
    public class FileUpdate
    {
        WebClient webclient;
        string baseurl;
        string basepath;
        string backuppath;
        public FileUpdate(WebClient WebClient, string baseurl, string BasePath)
        {
            this.webclient = WebClient;
            this.basepath = BasePath;
            this.baseurl = baseurl;
            // The random name keeps backups of separate runs apart; CleanupOlder removes such
            // folders once they are over a day old.
            backuppath = Path.Combine(basepath, "bak_" + Path.GetRandomFileName());
            Directory.CreateDirectory(backuppath);

        }

        /// <summary>
        /// Resolves the combined path and requires it to start with the base plus a trailing
        /// separator, ignoring case. With base C:\app, "lib\a.dll" passes, "..\x.dll" resolves to
        /// C:\x.dll and throws, and the separator stops C:\app2 counting as inside. An empty base
        /// means the current folder; the unresolved combination is returned.
        /// </summary>
        private static string CombineWithin(string baseDir, string name)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, name));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException($"Path '{name}' is outside of '{root}'.");
            return Path.Combine(baseDir, name);
        }

        /// <summary>
        /// Adds a FullControl allow rule for the current Windows user; errors are only logged, so a
        /// failed grant does not fail the update.
        /// </summary>
        private void GrantAccess(string fullPath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(fullPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception E)
            {
                StringLogger.Logger.Error("GrantAccess error: {0}", E.Message);
            }
        }


        public bool Update(FileItem FileItem)
        {
            // Parameter names the local config to merge into and Name the diff to download, which
            // is saved in the backup folder so Cleanup removes it. This branch has no catch: copy,
            // download or merge errors reach the caller instead of a false result. A config absent
            // locally is skipped.
            if (FileItem.ConfigUpdate)
            {
                StringLogger.Logger.Info("Updating config file {0}", FileItem.Name);
                if (FileItem.ExistsLocal)
                {
                    string rootfile = CombineWithin(basepath, FileItem.Parameter);
                    string backupfile = CombineWithin(backuppath, FileItem.Parameter);
                    File.Copy(rootfile, backupfile);

                    string tempfile = CombineWithin(backuppath, FileItem.Name);
                    webclient.DownloadFile(baseurl + "/" + FileItem.Name, tempfile);
                    ConfigUpdater.UpdateConfig(rootfile, tempfile);
                }
            }
            else
            if (!(FileItem.ExistsLocal && FileItem.KeepIfExists))
            {
                StringLogger.Logger.Info("Updating file {0}", FileItem.Name);
                try
                {
                    string localfile = CombineWithin(basepath, FileItem.Name);
                    string backupfile = CombineWithin(backuppath, FileItem.Name);
                    if (FileItem.ExistsLocal)
                    {
                        // The old file is moved, not copied, so after a failed download it stays
                        // absent until Rollback restores it.
                        File.Move(localfile, backupfile);
                    }

                    try
                    {
                        webclient.DownloadFile(baseurl + "/" + FileItem.Name, localfile);
                        GrantAccess(localfile);
                    }
                    catch
                    {
                        // Download errors are ignored for items flagged DeleteIt or
                        // RegisterToStartup, which then count as updated.
                        if (!FileItem.DeleteIt && !FileItem.RegisterToStartup)
                            throw;
                    }
                }
                catch (Exception E)
                {
                    StringLogger.Logger.Error("Update error: {0}", E.Message);
                    return false;
                }
            }
            else
            {
                StringLogger.Logger.Info("Untouched {0}", FileItem.Name);
            }

            return true;
        }

        /// <summary>
        /// Restores each item that has a backup, replacing the current file; items without one,
        /// such as newly added files, stay. The first exception ends the loop with false, leaving
        /// earlier items restored.
        /// </summary>
        public bool Rollback(IEnumerable<FileItem> Files)
        {
            StringLogger.Logger.Info("Trying to rollback...");
            try
            {
                Files.ToList().ForEach(file =>
                {
                    // A config update backs up the config that it merges into, not the diff.
                    string name = file.ConfigUpdate ? file.Parameter : file.Name;
                    string localfile = CombineWithin(basepath, name);
                    string backupfile = CombineWithin(backuppath, name);
                    if (File.Exists(backupfile))
                    {
                        StringLogger.Logger.Info("Rolling back file {0}", file.Name);
                        if (File.Exists(localfile))
                            File.Delete(localfile);
                        File.Move(backupfile, localfile);
                    }
                });
                return true;
            }
            catch (Exception E)
            {
                StringLogger.Logger.Fatal("FATAL Rollback ERROR: {0}", E.Message);
            }
            return false;
        }

        /// <summary>
        /// The path is used as given, without CombineWithin, and a failed delete is logged only at
        /// debug level.
        /// </summary>
        public void DeleteFile(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception E)
            {
                StringLogger.Logger.Debug("Delete error: {0}", E.Message);
            }
        }

        public void Cleanup()
        {
            try
            {
                Directory.Delete(backuppath, true);
            }
            catch (Exception E)
            {
                StringLogger.Logger.Debug("Cleanup: {0}", E.Message);
            }
        }

        public static void CleanupOlder(string basepath)
        {
            // Only bak_ folders directly under basepath are considered; each one created more than
            // 24 hours ago is deleted, and one that cannot be is logged and skipped.
            string[] dirs = Directory.GetDirectories(basepath, "bak_*", SearchOption.TopDirectoryOnly);
            foreach (string s in dirs)
            {
                try
                {
                    if (Directory.GetCreationTime(s) < DateTime.Now.AddDays(-1))
                    {
                        Directory.Delete(s, true);
                    }
                }
                catch (Exception E)
                {
                    StringLogger.Logger.Debug("Cleanup: {0}", E.Message);
                }
            }
        }

        /// <summary>
        /// update local version info in config file
        /// </summary>
        /// <param name="version"></param>
        public void UpdateVersionInfo(string version)
        {
            StringLogger.Logger.Info("Saving configuration...");
            try
            {
                // Edits appSettings of the running executable's own config file; removing the key
                // first leaves one version entry, and any failure is logged as a warning only.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings.Remove("version");
                config.AppSettings.Settings.Add("version", version);
                config.Save(ConfigurationSaveMode.Modified);

                GrantAccess(config.FilePath);
            }
            catch (Exception E)
            {
                StringLogger.Logger.Warning("{0}", E.Message);
            }
        }
    }

}
