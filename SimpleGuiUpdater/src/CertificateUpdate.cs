/*
 * Checks and installs certificates in the machine-level X509 stores and ties them to TCP ports for
 * HTTPS. On Windows a port binding is a CertificateBindingConfiguration entry on the IPAddress.Any
 * endpoint. Elsewhere it is a pair of files named after the port, {port}.cer and {port}.pvk, under
 * .mono/httplistener in the application-data folder. IsInstalled checks the binding first and the
 * store second, while RegisterCertificate and BindMono do the installing. Most methods catch
 * exceptions, log the message and return false, null or nothing, so callers see failure only in
 * the result or the log.
 */
using cybevo;
using SslCertBinding.Net;
using StringLogger = cybevo.StringLogger;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace SimpleGuiUpdater
{
    public class CertificateUpdate
    {
        /// <summary>
        /// Probes write access by opening the machine Personal store read-write and closing it at
        /// once; any exception, not only a denied access, gives false with its message logged.
        /// </summary>
        public static bool IsStoreAccessible
        {
            get
            {
                try
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    store.Close();
                    StringLogger.Logger.Info("User has access to X509Store.");
                    return true;
                }
                catch (Exception E)
                {
                    StringLogger.Logger.Info("User has NO access to X509Store! {0}", E.Message);
                    return false;
                }
            }
        }


        /// <summary>
        /// Get all certifikates stored in store
        /// </summary>
        /// <returns>certificate collection</returns>
        public static X509Certificate2Collection GetCertificateCollection()
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // Copies the store's certificates into a separate collection that the caller keeps
                // after Close; on a store error the method returns null, so callers must check for
                // it.
                X509Certificate2Collection col = new X509Certificate2Collection(store.Certificates);
                store.Close();
                return col;
            }
            catch (Exception e)
            {
                StringLogger.Logger.Info("X509Store error: {0}", e.Message);
                return null;
            }
        }

        public static bool IsInstalled(bool windows, string thumbprint, bool root, int? port)
        {
            if (port.HasValue && port>0)
            {
                if (!windows)
                    return IsBindedMono(thumbprint, port.Value);

                var instance = new CertificateBindingConfiguration();
                var endPoint = new IPEndPoint(IPAddress.Any, port.Value);
                var currentBindings = instance.Query(endPoint);
                if (!currentBindings.Any(c => c.Thumbprint == thumbprint))
                    return false;
            }
            return IsCertificateRegistered(thumbprint, root);
        }

        public static bool IsCertificateRegistered(string thumbprint, bool root)
        {
            try
            {
                X509Store store = new X509Store(root ? StoreName.Root : StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // The thumbprint is normalized before the search, so "ab cd ef" becomes "ABCDEF";
                // validOnly is false, so expired or untrusted certificates still count.
                var ce = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "").Trim().ToUpper(), false);
                bool result = ce.Count > 0;
                store.Close();
                return result;
            }
            catch (Exception E)
            {
                StringLogger.Logger.Info("X509Store error: {0}", E.Message);
                return false;
            }
        }

        /// <summary>
        /// Port 8443 reads .mono/httplistener/8443.cer and compares its normalized thumbprint with
        /// the argument, which is not normalized and must already be uppercase without spaces; a
        /// missing file or load error gives false.
        /// </summary>
        public static bool IsBindedMono(string thumbprint, int port)
        {
            try
            {
                string file = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono/httplistener"), $"{port}.cer");
                if (!File.Exists(file))
                    return false;

                X509Certificate2 cert = new X509Certificate2(file);
                if (cert == null)
                    return false;

                return cert.Thumbprint.Replace(" ", "").Trim().ToUpper() == thumbprint;
            }
            catch (Exception E)
            {
                StringLogger.Logger.Error("IsBindedMono error: {0}", E.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads a PFX with an empty password, marked Exportable so the key can be written out, and
        /// stores the public part as DER in {port}.cer and the key, converted by
        /// RSATools.ExportPrivateKeyMono, in {port}.pvk. Each file is written only when absent, so
        /// an existing pair for that port, even of another certificate, stays as it is.
        /// </summary>
        public static void BindMono(string file, int portToBind)
        {
            StringLogger.Logger.Info("Binding certificate {0}, port={1}...", file, portToBind);
            try
            {
                X509Certificate2 cert = new X509Certificate2(file, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                StringLogger.Logger.Info("- cert loaded");

                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono/httplistener");
                Directory.CreateDirectory(dir);
                string certfile = Path.Combine(dir, $"{portToBind}.cer");
                string pvkFile = Path.Combine(dir, $"{portToBind}.pvk");

                if (!File.Exists(certfile))
                {
                    byte[] bytes = cert.Export(X509ContentType.Cert);
                    File.WriteAllBytes(certfile, bytes);
                    StringLogger.Logger.Info($"- created {certfile}");
                }

                if (!File.Exists(pvkFile))
                {
                    RSACryptoServiceProvider rsa = cert.PrivateKey as RSACryptoServiceProvider;
                    byte[] privateKeyBin = RSATools.ExportPrivateKeyMono(rsa);
                    File.WriteAllBytes(pvkFile, privateKeyBin);
                    StringLogger.Logger.Info($"- created {pvkFile}");
                }
            }
            catch (Exception E)
            {
                StringLogger.Logger.Error("BindMono error: {0}", E.Message);
            }
        }

        /// <summary>
        /// Store certificate in the destination store, if file exists, install it to X509Store and remove private key.
        /// take a look at: http://stackoverflow.com/questions/5244619/set-permissions-to-x509-certificate-private-key-from-code 
        /// </summary>
        /// <param name="file"></param>
        /// <param name="root"></param>
        /// <param name="portToBind"></param>
        public static void RegisterCertificate(string file, bool root, int? portToBind)
        {
            // With root false the certificate goes to Personal, its key gets a read rule for the
            // current user, the port is bound, and a self-signed certificate is also added to
            // Root; with root true it goes straight to Root with no binding.
            StringLogger.Logger.Info("Registering certificate {0}, root={1}, port={2}...", file, root, portToBind);
            try
            {
                // The key is persisted in the machine key store, so its container remains after
                // this object is gone.
                X509Certificate2 cert = new X509Certificate2(file, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                StringLogger.Logger.Info("- cert loaded");

                if (!root)
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);

                    // If the store already holds the certificate, adding and the key permission
                    // step are skipped, but the port binding below still runs.
                    if (!store.Certificates.Contains(cert))
                    {
                        store.Add(cert);
                        // A key that is absent or not an RSACryptoServiceProvider leaves rsaOld
                        // null and skips the permission step.
                        RSACryptoServiceProvider rsaOld = cert.PrivateKey as RSACryptoServiceProvider;
                        if (rsaOld != null)
                        {
                            // Reopens the same existing container with its current ACL, so the new
                            // rule is added to it rather than replacing it.
                            CspParameters cspParams = new CspParameters(rsaOld.CspKeyContainerInfo.ProviderType,
                                                                        rsaOld.CspKeyContainerInfo.ProviderName,
                                                                        rsaOld.CspKeyContainerInfo.KeyContainerName)
                            {
                                Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                                CryptoKeySecurity = rsaOld.CspKeyContainerInfo.CryptoKeySecurity
                            };
                            IdentityReference self = WindowsIdentity.GetCurrent().User;
                            cspParams.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(self, CryptoKeyRights.GenericRead, AccessControlType.Allow));
                            StringLogger.Logger.Info("- cspParams added access rule");

                            // Create (reuse) crypto provider with parameters
                            try
                            {
                                // Creating the provider with CryptoKeySecurity set writes the
                                // changed ACL to the container; exceptions are swallowed, so
                                // registration continues without the rule.
                                using (new RSACryptoServiceProvider(cspParams))
                                {
                                    // Will throw an exception if permissions are not sufficient!
                                }
                            }
                            catch
                            {
                            }

                        }
                        store.Close();
                        StringLogger.Logger.Info($"- X509Store {cert.Thumbprint} registered to Personal store.");
                    }

                    if (portToBind != null && portToBind > 0)
                    {
                        StringLogger.Logger.Info("- Going to bind to port {0}", portToBind);
                        var instance = new CertificateBindingConfiguration();
                        var endPoint = new IPEndPoint(IPAddress.Any, portToBind.Value);
                        string certificateThumbprint = cert.Thumbprint.Replace(" ", "").Trim().ToUpper();
                        var currentBindings = instance.Query(endPoint);
                        StringLogger.Logger.Info("- Thumbprint: {0}", certificateThumbprint);
                        if (!currentBindings.Any(c => c.Thumbprint == certificateThumbprint))
                        {
                            bool bound = instance.Bind(new CertificateBinding(certificateThumbprint, StoreName.My, endPoint, Guid.Empty, null));
                            StringLogger.Logger.Info("- {0} binded to port {1} => {2}", certificateThumbprint, portToBind, bound);
                        }
                    }

                    // root is recomputed: a certificate whose subject and issuer names are
                    // byte-equal is self-signed, so it also goes to Root and becomes trusted on
                    // this machine.
                    root = cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
                    // Re-creating from the DER export keeps only the public certificate, so Root
                    // receives no private key.
                    cert = new X509Certificate2(cert.Export(X509ContentType.Cert));
                }

                if (root)
                {
                    X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    if (!store.Certificates.Contains(cert))
                    {
                        store.Add(cert);
                        store.Close();
                        StringLogger.Logger.Info($"- X509Store {cert.Thumbprint} registered to Root store.");
                    }
                }
            }
            catch (Exception E)
            {
                // Steps completed before a failure, such as an added store entry, stay in place;
                // the error is only logged.
                StringLogger.Logger.Error("RegisterCertificate error: {0}", E.Message);
            }
        }
    }
}
