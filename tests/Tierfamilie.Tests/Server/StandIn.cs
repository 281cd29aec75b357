using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using TierfamilieServer;

namespace Tierfamilie.Tests.Server;

/// <summary>
/// The server stand-in for one test: started in this process on a free loopback port, with
/// TIERFAMILIE_API pointed at it and a fresh data folder. <c>await using var server = await StandIn.Start();</c>
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly TempData _data = new();
    readonly string? _api = Environment.GetEnvironmentVariable("TIERFAMILIE_API");

    StandIn(WebApplication app)
    {
        _app = app;
        State = app.Services.GetRequiredService<ServerState>();
        Environment.SetEnvironmentVariable("TIERFAMILIE_API", app.Urls.First());
    }

    /// <summary>What the stand-in knows: accounts, devices, pets, codes, tokens.</summary>
    public ServerState State { get; }

    /// <summary>This test's data folder.</summary>
    public string DataDir => _data.Dir;

    public static async Task<StandIn> Start()
    {
        var app = Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StandIn(app);
    }

    /// <summary>The code the stand-in "mailed" to the address.</summary>
    public string CodeFor(string email) => State.CodeFor(email) ?? throw new InvalidOperationException("Kein Code für " + email);

    /// <summary>A device, not signed in yet, as the program makes it.</summary>
    public AccountService Device(string name, AppSettings? settings = null,
        Func<string, IReadOnlyDictionary<string, double>?>? needs = null)
        => new(new Api("test"), new MemoryTokenStore(), settings ?? new AppSettings(), needs ?? (_ => null)) { DeviceName = name };

    /// <summary>A device signed in with the code the stand-in made.</summary>
    public async Task<AccountService> SignIn(string email, string name, AppSettings? settings = null,
        Func<string, IReadOnlyDictionary<string, double>?>? needs = null)
    {
        var account = Device(name, settings, needs);
        await account.RequestCode(email);
        await account.Verify(email, CodeFor(email));
        return account;
    }

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("TIERFAMILIE_API", _api);
        await _app.DisposeAsync();
        _data.Dispose();
    }
}
