/*
 * Checks the licensing services as AddValdeRioLicensing registers them: the interfaces resolve to
 * the real classes, and a fresh setup is unlicensed and free. A second test keeps the real client
 * but swaps its HTTP transport for a handler that refuses every request. It checks the address
 * asked, that the server's error and message reach the activation result, and that the copy stays
 * unlicensed.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

public class LicensingWiringTests
{
    [Fact]
    public void Licence_services_resolve_as_the_program_wires_them_and_start_unlicensed()
    {
        using var provider = new ServiceCollection().AddValdeRioLicensing().BuildServiceProvider();

        Assert.IsType<LicenseServerClient>(provider.GetRequiredService<ILicenseServerClient>());
        var manager = Assert.IsType<LicenseManager>(provider.GetRequiredService<ILicenseManager>());
        Assert.False(manager.IsLicensed());
        Assert.Equal(UserTier.Free, provider.GetRequiredService<ILicenseService>().GetUserTier());
    }

    [Fact]
    public async Task Activation_the_server_refuses_leaves_the_copy_unlicensed_with_the_servers_message()
    {
        var server = new RefusingServer();
        var services = new ServiceCollection().AddValdeRioLicensing();
        // Only the server's transport is swapped; the client itself is the program's.
        services.AddSingleton<ILicenseServerClient>(new LicenseServerClient(
            new HttpClient(server) { BaseAddress = new Uri("http://licence.test/") }, "1.0.0"));
        using var provider = services.BuildServiceProvider();
        var manager = provider.GetRequiredService<ILicenseManager>();

        // A generated key passes the format check, so the call reaches the server.
        var result = await manager.ActivateAsync(LicenseKeyFormat.Generate());

        // The client asks api/license/activate under its base address.
        Assert.Equal("http://licence.test/api/license/activate", server.Asked?.ToString());
        Assert.False(result.Success);
        Assert.Equal("unknown_key", result.Error);
        Assert.Equal("That key is not known.", result.Message);
        Assert.Equal(LicenseStatus.Unlicensed, manager.GetInfo().Status);
    }

    private sealed class RefusingServer : HttpMessageHandler
    {
        public Uri? Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Records the address asked, then refuses with 403 and a JSON error and message.
            Asked = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent("""{"ok":false,"error":"unknown_key","message":"That key is not known."}""",
                    Encoding.UTF8, "application/json"),
            });
        }
    }
}
