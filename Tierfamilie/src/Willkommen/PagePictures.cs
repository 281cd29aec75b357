using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Willkommen;

/// <summary>
/// Renders every page of the onboarding in both themes to PNG through the real window —
/// so what is in the repo and the printed site is what the app shows, not a mock-up.
/// No dialogs, no clicks: the widgets are filled in directly and the window is passed along
/// page by page like the flow would.
/// </summary>
internal static class PagePictures
{
    const double Width = 940, Height = 620, Scale = 1.5;

    /// <summary>The process lives as a WPF application so the widgets, the theme and the fonts are the
    /// real ones; the window is placed far off-screen so nothing flashes for the user.</summary>
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        // A throw-away data folder, so rendering can never touch the person's own app.
        AppPaths.DataDir = Path.Combine(Path.GetTempPath(), "tierfamilie-bilder-" + Guid.NewGuid().ToString("N")[..8]);
        // Each run closes its window before the next opens. Under the default shutdown mode, the
        // first Close would end the application.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int result = 0;
        app.Startup += async (_, _) =>
        {
            try
            {
                foreach (var kind in new[] { ThemeKind.Light, ThemeKind.Dark })
                    await Pages(dir, kind);
                foreach (var kind in new[] { ThemeKind.Light, ThemeKind.Dark })
                    await SecondDevice(dir, kind);
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); result = 1; }
            // Both the success path and the failure path end the dispatcher loop, so Run returns
            // and the exit code reaches the caller.
            app.Shutdown(result);
        };
        app.Run();
        return result;
    }

    /// <summary>One run through, in the onboarding's own order.</summary>
    static async Task Pages(string dir, ThemeKind kind)
    {
        var (window, flow, _) = Open(kind, onboarded: false);
        int n = 0;
        async Task Shoot(string name)
        {
            await Settle();
            // The counter numbers the shots 01 to 14 in flow order. The second-device shot uses a
            // fixed 20 so it sorts after them.
            await Save(window, Path.Combine(dir, $"{++n:00}-{name}-{(kind == ThemeKind.Dark ? "dunkel" : "hell")}.png"));
        }

        foreach (string page in new[] { "willkommen", "eigener-kopf", "ueberallhin", "gut-versorgt" })
        {
            await Shoot(page);
            await flow.Next();
        }

        await Shoot("konto");
        flow.Email = "katze.example.com";
        await flow.Next();
        await Shoot("konto-fehler");

        flow.Email = "du@example.com";
        await flow.Next();
        await Shoot("code");
        // PreviewServer.WrongCode makes verify answer 400, so the error state is on screen.
        flow.Code = PreviewServer.WrongCode;
        await flow.Next();
        await Shoot("code-falsch");

        flow.Code = "123456";
        await flow.Next();
        await Shoot("haushalt");
        flow.ToggleKind("katze", false);
        await Shoot("haushalt-nichts-gewaehlt");
        flow.Choose(Household.Both);
        await flow.Next();

        await Shoot("tiere");
        flow.Toggle("pixie", false);
        flow.Toggle("frieda", false);
        flow.ToggleOwn("katze", true);
        flow.SetOwnName("katze", "Minka");
        await Shoot("tiere-gewaehlt");
        await flow.Next();

        await Shoot("autostart");
        await flow.AnswerAutostart(true);

        await Shoot("fertig");
        window.Close();
    }

    /// <summary>A device signed into a household that already set itself up: no wizard, no tour,
    /// only the question it still has to answer.</summary>
    static async Task SecondDevice(string dir, ThemeKind kind)
    {
        // The server reports the household as onboarded, which is what takes this device past the
        // wizard.
        var (window, flow, _) = Open(kind, onboarded: true);
        flow.SkipTour();
        flow.Email = "du@example.com";
        await flow.Next();
        flow.Code = "123456";
        await flow.Next();
        await Settle();

        await Save(window, Path.Combine(dir, $"20-zweites-geraet-autostart-{(kind == ThemeKind.Dark ? "dunkel" : "hell")}.png"));
        window.Close();
    }

    static (OnboardingWindow, OnboardingFlow, AccountService) Open(ThemeKind kind, bool onboarded)
    {
        var settings = new AppSettings();
        var server = new PreviewServer { Onboarded = onboarded };
        var account = new AccountService(new Api("bilder", server), new MemoryTokenStore(), settings, _ => null, null!)
        {
            DeviceName = "Windows-PC"   // not the PC this renders on — the example has to look like one
        };
        var flow = new OnboardingFlow(account, settings, new NoAutostart());
        var window = new OnboardingWindow(account, settings, null, new NoAutostart(), flow, renderOnly: true)
        {
            Left = -20000, Top = -20000, Width = Width, Height = Height, ShowActivated = false, ShowInTaskbar = false
        };
        window.ApplyTheme(kind);
        window.Show();
        return (window, flow, account);
    }

    static async Task Settle()
    {
        // Three yields at ApplicationIdle let layout, bindings and rendering queued by the
        // previous step run before the window is captured.
        for (int i = 0; i < 3; i++) await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Bitmap the window to a PNG — through its theme background, so it looks the same off a
    /// screen as on one.</summary>
    static async Task Save(OnboardingWindow window, string file)
    {
        FrameworkElement root = window.Root;
        root.UpdateLayout();
        window.Stage.InvalidateVisual();
        await Settle();
        await Settle();
        double w = root.ActualWidth, h = root.ActualHeight;
        // DPI 144 is 96 × Scale, so WPF draws at 1.5× while layout stays in device-independent
        // units: a 940 × 620 root becomes a 1410 × 930 PNG.
        var bitmap = new RenderTargetBitmap((int)(w * Scale), (int)(h * Scale), 144, 144, PixelFormats.Pbgra32);

        // A RenderTargetBitmap starts transparent, so the theme brush is painted first and shows
        // wherever the root paints nothing. If the resource is missing, the null brush fills
        // nothing.
        var background = new DrawingVisual();
        using (var ctx = background.RenderOpen())
            ctx.DrawRectangle(window.TryFindResource("Tf.Background") as System.Windows.Media.Brush, null,
                              new Rect(0, 0, w, h));
        bitmap.Render(background);
        bitmap.Render(root);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        await using var stream = File.Create(file);
        encoder.Save(stream);
        Console.WriteLine(file);
    }

    sealed class NoAutostart : IAutostartSwitch
    {
        public bool CanSwitch => true;
        public void Set(bool on) { }
    }
}

