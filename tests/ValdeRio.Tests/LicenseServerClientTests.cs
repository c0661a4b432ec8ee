/*
 * Checks that LicenseServerClient turns failed answers into results rather than exceptions. A
 * server refusal keeps its error and message, an unreadable body becomes server_error, and a
 * transport failure becomes network with the exception's message added. Cancellation alone is
 * thrown. The claim call returns the server's message when it has one and a neutral sentence
 * otherwise.
 */
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

public class LicenseServerClientTests
{
    /// <summary>
    /// A status of 0 stands for no connection: the handler throws HttpRequestException, as a
    /// refused connection does.
    /// </summary>
    private static StubHandler Server(int status, string body) =>
        status == 0 ? new(_ => throw new HttpRequestException("Connection refused")) : StubHandler.Answering(status, body);

    [Theory]
    [InlineData(403, """{"ok":false,"error":"seats_full","message":"All seats are in use."}""", "seats_full", "All seats are in use.")]
    [InlineData(502, "<html>Bad gateway</html>", "server_error", "The license server gave an unexpected answer")]
    [InlineData(0, "", "network", "The license server could not be reached: Connection refused")]
    public async Task Activation_failures_come_back_as_results(int status, string body, string error, string message)
    {
        var response = await Server(status, body).Client().ActivateAsync(TestSigner.Key, TestSigner.Hardware);

        Assert.False(response.Ok);
        Assert.Equal(error, response.Error);
        // Only the start of the message is compared, so the client may add more text after it.
        Assert.StartsWith(message, response.Message);
    }

    [Fact]
    public async Task A_cancelled_call_is_not_a_result()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call. StubHandler throws on a cancelled token, and the
        // client lets that through instead of returning a network result.
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            StubHandler.Answering(200, "{}").Client().ActivateAsync(TestSigner.Key, TestSigner.Hardware, cts.Token));
    }

    /// <summary>
    /// A 404 with an empty message and an unreadable 500 both give the same neutral sentence. Only
    /// a message sent by the server replaces that sentence, and a transport failure gives the
    /// network text.
    /// </summary>
    [Theory]
    [InlineData(200, """{"ok":true,"message":"Check your inbox."}""", "Check your inbox.")]
    [InlineData(404, """{"ok":false,"message":""}""", "If that address bought ValdeRio on itch.io, the key is on its way.")]
    [InlineData(500, "<html>Oops</html>", "If that address bought ValdeRio on itch.io, the key is on its way.")]
    [InlineData(0, "", "The license server could not be reached: Connection refused")]
    public async Task Itch_claim_answers_neutrally(int status, string body, string expected) =>
        Assert.Equal(expected, await Server(status, body).Client().ClaimItchAsync("someone@example.com"));
}
