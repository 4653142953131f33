/*
 * Downloads a text manifest from a URL and turns each line of the form
 * name=checksum[=flags[=parameter]] into a FileItem. Each item also records whether its target
 * exists under the base folder and what its local checksum is. Entries that resolve outside the
 * base folder are logged and dropped. The list's filtering properties then pick out the files that
 * differ, the ones to run, the ones to register at startup and the ones to delete.
 */
using cybevo.Checksum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using UpdaterLib;

namespace SimpleGuiUpdater
{
    public class FileList : List<FileItem>
    {
        /// <summary>
        /// Reads the manifest line by line, ignoring blank lines, lines starting with '#' and lines
        /// without '='. The checksum object fills LocalChecksum, so its output form must match the
        /// manifest's checksum text.
        /// </summary>
        public static FileList Load(WebClient webclient, string url, IChecksumString Checksum, string BasePath)
        {
            FileList list = new FileList();

            try
            {
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(BasePath) ? "." : BasePath);
                using (StreamReader sr = new StreamReader(webclient.OpenRead(url)))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string filepath;
                        if (line.Length > 0 && line[0] != '#')
                        {
                            // Example: 'app.exe = ABC = XN = -silent' gives Name 'app.exe',
                            // Checksum 'ABC', flags X and N, and Parameter '-silent'; text after a
                            // fourth '=' is dropped.
                            string[] kv = line.Split('=');
                            if (kv.Length >= 2)
                            {
                                var fi = new FileItem();
                                fi.Name = kv[0].Trim();
                                fi.Checksum = kv[1].Trim();
                                if (kv.Length >= 3)
                                {
                                    // Each character of the third field sets one flag, in any
                                    // order, and unknown letters are ignored. The fourth field is
                                    // read only inside this loop, so it is stored only when the
                                    // third field has at least one character.
                                    kv[2].Trim().ToList().ForEach((char controlchr) =>
                                    {
                                        if (kv.Length >= 4)
                                            fi.Parameter = kv[3].Trim();
                                        switch (controlchr)
                                        {
                                            case 'K': fi.KeepIfExists = true; break;
                                            case 'X': fi.ExecuteAfterUpdate = true; break;
                                            case 'R': fi.RegisterToStartup = true; break;
                                            case 'F': fi.ConfigUpdate = true; break;
                                            case 'C': fi.IsCertificate = true; break;
                                            case 'B': fi.BindToPort = true; break;
                                            case 'T': fi.IsRootCertificate = true; break;
                                            case 'D': fi.DeleteIt = true; break;
                                            case 'N': fi.ExecuteOnlyNew = true; break;
                                        }
                                    });
                                }

                                if (fi.Parameter != null)
                                {
                                    // For certificate and port entries the parameter holds
                                    // ';'-separated key:value pairs. For example,
                                    // 'port:8443;tp:ab12' gives PortToBind 8443 and
                                    // CertificateThumbprint 'AB12'. An unparsable port leaves
                                    // PortToBind null.
                                    if (fi.BindToPort || fi.IsCertificate || fi.IsRootCertificate)
                                    {
                                        foreach (string par in fi.Parameter.Split(';'))
                                        {
                                            string[] pars = par.Split(':');
                                            switch (pars[0])
                                            {
                                                case "port":
                                                    int porttobind;
                                                    if (int.TryParse(pars[1].Trim(), out porttobind)) fi.PortToBind = porttobind;
                                                    break;
                                                case "tp":
                                                    fi.CertificateThumbprint = pars[1].Trim().ToUpper();
                                                    break;
                                            }
                                        }
                                    }
                                }

                                // Rejects names such as '..\x.dll' or absolute paths that leave
                                // the base folder, before any local file is read.
                                if (!IsInsideBase(baseFull, Path.Combine(BasePath, fi.Name)))
                                {
                                    cybevo.StringLogger.Logger.Warning("File outside of base folder skipped: {0}", fi.Name);
                                    continue;
                                }

                                // Config entries are checked against the file named by Parameter,
                                // not Name. They get no LocalChecksum, so it stays null and such
                                // entries always appear in ChangedFiles.
                                if (fi.ConfigUpdate)
                                {
                                    filepath = Path.Combine(BasePath, fi.Parameter);
                                    if (!IsInsideBase(baseFull, filepath))
                                    {
                                        cybevo.StringLogger.Logger.Warning("File outside of base folder skipped: {0}", fi.Parameter);
                                        continue;
                                    }
                                    fi.ExistsLocal = File.Exists(filepath);
                                }
                                else
                                {
                                    // A missing file still gets a checksum call; with MD5String
                                    // that returns an empty string, so the entry counts as
                                    // changed.
                                    filepath = Path.Combine(BasePath, fi.Name);
                                    fi.ExistsLocal = File.Exists(filepath);
                                    fi.LocalChecksum = Checksum.GetChecksum(filepath);
                                }

                                list.Add(fi);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed download, discards everything read so far;
                // callers must handle a null list.
                cybevo.StringLogger.Logger.Warning("Repository checking/downloading error: {0}", ex.Message);
                return null;
            }

            return list;
        }

        /// <summary>
        /// Appending one separator to the base stops sibling folders from matching: with base
        /// 'C:\app', 'C:\app2\x' fails while 'C:\app\x' passes. Case is ignored, and the base
        /// folder itself does not count as inside.
        /// </summary>
        private static bool IsInsideBase(string baseFull, string filepath)
        {
            string full = Path.GetFullPath(filepath);
            string root = baseFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact, case-sensitive string comparison against the manifest value.
        /// </summary>
        public IEnumerable<FileItem> ChangedFiles => this.Where(file => file.LocalChecksum != file.Checksum);
        public IEnumerable<string> StartupFiles => this.Where(file => file.RegisterToStartup).Select(file => file.Name);
        /// <summary>
        /// ExistsLocal was captured during Load, so ExecuteOnlyNew runs a file only if it was
        /// absent before the update; each pair is the name and its possibly null parameter.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Executables => this.Where(file => file.ExecuteAfterUpdate && (!file.ExecuteOnlyNew || !file.ExistsLocal)).Select(file => new KeyValuePair<string, string>(file.Name, file.Parameter));
        public IEnumerable<string> ToDelete => this.Where(file => file.DeleteIt).Select(file => file.Name);
        public IEnumerable<string> ToDeleteFn(Func<FileItem, bool> fn) => this.Where(fn).Where(file => file.DeleteIt).Select(file => file.Name);
    }
}
