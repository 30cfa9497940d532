using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using NLog;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CysaRia
{
    /// <summary>
    /// Certificate service that generates certificates on-the-fly for HTTPS interception
    /// </summary>
    public class CertificateService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        private readonly X509Certificate2 _rootCaCertificate;
        private readonly AsymmetricKeyParameter _rootCaPrivateKey;
        private readonly ConcurrentDictionary<string, X509Certificate2> _certificateCache = new ConcurrentDictionary<string, X509Certificate2>();

        public CertificateService(string rootCaPfxPath, string rootCaPassword)
        {
            if (!File.Exists(rootCaPfxPath))
            {
                throw new FileNotFoundException("Root CA certificate file not found.", rootCaPfxPath);
            }

            // Load Root CA
            _rootCaCertificate = new X509Certificate2(rootCaPfxPath, rootCaPassword, X509KeyStorageFlags.Exportable);
            
            // Convert to BouncyCastle format for certificate generation
            _rootCaPrivateKey = DotNetUtilities.GetKeyPair(_rootCaCertificate.PrivateKey).Private;
        }

        /// <summary>
        /// Gets or creates a certificate for the specified hostname
        /// </summary>
        public X509Certificate2 GetCertificateForHost(string hostName)
        {
            return _certificateCache.GetOrAdd(hostName, host =>
            {
                Logger.Info($"Generating new certificate for {host}...");

                // Generate a new key pair for the host
                var secureRandom = new SecureRandom(new CryptoApiRandomGenerator());
                var keyPairGenerator = new RsaKeyPairGenerator();
                keyPairGenerator.Init(new KeyGenerationParameters(secureRandom, 2048));
                var hostKeyPair = keyPairGenerator.GenerateKeyPair();

                // Build certificate
                var certGen = new X509V3CertificateGenerator();
                
                // Set serial number
                var serialNumber = new BigInteger(64, secureRandom);
                certGen.SetSerialNumber(serialNumber);

                // Set subject and issuer
                var issuerDn = X509Name.GetInstance(_rootCaCertificate.SubjectName.RawData);
                var subjectDn = new X509Name($"CN={host}");
                certGen.SetIssuerDN(issuerDn);
                certGen.SetSubjectDN(subjectDn);

                // Set validity period (1 year)
                var notBefore = DateTime.UtcNow.Date;
                var notAfter = notBefore.AddYears(1);
                certGen.SetNotBefore(notBefore);
                certGen.SetNotAfter(notAfter);

                // Set public key
                certGen.SetPublicKey(hostKeyPair.Public);

                // Add Subject Alternative Names for the host
                var sanExtension = new GeneralNames(new GeneralName(GeneralName.DnsName, host));
                certGen.AddExtension(X509Extensions.SubjectAlternativeName, false, sanExtension);

                // Sign certificate with root CA
                var signatureFactory = new Asn1SignatureFactory("SHA256WithRSA", _rootCaPrivateKey, secureRandom);
                var certificate = certGen.Generate(signatureFactory);

                // Convert to .NET X509Certificate2
                var certStore = new Pkcs12StoreBuilder().Build();
                var certEntry = new X509CertificateEntry(certificate);
                certStore.SetKeyEntry(host, new AsymmetricKeyEntry(hostKeyPair.Private), new[] { certEntry });

                using (var stream = new MemoryStream())
                {
                    certStore.Save(stream, "".ToCharArray(), secureRandom);
                    return new X509Certificate2(stream.ToArray(), "", X509KeyStorageFlags.Exportable);
                }
            });
        }
    }
}
