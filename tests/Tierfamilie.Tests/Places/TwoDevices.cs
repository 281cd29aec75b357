using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using Tierfamilie.Tests.Server;

namespace Tierfamilie.Tests.Places;

/// <summary>The connection of one device: it can be cut, and it can hold back its next answer.</summary>
sealed class Line() : DelegatingHandler(new SocketsHttpHandler())
{
    (TaskCompletionSource Answered, TaskCompletionSource Release)? _hold;

    public bool Down { get; set; }

    /// <summary>The next answer is held back: <c>Answered</c> is set once the server has answered,
    /// and the caller gets the answer only once <c>Release</c> is set.</summary>
    public (TaskCompletionSource Answered, TaskCompletionSource Release) HoldNext()
        => (_hold = (new(TaskCreationOptions.RunContinuationsAsynchronously), new(TaskCreationOptions.RunContinuationsAsynchronously))).Value;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (Down) throw new HttpRequestException("Netz weg");
        var hold = _hold;
        _hold = null;
        var answer = await base.SendAsync(request, ct);
        if (hold is { } h)
        {
            h.Answered.SetResult();
            await h.Release.Task;
        }
        return answer;
    }
}

/// <summary>One device as TrayApp joins it: its account, its places and what the places told.</summary>
sealed class Side(AccountService account, Line line)
{
    public AccountService Account { get; } = account;
    public PlacesService Places { get; } = new(account);
    public Line Line { get; } = line;
    public List<string> Moved { get; } = [];
    public int PresentChanged { get; set; }
}

/// <summary>
/// One account with a cat (Mara) and a dog (Balu) on two devices, "Laptop" and "Büro", each with
/// its own token store and connection, against the stand-in. The stand-in's clock is <see cref="Now"/>.
/// </summary>
sealed class TwoDevices : IAsyncDisposable
{
    const string Email = "du@example.com";
    readonly StandIn _server;

    TwoDevices(StandIn server)
    {
        _server = server;
        server.State.Clock = () => Now;
    }

    public long Now { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public Side Laptop { get; private set; } = null!;
    public Side Buero { get; private set; } = null!;

    public static async Task<TwoDevices> Start()
    {
        var home = new TwoDevices(await StandIn.Start());
        home.Laptop = await home.SignIn("Laptop");
        home.Buero = await home.SignIn("Büro");
        await home.Laptop.Account.AddSamples(["mara", "balu"]);
        return home;
    }

    /// <summary>Both devices know the places, and the laptop has the pets after its welcome.</summary>
    public async Task PetsOnLaptop()
    {
        await Laptop.Places.Poll();
        await Laptop.Places.CallArrival();
        await Buero.Places.Poll();
    }

    async Task<Side> SignIn(string name)
    {
        var line = new Line();
        var account = new AccountService(new Api("test", line), new MemoryTokenStore(), new AppSettings(), _ => null) { DeviceName = name };
        await account.RequestCode(Email);
        await account.Verify(Email, _server.CodeFor(Email));
        var side = new Side(account, line);
        side.Places.Moved += side.Moved.Add;
        side.Places.PresentChanged += () => side.PresentChanged++;
        return side;
    }

    public ValueTask DisposeAsync() => _server.DisposeAsync();
}
