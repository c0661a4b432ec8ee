using System.Net;
using System.Security.Cryptography;
using System.Text;
using ValdeRio.Licensing;

namespace ValdeRio.Tests;

/// <summary>
/// The tests' own key pair: tokens are signed with its private half and checked by a verifier on its
/// public half, so no test ever makes a token for the product's key.
/// </summary>
internal sealed class TestSigner
{
    public const string Key = "GH-10ABC-DEFGH-JKMNP-QRST7";
    public const string Hardware = "HW-1";
    private readonly RSA _rsa = RSA.Create(2048);

    public TestSigner() => Verifier = new LicenseTokenVerifier(_rsa.ExportSubjectPublicKeyInfoPem());

    public LicenseTokenVerifier Verifier { get; }

    public LicenseToken Sign(LicenseToken token) => token.WithSignature(Convert.ToBase64String(
        _rsa.SignData(token.CanonicalPayload(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

    public LicenseToken Sign(LicenseTier tier = LicenseTier.Core, string hardwareId = Hardware, DateTimeOffset? expires = null) =>
        Sign(new LicenseToken { LicenseKey = Key, HardwareId = hardwareId, Tier = tier, IssuedUtc = DateTimeOffset.UtcNow, ExpiresUtc = expires });
}

/// <summary>DPAPI is Windows-only; the tests keep the token in memory.</summary>
internal sealed class MemoryLicenseStore : ILicenseStore
{
    public LicenseToken? Token { get; set; }
    public LicenseToken? Load() => Token;
    public void Save(LicenseToken token) => Token = token;
    public void Clear() => Token = null;
}

internal sealed class FixedHardware : IHardwareIdProvider
{
    public string GetHardwareId() => TestSigner.Hardware;
}

/// <summary>Answers the licence server's calls in place of the network.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public int Calls { get; private set; }

    public static StubHandler Answering(int status, string body) =>
        new(_ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });

    public LicenseServerClient Client() => new(new HttpClient(this) { BaseAddress = new Uri("http://license.test/") });

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Calls++;
        return Task.FromResult(answer(request));
    }
}
