using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroTix.Certificates;
using Xunit;

namespace Calrorel.Tests.Certificates;

/// <summary>
/// Client certificate checks as the TLS listeners make them: a root CA folder, a trusted folder and
/// an offline revocation list folder, written as an operator would lay them out.
/// </summary>
public sealed class CertificateValidatorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calrorel-certs-").FullName;
    private readonly X509Certificate2 _rootCa = MakeCa("Plant Root CA");
    private readonly CertificateValidationOptions _options;

    public CertificateValidatorTests()
    {
        var rootFolder = Directory.CreateDirectory(Path.Combine(_folder, "root")).FullName;
        File.WriteAllBytes(Path.Combine(rootFolder, "root.der"), _rootCa.Export(X509ContentType.Cert));
        Directory.CreateDirectory(Path.Combine(_folder, "revoked"));
        CertificateValidator.LoadRootCACertificate(rootFolder);
        CertificateValidator.LoadTrustedCertificates(Directory.CreateDirectory(Path.Combine(_folder, "trusted")).FullName);
        CertificateValidator.LoadUntrustedCertificates(Path.Combine(_folder, "revoked"));
        _options = new CertificateValidationOptions().WithClientCheck(true).WithChainValidation(true)
            .WithOfflineRevocationList(Path.Combine(_folder, "revoked"));
    }

    [Fact]
    public async Task AClientCertificateOfTheRootCaIsAccepted()
    {
        Assert.True(await CertificateValidator.ValidateClientCertificateAsync(MakeClient(_rootCa, "plc-01"), _options));
    }

    [Fact]
    public async Task AClientCertificateOfAnotherCaIsRefused()
    {
        var otherCa = MakeCa("Unknown CA");

        Assert.False(await CertificateValidator.ValidateClientCertificateAsync(MakeClient(otherCa, "intruder"), _options));
    }

    [Fact]
    public async Task ARevokedClientCertificateIsRefused()
    {
        var revoked = MakeClient(_rootCa, "plc-02");
        var kept = MakeClient(_rootCa, "plc-03");
        var crl = new CertificateRevocationListBuilder();
        crl.AddEntry(revoked);
        File.WriteAllBytes(Path.Combine(_folder, "revoked", "root.crl"), crl.Build(_rootCa, BigInteger.One, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256));

        Assert.False(await CertificateValidator.ValidateClientCertificateAsync(revoked, _options));
        Assert.True(await CertificateValidator.ValidateClientCertificateAsync(kept, _options));

        // A certificate file laid in the same folder is untrusted from the next load on.
        File.WriteAllBytes(Path.Combine(_folder, "revoked", "plc-03.der"), kept.Export(X509ContentType.Cert));
        CertificateValidator.LoadUntrustedCertificates(Path.Combine(_folder, "revoked"));
        Assert.False(await CertificateValidator.ValidateClientCertificateAsync(kept, _options));
    }

    [Fact]
    public async Task WithoutChainValidationOnlyTrustedCertificatesPass()
    {
        var pinned = MakeClient(_rootCa, "hmi-01");
        File.WriteAllBytes(Path.Combine(_folder, "trusted", "hmi-01.der"), pinned.Export(X509ContentType.Cert));
        CertificateValidator.LoadTrustedCertificates(Path.Combine(_folder, "trusted"));
        var options = new CertificateValidationOptions().WithClientCheck(true).WithChainValidation(false);

        Assert.True(await CertificateValidator.ValidateClientCertificateAsync(pinned, options));
        Assert.False(await CertificateValidator.ValidateClientCertificateAsync(MakeClient(_rootCa, "hmi-02"), options));
    }

    private static X509Certificate2 MakeCa(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static X509Certificate2 MakeClient(X509Certificate2 ca, string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        return request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30), serial);
    }

    public void Dispose()
    {
        CertificateValidator.LoadTrustedCertificates("");
        CertificateValidator.LoadUntrustedCertificates("");
        CertificateValidator.LoadRootCACertificate("");
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
