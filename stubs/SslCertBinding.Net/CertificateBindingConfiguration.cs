// Stand-in for SslCertBinding.Net, the library over the Windows HTTP Server API's table of SSL
// certificate bindings, which no registry serves here. Only the members that CertificateUpdate calls;
// the table is a small file under the user's ApplicationData folder, so a later process can query it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SslCertBinding.Net
{
    public class CertificateBinding
    {
        public CertificateBinding(string certificateThumbprint, StoreName certificateStoreName, IPEndPoint ipPort, Guid appId, object options)
        {
            Thumbprint = certificateThumbprint;
            StoreName = certificateStoreName;
            IpPort = ipPort;
        }

        public string Thumbprint { get; }
        public StoreName StoreName { get; }
        public IPEndPoint IpPort { get; }
    }

    public class CertificateBindingConfiguration
    {
        private static readonly string table = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SslCertBinding.Net", "bindings.txt");

        public CertificateBinding[] Query(IPEndPoint ipPort)
        {
            return Read().Where(binding => binding.IpPort.Equals(ipPort)).ToArray();
        }

        /// <summary>
        /// Binds the certificate to the binding's endpoint, replacing the endpoint's former binding.
        /// </summary>
        /// <returns>false when the endpoint was already bound to that certificate</returns>
        public bool Bind(CertificateBinding binding)
        {
            List<CertificateBinding> bindings = Read();
            if (bindings.Any(b => b.IpPort.Equals(binding.IpPort) && b.Thumbprint == binding.Thumbprint && b.StoreName == binding.StoreName))
                return false;
            bindings.RemoveAll(b => b.IpPort.Equals(binding.IpPort));
            bindings.Add(binding);
            Directory.CreateDirectory(Path.GetDirectoryName(table));
            File.WriteAllLines(table, bindings.Select(b => string.Join(" ", b.IpPort.Address, b.IpPort.Port, b.Thumbprint, b.StoreName)));
            return true;
        }

        private static List<CertificateBinding> Read()
        {
            if (!File.Exists(table))
                return new List<CertificateBinding>();
            return File.ReadAllLines(table).Select(line => line.Split(' ')).Select(f => new CertificateBinding(f[2],
                (StoreName)Enum.Parse(typeof(StoreName), f[3]), new IPEndPoint(IPAddress.Parse(f[0]), int.Parse(f[1])), Guid.Empty, null)).ToList();
        }
    }
}
