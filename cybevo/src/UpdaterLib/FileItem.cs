/*
 * Holds one manifest entry: its name, its expected checksum, its single-letter flags and an
 * optional parameter, plus local state filled in by the loader. getUpdaterRow writes the entry
 * back in the same '='-separated form the loader parses. FileItemForGrid adds display flags and
 * can copy an existing entry.
 */
using System.Security.Cryptography;

namespace UpdaterLib
{
    public class FileItem
    {
        public string Name { get; set; }
        public string Checksum { get; set; }
        public string Parameter { get; set; }
        public bool ExecuteAfterUpdate { get; set; } = false;
        public bool ExecuteOnlyNew { get; set; } = false;
        public bool KeepIfExists { get; set; } = false;
        public bool ConfigUpdate { get; set; } = false;
        public bool RegisterToStartup { get; set; } = false;
        public bool IsCertificate { get; set; } = false;
        public bool BindToPort { get; set; } = false;
        public bool IsRootCertificate { get; set; } = false;
        public bool DeleteIt { get; set; } = false;
        public bool ExistsLocal { get; set; } = false;
        public string LocalChecksum { get; set; } = null;
        public string CertificateThumbprint { get; set; } = null;
        public int? PortToBind { get; set; } = null;

        public FileItem() {}
        public FileItem(string name, string checksum)
        {
            this.Name = name;
            this.Checksum = checksum;
        }

        public override string ToString()
        {
            // Debug summary showing 'N/E' when the file is not local. Only the X, N, K, R and F
            // flags appear here.
            return
                $@"{Name}: [{Checksum}], Local: {(ExistsLocal?"["+LocalChecksum+"]":"N/E")} ({(ExecuteAfterUpdate?"X":"")}{(ExecuteOnlyNew?"N":"")}{(KeepIfExists?"K":"")}{(RegisterToStartup ? "R" : "")}{(ConfigUpdate?"F":"")})";
        }

        /// <summary>
        /// Rebuilds a manifest line. For example, Name 'a.exe', Checksum 'ABC', X and N set and
        /// Parameter '-s' give 'a.exe=ABC=XN=-s'. With no flags but a parameter, the result is
        /// 'a.exe=ABC==-s', so the empty third field keeps the parameter in fourth place. With
        /// neither, it is just 'a.exe=ABC'.
        /// </summary>
        public string getUpdaterRow()
        {
            const string splitChar = "=";

            string controlchar = ((this.ExecuteAfterUpdate ? "X" : "") + (this.ExecuteOnlyNew ? "N" : "") + (this.KeepIfExists ? "K" : "") +
                                     (this.RegisterToStartup ? "R" : "") + (this.ConfigUpdate ? "F" : "") + (this.IsCertificate ? "C" : "") +
                                     (this.IsRootCertificate ? "T" : "") + (this.BindToPort ? "B" : "") + (this.DeleteIt ? "D" : ""));

            if (controlchar.Length > 0 || !string.IsNullOrEmpty(this.Parameter))
            {
                controlchar = splitChar + controlchar;
            }

            string param = string.IsNullOrEmpty(this.Parameter) ? "" : splitChar + this.Parameter;

            return this.Name + splitChar + this.Checksum + controlchar + param;
        }

    }

    public class FileItemForGrid : FileItem
    {
        public bool InPreviousList { get; set; }
        public bool InDirectory { get; set; }

        public bool Vybrane { get; set; }

        public FileItemForGrid() { }
        public FileItemForGrid(string name, string checksum, bool inDirectory, bool inPreviousList)
        {
            this.Name = name;
            this.Checksum = checksum;
            this.Vybrane = false;
            this.InDirectory = inDirectory;
            this.InPreviousList = inPreviousList;

        }

        /// <summary>
        /// Copies the manifest fields and flags only; ExistsLocal, LocalChecksum,
        /// CertificateThumbprint and PortToBind keep their defaults.
        /// </summary>
        public FileItemForGrid(FileItem fileItem, bool inDirectory, bool inPreviousList)
        {
            ExecuteAfterUpdate = fileItem.ExecuteAfterUpdate;
            ExecuteOnlyNew = fileItem.ExecuteOnlyNew;
            KeepIfExists = fileItem.KeepIfExists;
            RegisterToStartup = fileItem.RegisterToStartup;
            IsCertificate = fileItem.IsCertificate;
            IsRootCertificate = fileItem.IsRootCertificate;
            BindToPort = fileItem.BindToPort;
            DeleteIt = fileItem.DeleteIt;
            ConfigUpdate = fileItem.ConfigUpdate;

            this.Name = fileItem.Name;
            this.Checksum = fileItem.Checksum;
            this.Parameter = fileItem.Parameter;
            this.Vybrane = false;
            this.InDirectory = inDirectory;
            this.InPreviousList = inPreviousList;
        }
    }
}
