/*
 * Hosts the server app in-process for tests and hands out ApiChatService clients connected to it.
 * StartAsync builds the app on port 0 so the OS chooses a free loopback port, reads back the bound
 * address, and by default posts the setup request with the store's setup token to create the
 * organization and its admin. Store reads and writes made here happen inside lock (Store.Gate).
 * Every client from Client is tracked so DisposeAsync can release it before the app stops;
 * MemoryFile supplies uploads from a byte array.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;
using SytaraServer;

namespace Sytara.Tests.Server;

/// <summary>The server stand-in started on a free loopback port, set up with its first admin.</summary>
sealed class StandIn : IAsyncDisposable
{
    public const string AdminPhone = "600100200";
    public const string AdminPassword = "Haslo-Admina-2026";

    readonly WebApplication _app;
    readonly List<ApiChatService> _clients = [];
    public ServerStore Store { get; }
    public IServiceProvider Services => _app.Services;
    public string BaseUrl { get; }

    StandIn(WebApplication app)
    {
        _app = app;
        Store = app.Services.GetRequiredService<ServerStore>();
        // Read after the app has started, as with port 0 the actual port is known only once bound;
        // First takes the one address configured.
        BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public static async Task<StandIn> StartAsync(bool setUp = true)
    {
        // Port 0 lets the OS choose a free port; the log level argument keeps console output to
        // warnings and above.
        var app = ServerApp.Build(["--Logging:LogLevel:Default=Warning"], "http://127.0.0.1:0");
        await app.StartAsync();
        var s = new StandIn(app);
        // With setUp false the setup request is skipped and the app is returned as started.
        if (!setUp) return s;
        // A failed setup throws from EnsureSuccessStatusCode, so StartAsync fails instead of
        // handing back a half set-up server.
        using var http = new HttpClient { BaseAddress = new Uri(s.BaseUrl + "/") };
        (await http.PostAsJsonAsync("api/setup", new
        {
            token = s.Store.SetupToken, orgName = "Acme", orgColor = "#123456", adminName = "Anna Admin",
            adminPhone = AdminPhone, adminUsername = "anna", adminPassword = AdminPassword,
        })).EnsureSuccessStatusCode();
        return s;
    }

    public SytaraUser AddUser(string phone, string name)
    {
        // Adds the account directly in the store, under its lock, always with the Employee role.
        lock (Store.Gate) return Store.AddAccount(Api.NewUser(phone, name, UserRole.Employee)).User;
    }

    /// <summary>The code the stand-in "sent" by SMS (it prints it to its console).</summary>
    public string SmsCode(string phone, string purpose = "login")
    {
        // Valid only after a code was requested for that purpose and phone, as it reads the entry
        // keyed by both.
        lock (Store.Gate) return Store.Codes[ServerStore.CodeKey(purpose, phone)].Code;
    }

    /// <summary>A session token the stand-in issues for an SMS sign-in.</summary>
    public async Task<string> TokenAsync(string phone)
    {
        // Does the request-code and verify steps over plain HTTP, without an ApiChatService, and
        // returns the Token from the AuthResponse.
        using var http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/") };
        (await http.PostAsJsonAsync("api/auth/request-code", new RequestCodeRequest(phone))).EnsureSuccessStatusCode();
        var res = await http.PostAsJsonAsync("api/auth/verify", new VerifyCodeRequest(phone, SmsCode(phone)));
        return (await res.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<AuthResponse>())!.Token;
    }

    public ApiChatService Client()
    {
        // Each client gets its own UiState and a NoJs runtime, and is recorded so DisposeAsync
        // releases it.
        var c = new ApiChatService(new UiState(), new NoJs(), new ApiChatOptions { BaseUrl = BaseUrl });
        _clients.Add(c);
        return c;
    }

    public async Task<ApiChatService> SignInAsync(string phone)
    {
        var c = Client();
        Assert.True(await c.RequestCodeAsync(phone));
        // The code is read back from the store between the request and the verify; the third
        // argument is passed as null.
        Assert.True(await c.VerifyCodeAsync(phone, SmsCode(phone), null));
        return c;
    }

    public static async Task Until(Func<bool> ok)
    {
        // Polls up to 400 times at 50 ms, about 20 seconds, then asserts once more so a condition
        // still false fails the test.
        for (var i = 0; i < 400 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    public async ValueTask DisposeAsync()
    {
        // Clients are disposed first, while the app they talk to is still running.
        foreach (var c in _clients) await c.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>No browser: storage calls answer nothing.</summary>
    sealed class NoJs : IJSRuntime
    {
        /// <summary>
        /// Both overloads answer default for every call, whatever was asked.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult(default(TValue)!);
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => ValueTask.FromResult(default(TValue)!);
    }
}

/// <summary>
/// OpenReadStream ignores maxAllowedSize and the token and returns a new stream over the same array
/// each time; Size is the array length and LastModified is the current time on every read.
/// </summary>
sealed class MemoryFile(string name, string contentType, byte[] data) : IBrowserFile
{
    public string Name => name;
    public DateTimeOffset LastModified => DateTimeOffset.UtcNow;
    public long Size => data.Length;
    public string ContentType => contentType;
    public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => new MemoryStream(data);
}
