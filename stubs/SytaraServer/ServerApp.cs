// Stand-in for the Sytara server: builds the web host (auth, CORS, SignalR, endpoints).
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;

namespace SytaraServer;

public static class ServerApp
{
    public const string DefaultUrl = "http://localhost:5181";

    /// <summary>The host; <paramref name="urls"/> overrides the address (tests pass a free loopback port).</summary>
    public static WebApplication Build(string[] args, string? urls = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (urls is not null) builder.WebHost.UseUrls(urls);
        else if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);

        builder.Services.AddSingleton<ServerStore>();
        builder.Services.AddSingleton<Events>();
        builder.Services.AddHostedService<Sweeper>();
        builder.Services.AddAuthentication(TokenAuth.Name)
            .AddScheme<AuthenticationSchemeOptions, TokenAuth>(TokenAuth.Name, null);
        builder.Services.AddAuthorization();
        builder.Services.AddProblemDetails();
        builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.SetIsOriginAllowed(_ => true).AllowAnyHeader().AllowAnyMethod().AllowCredentials()
            .WithExposedHeaders("Content-Disposition")));
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 60L * 1024 * 1024);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 60L * 1024 * 1024);

        var app = builder.Build();
        app.UseCors();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapSetupEndpoints();
        app.MapAuthEndpoints();
        app.MapSyncEndpoints();
        app.MapFileEndpoints();
        app.MapInviteEndpoints();
        app.MapDataEndpoints();
        app.MapAdminEndpoints();
        app.MapHub<ChatHub>("/hubs/chat").RequireAuthorization();

        var store = app.Services.GetRequiredService<ServerStore>();
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            if (store.SetupToken is { } t) Console.WriteLine($"SYTARA setup token: {t}");
        });
        return app;
    }
}
