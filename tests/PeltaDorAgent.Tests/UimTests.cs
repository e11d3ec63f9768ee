/*
 * Runs UimService and SignalRClient against the UimHub server, which the fixture starts once per
 * test class on a free loopback port. Activation codes are base64 of "uniqueId|PeltaDor|hub
 * address", and the hub checks the first field against its accepted ids. Each test resets the
 * cache and uim.dat first and disconnects the SignalR client afterwards.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using PeltaDor.Agent.Core.Services;
using UimHub;

namespace PeltaDorAgent.Tests;

/// <summary>
/// The stand-in UIM hub on a loopback port, as the README starts it.
/// </summary>
public sealed class UimHubFixture : IAsyncLifetime
{
    /// <summary>
    /// Expected to be among the hub's accepted ids; the refusal test relies on "unknown-id" not
    /// being one of them.
    /// </summary>
    public const string AcceptedUniqueId = "8f6c2d0e-1b7a-4c55-9e0f-3a2b1c4d5e6f";
    /// <summary>
    /// Created in the field initializer but started only in InitializeAsync, so BaseUrl is valid
    /// only after that.
    /// </summary>
    private readonly WebApplication _app = UimHubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });

    public string BaseUrl => _app.Urls.First();

    /// <summary>
    /// By default the code points at this fixture's own hub at /uimHub. Passing another address
    /// makes the agent try to connect there instead.
    /// </summary>
    public string ActivationCode(string uniqueId, string? apiAddress = null) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{uniqueId}|PeltaDor|{apiAddress ?? BaseUrl + "/uimHub"}"));

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

public class UimTests : IClassFixture<UimHubFixture>, IAsyncLifetime
{
    private readonly UimHubFixture _hub;
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own client and service while
    /// sharing the one hub.
    /// </summary>
    private readonly SignalRClient _signalRClient = new(new SignService(new SbbService()));
    private readonly UimService _uimService;

    public UimTests(UimHubFixture hub)
    {
        _hub = hub;
        _uimService = new UimService(_signalRClient);
    }

    public Task InitializeAsync()
    {
        TestMachine.Reset();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disconnecting after each test makes the hub close the session and cancel any reply it is
    /// still waiting for.
    /// </summary>
    public async Task DisposeAsync() => await _signalRClient.Disconnect();

    [Fact]
    public async Task CodeTheHubAcceptsActivatesUimAndIsSaved()
    {
        var code = _hub.ActivationCode(UimHubFixture.AcceptedUniqueId);

        // Activation goes through the hub's Login, and success stores the code unchanged in
        // uim.dat.
        var (success, _) = await _uimService.ActivateUimAsync(code);

        Assert.True(success);
        Assert.True(_uimService.IsUimActive);
        Assert.Equal(code, File.ReadAllText(TestMachine.UimFilePath));
        Assert.Equal("Aktif", _uimService.GetUimStatusText());
        Assert.Equal(UimHubFixture.AcceptedUniqueId, _uimService.GetUimUniqueId());
        // The API URL and unique id are read back from the fields of the stored code.
        Assert.Equal(_hub.BaseUrl + "/uimHub", _uimService.GetUimApiUrl());
    }

    [Fact]
    public async Task RefusedCodesLeaveUimPassiveAndTheStoredCodeUntouched()
    {
        // An earlier stored code that any refused activation must leave in place.
        File.WriteAllText(TestMachine.UimFilePath, "earlier-code");

        // The hub refuses this code because its id is not accepted.
        Assert.False((await _uimService.ActivateUimAsync(_hub.ActivationCode("unknown-id"))).Success);
        Assert.False(_uimService.IsUimActive);
        // The id is accepted, but the address in the code is not a URL, so activation fails
        // without reaching the hub.
        Assert.False((await _uimService.ActivateUimAsync(_hub.ActivationCode(UimHubFixture.AcceptedUniqueId, "not a url"))).Success);
        Assert.False(_uimService.IsUimActive);
        Assert.Equal("earlier-code", File.ReadAllText(TestMachine.UimFilePath));
        // With a stored code but no active UIM, the status reads Pasif, unlike after deactivation.
        Assert.Equal("Pasif", _uimService.GetUimStatusText());
    }

    [Fact]
    public async Task DeactivationDeletesTheStoredCode()
    {
        await _uimService.ActivateUimAsync(_hub.ActivationCode(UimHubFixture.AcceptedUniqueId));

        var (success, _) = await _uimService.DeactivateUimAsync();

        Assert.True(success);
        Assert.False(_uimService.IsUimActive);
        // Deactivation deletes uim.dat, so the status becomes not set up.
        Assert.False(File.Exists(TestMachine.UimFilePath));
        Assert.Equal("Kurulmamış", _uimService.GetUimStatusText());
    }

    [Fact]
    public async Task OpenSessionReturnsTheMessageOfTheHubsError()
    {
        // Configure and Connect are called directly, bypassing UimService, to see OpenSession's
        // raw result.
        await _signalRClient.Configure(_hub.BaseUrl + "/uimHub");
        Assert.True(await _signalRClient.Connect());

        var result = await _signalRClient.OpenSession(Environment.MachineName, _hub.ActivationCode("unknown-id"));

        // The hub's "ERROR|UNKNOWN_ID|message" reply comes back as its message part alone.
        Assert.Equal("Aktivasyon kodu tanınmıyor.", result);
    }

    [Fact]
    public async Task SigningRequestFromTheHubIsAnsweredByTheAgent()
    {
        // Activation leaves a hub session open, and the hub's /sign endpoint forwards the signing
        // request to it.
        await _uimService.ActivateUimAsync(_hub.ActivationCode(UimHubFixture.AcceptedUniqueId));
        using var http = new HttpClient();

        async Task<UimSignerAppSignResult> SignAsync(string pin)
        {
            // Empty JsonSerializerOptions keep the property names as declared instead of
            // camelCase, which matches the agent's case-sensitive default deserialisation.
            var response = await http.PostAsJsonAsync(_hub.BaseUrl + "/sign", new UimSignerAppSignRequest
            {
                SignStepOneResult_KeyID = "key", SignStepOneResult_KeySecret = "secret", SignStepOneResult_State = "c3RhdGU=",
                UimSetting_PkcsLibrary = "libakisp11.so", UimSetting_Slot = 1, UimPin = pin
            }, new JsonSerializerOptions());
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<UimSignerAppSignResult>())!;
        }

        // A wrong PIN is answered with INCORRECT_PIN, and no signing is attempted.
        Assert.Equal("INCORRECT_PIN", (await SignAsync("123")).Error);
        // With the accepted PIN, signing is attempted, and its failure message travels back in
        // Error.
        var licensed = await SignAsync("123456");
        Assert.Null(licensed.StepTwoResult);
        Assert.Contains("runtime license is not valid", licensed.Error);
    }
}