/// <summary>A server that answers like the real one, so a page asking for something the server knows
/// shows it instead of pretending — the autostart page has to offer the animals of YOUR list,
/// picked and named, and the code page has to be WRONG when the code is wrong, so that question is
/// asked for real: 000000 fails, anything else is taken.</summary>
internal sealed class PreviewServer : HttpMessageHandler
{
    public bool Onboarded;
    public const string WrongCode = "000000";
    string? _household;
    readonly List<JsonObject> _pets = [];

    JsonObject Me() => new()
    {
        ["user"] = new JsonObject
        {
            ["id"] = "u1", ["email"] = "du@example.com",
            ["household"] = _household, ["onboarded"] = Onboarded
        }
    };

    JsonObject Sync() => new()
    {
        ["pets"] = new JsonArray(_pets.Select(p => (JsonNode?)p.DeepClone()).ToArray()), ["serverTime"] = 1
    };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        string path = req.RequestUri!.AbsolutePath.TrimStart('/');
        // "/api/me" and "/me" route alike.
        if (path.StartsWith("api/", StringComparison.Ordinal)) path = path[4..];
        var body = req.Content == null ? null
            : JsonNode.Parse(req.Content.ReadAsStringAsync(ct).Result)?.AsObject();

        switch ((req.Method.Method, path))
        {
            case ("POST", "auth/start"):
                return Ok(new JsonObject { ["ok"] = true, ["sent"] = false });
            case ("POST", "auth/verify"):
                // Only this exact code fails. A missing or different code is accepted.
                if (body?["code"]?.GetValue<string>() == WrongCode)
                    return Answer(HttpStatusCode.BadRequest, new JsonObject
                    {
                        ["error"] = "code", ["message"] = "Der Code stimmt nicht oder ist abgelaufen. Lass dir einfach einen neuen schicken."
                    });
                // Cloned for the same reason: the user object already belongs to the tree built by
                // Me().
                return Ok(new JsonObject { ["token"] = "bilder", ["user"] = Me()["user"]!.DeepClone() });
            case ("GET", "me"):
                return Ok(Me());
            case ("PATCH", "me"):
                // The household is only overwritten when sent, and onboarded can only turn true,
                // so repeated PATCHes never undo a step.
                if (body?["household"]?.GetValue<string>() is { } h) _household = h;
                if (body?["onboarded"]?.GetValue<bool>() is true) Onboarded = true;
                return Ok(Me());
            case ("GET", "samples"):
                return Ok(new JsonObject
                {
                    ["samples"] = new JsonArray(CatProfile.Defaults.Concat(CatProfile.DefaultDogs).Select(c => (JsonNode?)new JsonObject
                    {
                        ["key"] = c.Id, ["species"] = c.IsDog ? "hund" : "katze", ["name"] = c.Name,
                        ["profile"] = c.ToServerJson(),
                        ["about"] = c.IsDog ? $"{c.Name} ist ein Hund mit viel Energie." : null
                    }).ToArray())
                });
            case ("POST", "pets/samples"):
                foreach (string key in body!["keys"]!.AsArray().Select(k => k!.GetValue<string>()))
                {
                    var p = CatProfile.Defaults.Concat(CatProfile.DefaultDogs).FirstOrDefault(c => c.Id == key);
                    // Keys that match no default profile are dropped without an error.
                    if (p != null) _pets.Add(new JsonObject
                    {
                        ["id"] = key, ["petId"] = "p_" + key, ["species"] = p.IsDog ? "hund" : "katze",
                        ["name"] = p.Name, ["profile"] = p.ToServerJson(), ["updatedAt"] = 1, ["deleted"] = false
                    });
                }
                return Ok(Sync());
            case ("PUT", "sync/pets"):
                foreach (var pet in body!["pets"]!.AsArray().Select(n => n!.AsObject()))
                    if (_pets.All(x => x["id"]!.GetValue<string>() != pet["id"]!.GetValue<string>()))
                        _pets.Add(new JsonObject
                        {
                            ["id"] = pet["id"]!.GetValue<string>(),
                            ["petId"] = "p_" + pet["id"]!.GetValue<string>(),
                            ["species"] = pet["species"]?.GetValue<string>() ?? "katze",
                            ["profile"] = pet["profile"]?.DeepClone(),
                            ["updatedAt"] = pet["updatedAt"]?.GetValue<long>() ?? 1, ["deleted"] = false
                        });
                return Ok(Sync());
            case ("GET", "sync/pets"):
                return Ok(Sync());
        }
        // Any other route answers 200 with ok, so calls the preview does not model never fail a
        // page.
        return Ok(new JsonObject { ["ok"] = true });
    }

    static Task<HttpResponseMessage> Ok(JsonObject json) => Answer(HttpStatusCode.OK, json);

    static Task<HttpResponseMessage> Answer(HttpStatusCode status, JsonObject json)
        => Task.FromResult(new HttpResponseMessage(status)
        {
            Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json")
        });
}
