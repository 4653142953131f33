/*
 * Tests certificate registration with a self-signed localhost certificate that openssl creates in
 * a new temporary folder for each test instance. The certificate is exported both as PEM and as a
 * PFX with an empty password. One test checks the Mono port-binding files and the other checks the
 * local machine's personal and root stores; each test removes what it installed.
 */
using SimpleGuiUpdater;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tests
{
    public class CertificateTests
    {
        private readonly string dir = Files.NewFolder();
        private readonly string pfx;
        private readonly X509Certificate2 certificate;

        public CertificateTests()
        {
            // Creates an unencrypted 2048-bit RSA key and a certificate valid for two days,
            // written to key.pem and cert.pem in dir.
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost");
            OpenSsl("pkcs12 -export -legacy -in cert.pem -inkey key.pem -out server.pfx -passout pass:");
            pfx = Path.Combine(dir, "server.pfx");
            certificate = new X509Certificate2(Path.Combine(dir, "cert.pem"));
        }

        private void OpenSsl(string arguments)
        {
            // Standard error is read to the end before WaitForExit so a full pipe cannot stall
            // openssl; any non-zero exit code fails the test.
            using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
            {
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                Assert.Equal(0, openssl.ExitCode);
            }
        }

        [Fact]
        public void BindMonoWritesTheCertificateAndItsKeyForThePort()
        {
            // A random port from 20000 to 59999, checked as unbound first, keeps the test from
            // meeting files left by an earlier run.
            int port = new Random().Next(20000, 60000);
            Assert.False(CertificateUpdate.IsInstalled(false, certificate.Thumbprint, false, port));

            CertificateUpdate.BindMono(pfx, port);

            Assert.True(CertificateUpdate.IsInstalled(false, certificate.Thumbprint, false, port));
            // The path ends in the port and a dot, so appending pvk or cer names the key file and
            // the certificate file.
            string listener = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono/httplistener", port + ".");
            byte[] pvk = File.ReadAllBytes(listener + "pvk");
            File.Delete(listener + "pvk");
            File.Delete(listener + "cer");
            // The PVK header is six little-endian uint32 values: magic, reserved, key type 1, not
            // encrypted, salt length 0 and the blob length. The blob length equals the file length
            // minus the 24 header bytes.
            Assert.Equal(new uint[] { 0xB0B5F11E, 0, 1, 0, 0, (uint)pvk.Length - 24 }, Enumerable.Range(0, 6).Select(i => BitConverter.ToUInt32(pvk, 4 * i)));
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
            {
                key.ImportCspBlob(pvk.Skip(24).ToArray());
                // Equal moduli show that the exported private key belongs to the certificate.
                Assert.Equal(((RSA)certificate.PublicKey.Key).ExportParameters(false).Modulus, key.ExportParameters(true).Modulus);
            }
        }

        [Fact]
        public void RegisterCertificatePutsItIntoThePersonalOrRootStore()
        {
            Assert.True(CertificateUpdate.IsStoreAccessible);
            Assert.False(CertificateUpdate.IsInstalled(false, certificate.Thumbprint, true, null));

            CertificateUpdate.RegisterCertificate(pfx, false, null);
            CertificateUpdate.RegisterCertificate(pfx, true, null);

            Assert.Contains(CertificateUpdate.GetCertificateCollection().Cast<X509Certificate2>(), c => c.Thumbprint == certificate.Thumbprint);
            // A lowercase thumbprint is expected to match as well.
            Assert.True(CertificateUpdate.IsInstalled(false, certificate.Thumbprint.ToLower(), false, null));
            Assert.True(CertificateUpdate.IsInstalled(false, certificate.Thumbprint, true, null));
            foreach (StoreName name in new[] { StoreName.My, StoreName.Root })
            {
                // Both LocalMachine stores are cleaned so that later runs start without the
                // certificate.
                X509Store store = new X509Store(name, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
                store.Close();
            }
        }
    }
}
