using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;
using Tierfamilie.Core.Model;
using Xunit;

namespace Tierfamilie.Tests.Engine;

/// <summary>The desktop as the engine sees it: a mouse, a clock, a strip per animation and the prop sizes.</summary>
public sealed class TestHost : IHost
{
    public Vec Mouse { get; set; } = new(1400, 900);
    public DateTime Now { get; set; } = new(2026, 5, 4, 16, 0, 0);

    public SpriteSet SpritesFor(CatProfile profile) => new(
        Enum.GetValues<AnimKind>().ToDictionary(k => k, k => new SpriteAnimation(
            [.. Enumerable.Range(0, 4).Select(_ => new SpriteFrame(new PixelImage(32, 32), 1 / k.DefaultFps()))], k.Loops())),
        profile.Id);

    public (int Width, int Height) PropSize(PropKind kind, string style) => kind.FallbackSize();
}

/// <summary>
/// A scene driven the way the program's stage drives it: built over the settings and the host,
/// props restored from the data folder, then World.Update and Scene.Tick on every timer tick.
/// </summary>
public sealed class Room : IDisposable
{
    public const double Dt = 0.05;
    public static readonly Display Main = new(new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040));

    private readonly TempData? _data;
    public TestHost Host { get; } = new();
    public AppSettings Settings { get; }
    public Scene Scene { get; private set; } = null!;
    public List<Display> Displays { get; } = [Main];
    public List<TrackedWindow> Windows { get; } = [];
    public List<string> Left { get; } = [];

    public Room(params CatProfile[] pets) : this(new TempData(), pets) { }

    /// <summary>Opens a second room over the same data folder and settings, like the next start.</summary>
    public Room(Room before) : this(null, [])
    {
        Settings = before.Settings;
        Open();
    }

    private Room(TempData? data, CatProfile[] pets)
    {
        _data = data;
        Needs.Forget();
        Settings = new AppSettings { Cats = pets };
        if (data is not null) Open();
    }

    private void Open()
    {
        Scene = new Scene(Settings, Host);
        Needs.RestoreProps(Scene);
        Update();
        Scene.SyncProps();
        Scene.PetLeft += Left.Add;
        Settings.OnChange += _ => { Scene.SyncCats(); Scene.SyncProps(); };
    }

    public void Update() => Scene.World.Update(Displays, Windows, null);

    /// <summary>Ticks until done holds or the simulated seconds run out; true when done held.</summary>
    public bool RunUntil(Func<bool> done, double seconds)
    {
        for (double t = 0; t < seconds; t += Dt)
        {
            Host.Now += TimeSpan.FromSeconds(Dt);
            Update();
            Scene.Tick(Dt);
            if (done()) return true;
        }
        return false;
    }

    public void Run(double seconds) => RunUntil(() => false, seconds);

    /// <summary>Sets the pets present at once and lets them land.</summary>
    public void Present(params string[] ids)
    {
        Scene.SetPresent(ids, instant: true);
        Assert.True(RunUntil(() => Scene.Cats.All(c => c.IsGrounded), 10));
    }

    public Cat Pet(string id) => Scene.Cats.Single(c => c.Profile.Id == id);

    public static CatProfile Cat(string id) => CatProfile.Defaults.Single(c => c.Id == id);
    public static CatProfile Dog(string id) => CatProfile.DefaultDogs.Single(c => c.Id == id);

    public void Dispose() => _data?.Dispose();
}
