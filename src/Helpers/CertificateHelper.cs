/*
 * Supplies the HTTPS server certificate. It loads the PEM certificate and key named in
 * configuration when both files exist, and otherwise builds a new self-signed 2048-bit RSA
 * certificate on each call. Either way the result is exported to PFX and re-imported into a new
 * certificate object.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;

namespace Panther.Server.Helpers;

public static class CertificateHelper
{
    public static X509Certificate2 GenerateSelfSignedServerCertificate(IConfiguration configuration)
    {
        // A missing setting becomes an empty path, which File.Exists reports as false, so the
        // self-signed branch runs.
        if (File.Exists(configuration["Device:HTTPSCert"] ?? "") && File.Exists(configuration["Device:HTTPSKey"] ?? ""))
        {
            var cert = X509Certificate2.CreateFromPemFile(configuration["Device:HTTPSCert"] ?? "",
                configuration["Device:HTTPSKey"] ?? "");

            return new X509Certificate2(cert.Export(X509ContentType.Pfx));
        }

        var distinguishedName = new X500DistinguishedName("C=GB,O=pelbeTo,OU=DEV");
        using var rsa = RSA.Create(2048);
        
        var request = new CertificateRequest(
            distinguishedName,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1
        );
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false)
        );
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid( "1.3.6.1.5.5.7.3.1") },
                critical: false));
        // Validity starts one day in the past so a slightly behind clock still accepts it, and
        // ends 3650 days (about ten years) from now.
        var certificate = request.CreateSelfSigned(
            new DateTimeOffset(DateTime.UtcNow.AddDays(-1)),
            new DateTimeOffset(DateTime.UtcNow.AddDays(3650))
        );

        return new X509Certificate2(certificate.Export(X509ContentType.Pfx));
    }
}
