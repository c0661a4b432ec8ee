/*
 * Tests LicenseManager with an in-memory store, a fixed hardware id, a stub server and the tests'
 * own signing key. Activation saves a token only when the server returns one that the verifier
 * accepts and that is bound to this machine's hardware id; any failure leaves the store empty. A
 * stored token is judged offline by its signature and expiry. Deactivation clears the store either
 * way and reports whether the server freed the seat.
 */
using System.Text.Json;
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

public class LicenseManagerTests
{
    private static readonly TestSigner Signer = new();
    private readonly MemoryLicenseStore _store = new();

    /// <summary>
    /// Each test gets its own store because xUnit makes an instance per test. The signer is shared,
    /// so all tokens verify against the same key.
    /// </summary>
    private LicenseManager Manager(StubHandler server) => new(_store, new FixedHardware(), server.Client(), Signer.Verifier);

    private static StubHandler Activating(LicenseToken token) =>
        StubHandler.Answering(200, JsonSerializer.Serialize(ActivationResponse.Success(token)));

    [Fact]
    public async Task Activation_saves_the_verified_token()
    {
        var token = Signer.Sign(LicenseTier.Core | LicenseTier.Cloud);
        var manager = Manager(Activating(token));

        // A lower-case key with no dashes is accepted.
        var result = await manager.ActivateAsync("gh10abcdefghjkmnpqrst7");

        Assert.True(result.Success);
        Assert.Equal(token.Signature, _store.Token?.Signature);
        Assert.Equal(LicenseStatus.Valid, manager.GetInfo().Status);
        Assert.True(manager.GetInfo().Has(LicenseTier.Cloud));
        // The key is shown with only its prefix and its last group visible.
        Assert.Equal("GH-*****-*****-*****-QRST7", manager.GetInfo().LicenseKey);
    }

    [Theory]
    [InlineData("bad_signature")]
    [InlineData("hardware_mismatch")]
    [InlineData("key_revoked")]
    [InlineData("invalid_format")]
    public async Task Activation_is_refused(string error)
    {
        // bad_signature signs with a different key pair, hardware_mismatch signs for another
        // machine, and the other cases sign a valid token.
        var token = error switch
        {
            "bad_signature" => new TestSigner().Sign(),
            "hardware_mismatch" => Signer.Sign(hardwareId: "HW-2"),
            _ => Signer.Sign(),
        };
        // Only key_revoked has the server refuse, with status 403 and its own message.
        var server = error == "key_revoked"
            ? StubHandler.Answering(403, JsonSerializer.Serialize(ActivationResponse.Failure(error, "That key was revoked.")))
            : Activating(token);
        var manager = Manager(server);

        var result = await manager.ActivateAsync(error == "invalid_format" ? "GH-10ABC" : TestSigner.Key);

        Assert.False(result.Success);
        Assert.Equal(error, result.Error);
        Assert.Null(_store.Token);
        Assert.False(manager.IsLicensed());
        // A key of the wrong format is refused before the server is called; every other case makes
        // exactly one call.
        Assert.Equal(error == "invalid_format" ? 0 : 1, server.Calls);
        if (error == "key_revoked")
            Assert.Equal("That key was revoked.", result.Message);
    }

    [Theory]
    [InlineData(-60, false, LicenseStatus.Expired)]
    [InlineData(-5, false, LicenseStatus.Valid)]
    [InlineData(-60, true, LicenseStatus.Tampered)]
    public void Stored_token_is_checked_offline(int expiresInMinutes, bool tampered, LicenseStatus expected)
    {
        var token = Signer.Sign(expires: DateTimeOffset.UtcNow.AddMinutes(expiresInMinutes));
        // The tampered token keeps the first token's signature but raises the tier from Core to
        // Core and Cloud, so the signature no longer matches.
        _store.Token = tampered
            ? new LicenseToken { LicenseKey = token.LicenseKey, HardwareId = token.HardwareId, Tier = LicenseTier.Core | LicenseTier.Cloud, IssuedUtc = token.IssuedUtc, ExpiresUtc = token.ExpiresUtc, Signature = token.Signature }
            : token;

        // The status comes from the stored token. The stub would answer 500 to any call.
        var info = Manager(StubHandler.Answering(500, "")).GetInfo();

        Assert.Equal(expected, info.Status);
        Assert.Equal(expected == LicenseStatus.Valid, info.IsLicensed);
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(500, false)]
    public async Task Deactivation_clears_the_store_and_reports_the_seat(int status, bool freed)
    {
        _store.Token = Signer.Sign();
        var manager = Manager(StubHandler.Answering(status, ""));
        Assert.True(manager.IsLicensed());

        // Whether the seat was freed follows the server's status, but the store is cleared in both
        // cases.
        Assert.Equal(freed, await manager.DeactivateAsync());

        Assert.Null(_store.Token);
        Assert.Equal(LicenseStatus.Unlicensed, manager.GetInfo().Status);
    }
}
