/*
 * Runs the tray program as a WinForms ApplicationContext. The constructor loads the settings,
 * builds the stage that draws the pets, and creates the account, places and figure services, then
 * wires their events to the tray icon, the menu and the windows, sending each event to the UI
 * thread through OnUi. Three timers drive the running program: places are polled every 5 s, the
 * account syncs every 60 s while ready, and a 2 s debounce follows changes to the cats. Until
 * Ready holds, the menu offers only the sign-in and most handlers return early. ExitThreadCore
 * unhooks and stops everything, then either saves and stops place reporting or deletes the data
 * when the device is being removed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Win32;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Engine;
using Tierfamilie.Core.Model;
using Tierfamilie.Desktop;
using Tierfamilie.Native;
using Tierfamilie.Willkommen;
using WpfWindowState = System.Windows.WindowState;

namespace Tierfamilie.UI;

/// <summary>
/// The tray application: the pets on the desktop, the tray menu and the account.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private readonly AppSettings _settings;
    private readonly Stage _stage;
    private readonly AccountService _account;
    /// <summary>
    /// Created after the account, whose state callback needs it; see the local in the constructor.
    /// </summary>
    private readonly PlacesService _places;
    private readonly FigureService _figures;
    /// <summary>The figure whose balloon is open, to resume it on a click.</summary>
    private FigureJob? _balloonFigure;
    /// <summary>
    /// Captured in the constructor; OnUi posts to it from other threads, and runs actions directly
    /// when it is null.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    private readonly NotifyIcon _tray;
    private readonly Icon? _icon;
    /// <summary>
    /// Timer intervals are in milliseconds: places every 5 s, sync every 60 s, push 2 s after the
    /// last change to the cats.
    /// </summary>
    private readonly System.Windows.Forms.Timer _placesTimer = new() { Interval = 5_000 };
    private readonly System.Windows.Forms.Timer _syncTimer = new() { Interval = 60_000 };
    private readonly System.Windows.Forms.Timer _pushTimer = new() { Interval = 2_000 };
    private SettingsForm? _settingsForm;
    private FeedOverlay? _feed;
    private OnboardingWindow? _onboarding;
    /// <summary>
    /// While true, the next SetPresent places the pets at once instead of letting them arrive; set
    /// again on sign-out.
    /// </summary>
    private bool _firstPlaces = true;
    /// <summary>
    /// Set by session lock or disconnect; makes IsIdle true and arrivals instant.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Set once in ExitThreadCore, so later closings and callbacks see that the program is ending.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set by RemoveFromComputer; suppresses the welcome, the notices and the settings save during
    /// the removal.
    /// </summary>
    private bool _removing;
    /// <summary>
    /// Keeps StartOnboarding from starting a second CheckUser while one is running.
    /// </summary>
    private bool _checkingUser;
    /// <summary>
    /// JSON list of the ids of the pets present when the program last quit.
    /// </summary>
    private static string PresentFile => AppPaths.File("present.json");

    /// <summary>Who has no account yet, or has not finished the welcome.</summary>
    private bool MustOnboard => !_account.IsSignedIn || !_account.Onboarded;

    /// <summary>Whether the account works now: signed in, the welcome finished and closed.
    /// Until this holds the tray menu offers only the sign-in.</summary>
    private bool Ready => !MustOnboard && _onboarding is null;

    /// <summary>
    /// Cuts build metadata after '+', e.g. "1.2.3+abc" gives "1.2.3"; "0.1" when the attribute is
    /// missing.
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.1";

    public TrayApp()
    {
        _settings = AppSettings.Load();
        _stage = new Stage(_settings);
        _ui = SynchronizationContext.Current;
        // Declared before the account so the account's callback can reach the PlacesService made
        // two statements later; the callback returns null for a pet not here, otherwise its state
        // from StateOf.
        PlacesService? places = null;
        _account = new AccountService(new Api(Version), new ProtectedTokenStore(), _settings,
            id => places?.IsHere(id) != true ? null : StateOf(id))
            { DeviceName = _settings.DeviceName ?? ComputerName() };
        _places = places = new PlacesService(_account);
        _figures = new FigureService(_account);

        // The sprites read figures from the account's folder, and arrivals start from the state
        // the server holds.
        _stage.Sprites.FigureDir = _account.FigureDir;
        _stage.Scene.ArrivalState = _account.ServerState;

        _icon = LoadIcon();
        // An .ico carries several sizes. Handing it over whole draws the large one and leaves
        // a blur of it: ask for the notification-area size.
        _tray = new NotifyIcon
        {
            Icon = LoadTrayIcon() ?? _icon ?? SystemIcons.Application,
            Text = "Tierfamilie",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        // The strip starts with no items, and WinForms cancels the opening of an empty drop-down;
        // clearing Cancel after building lets the fresh items show.
        _tray.ContextMenuStrip.Opening += (_, e) =>
        {
            BuildMenu(_tray.ContextMenuStrip);
            e.Cancel = false;
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowSettings(SettingsForm.Tab.Cats);
        };
        _stage.FeedRequested += StartFeeding;
        // The stage offers a walk only while Ready and only for pets the places service allows.
        _stage.CanGassi = id => Ready && _places.CanGassi(id);
        _stage.GassiRequested += ids => GoForAWalk(ids);
        _stage.Scene.PetLeft += id => _ = ReportLeft(id);
        // Only changes to the cats, flagged by the argument, lead to a push.
        _settings.OnChange += cats =>
        {
            if (!cats) return;
            // A chain of changes is one push, not one per change.
            _pushTimer.Stop();
            _pushTimer.Start();
        };
        _pushTimer.Tick += (_, _) =>
        {
            _pushTimer.Stop();
            _account.SyncSoon();
        };
        // The minute sync and the figure refresh run only while Ready, and the refresh only while
        // figures are running.
        _syncTimer.Tick += (_, _) =>
        {
            if (!Ready) return;
            _account.SyncSoon();
            if (_figures.Running) _ = _figures.Refresh();
        };
        _placesTimer.Tick += (_, _) => Poll();
        // Service events may arrive on other threads, so each handler goes through OnUi.
        _places.PresentChanged += () => OnUi(OnPresentChanged);
        _places.Moved += text => OnUi(() =>
        {
            if (Ready) _tray.ShowBalloonTip(5000, "Tierfamilie", text, ToolTipIcon.None);
        });
        _places.Changed += () => OnUi(() => { UpdateTrayText(); ReportUnshown(); });
        _account.SignedOut += () => OnUi(OnSignedOut);
        _account.FiguresChanged += () => OnUi(_stage.ReloadSprites);
        _figures.Finished += job => OnUi(() =>
        {
            if (!Ready) return;
            _balloonFigure = job;
            _tray.ShowBalloonTip(8000, "Tierfamilie", FigureText.Finished(job.Name), ToolTipIcon.None);
        });
        // BalloonTipClicked fires for any balloon; _balloonFigure is set only by the figure
        // balloon and cleared on every click or close, so only that balloon opens the wizard.
        _tray.BalloonTipClicked += (_, _) =>
        {
            var f = _balloonFigure;
            if (f is not null && Ready)
                FigureWizard.Open(FigureFlow.Resume(_figures, _settings, f), _figures, _icon);
            _balloonFigure = null;
        };
        _tray.BalloonTipClosed += (_, _) => _balloonFigure = null;
        _account.Changed += () => OnUi(UpdateTrayText);

        // The pets who were here when the program last quit, so the room is not empty while
        // the server has not answered yet.
        if (Ready && LoadPresent() is { } remembered)
        {
            _stage.Scene.SetPresent(remembered, instant: true);
            _firstPlaces = false;
        }
        else _stage.Scene.Vacate();
        _stage.Start();

        // The welcome, or the check whether it is needed, starts after the stage is running.
        if (MustOnboard) StartOnboarding();

        UpdateTrayText();

        _placesTimer.Start();
        _syncTimer.Start();

        // A ready account syncs and polls at once instead of waiting for the first ticks.
        if (Ready) _ = SyncAndPoll();

        // SystemEvents are static; the handlers are removed again in ExitThreadCore.
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        SystemEvents.PowerModeChanged += OnPowerChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    /// <summary>
    /// Post is asynchronous, so from another thread the action runs later on the UI thread; on the
    /// UI thread, or without a context, it runs inline.
    /// </summary>
    private void OnUi(Action a)
    {
        if (_ui is not null && SynchronizationContext.Current != _ui) _ui.Post(_ => a(), null);
        else a();
    }

    /// <summary>
    /// Awaits the account sync first, then polls places and finally refreshes the figures.
    /// </summary>
    private async Task SyncAndPoll()
    {
        await _account.Sync();
        Poll();
        await _figures.Refresh();
    }

    /// <summary>Away from the input for a while, or the session is locked.</summary>
    private bool IsIdle =>
        _locked || Idle.SinceInput >= Idle.After;

    /// <summary>
    /// Nothing is polled while signed out; the idle flag goes with each poll.
    /// </summary>
    private void Poll()
    {
        if (!_account.IsSignedIn) return;
        _places.Poll(IsIdle);
    }

    /// <summary>Signed out, or signed in with the welcome finished, shows the welcome at once.
    /// Signed in without a finished welcome asks the server first whether it is finished.</summary>
    private void StartOnboarding()
    {
        // Both cases show the welcome: signed out it asks for a sign-in, and when signed in and
        // onboarded but the window is still open, ShowOnboarding brings that window forward.
        if (!_account.IsSignedIn || _account.Onboarded)
        {
            ShowOnboarding();
            return;
        }
        if (_checkingUser) return;
        _checkingUser = true;
        _ = CheckUser();
    }

    private async Task CheckUser()
    {
        // A failed load is ignored; MustOnboard is then judged on whatever the account holds.
        try { await _account.LoadUser(); }
        # pragma warning disable ERP022 // the welcome decides below either way
        catch (Exception) { }
        #pragma warning restore ERP022
        _checkingUser = false;
        // A program that closed during the check starts no window.
        if (_exiting) return;
        if (MustOnboard) ShowOnboarding();
        else BeginPets();
    }

    private void ShowOnboarding()
    {
        // An open welcome is restored and brought forward instead of making a second one.
        if (_onboarding is { } open)
        {
            if (open.WindowState == WpfWindowState.Minimized) open.WindowState = WpfWindowState.Normal;
            open.Activate();
            return;
        }
        // The settings form is closed so only the welcome is open.
        _settingsForm?.Close();
        var window = _onboarding = new OnboardingWindow(_account, _settings, _icon,
            new AutostartSwitch());
        // The WPF window runs in the WinForms message loop and needs this to receive keyboard
        // input.
        ElementHost.EnableModelessKeyboardInterop(window);
        window.Closed += (_, _) =>
        {
            // Compared by reference so a newer welcome is not forgotten when an older one closes.
            if (ReferenceEquals(_onboarding, window)) _onboarding = null;
            if (window.IsCompleted)
            {
                if (!_exiting && !_removing) BeginPets();
            }
            else if (MustOnboard && !_exiting && !_removing) ExitThread();
        };
        window.Show();
        window.Activate();
    }

    /// <summary>After the welcome: the room starts empty, then the server is asked who is
    /// home and the arrival is announced.</summary>
    private async void BeginPets()
    {
        // Checked again because the window may close before Ready holds.
        if (!Ready) return;
        _settings.Save();
        // The room empties instantly, and _firstPlaces is cleared so the pets the server reports
        // next walk in instead of appearing.
        _stage.Scene.SetPresent(Array.Empty<string>(), instant: true);
        _firstPlaces = false;
        _tray.ShowBalloonTip(4000, "Tierfamilie", "Die Katzenklappe geht auf …", ToolTipIcon.None);
        await _account.Sync();
        // Polled as not idle, then the result is applied before the arrival is called.
        await _places.Poll(false);
        OnPresentChanged();
        await _places.CallArrival();
    }

    private void OnSignedOut()
    {
        // The memory goes with the account, not with the next login.
        Needs.ClearPets();
        // The remembered room belongs to the account that signed out.
        DeletePresent();
        _firstPlaces = true;
        _stage.Scene.Vacate();
        _settingsForm?.Close();
        UpdateTrayText();
        // Signing out because the device is removed or the program ends needs no notice.
        if (_removing || _exiting) return;
        // A sign-out with an error shows it before the welcome returns.
        var error = _account.LastError;
        if (error is not null) _tray.ShowBalloonTip(5000, "Tierfamilie", error, ToolTipIcon.None);
        ShowOnboarding();
    }

    /// <summary>
    /// A pet on the scene gives its live state; any other falls back to the stored needs for that
    /// id.
    /// </summary>
    private IReadOnlyDictionary<string, double>? StateOf(string id) =>
        _stage.Scene.Cats.FirstOrDefault(c => c.Profile.Id == id)?.State() ?? Needs.State(id);

    private void OnPresentChanged()
    {
        // Nothing is applied until the places service has had an answer.
        if (!Ready || !_places.Known) return;
        var ids = _places.Present;
        // Computed before SetPresent, which would otherwise already contain the newcomers.
        var arriving = ids.Any(id => _stage.Scene.Present?.Contains(id) != true);
        // Walk departures and returns are handed to the scene before the new set of pets is
        // applied.
        _stage.Scene.Gassi(_places.GassiLeaving, _places.TakeBackFromGassi());
        // Instant on the first answer or while locked; otherwise pets walk in and out.
        _stage.Scene.SetPresent(ids, instant: _firstPlaces || _locked);
        _firstPlaces = false;
        // The set is saved for the next start, and leaving pets the scene no longer shows are
        // reported.
        SavePresent(ids);
        ReportUnshown();
        // A pet who just arrived is not in the synced summary yet.
        if (arriving) _account.SyncSoon();
    }

    /// <summary>Tells the server once that a leaving pet has left the desktop, after a sync.</summary>
    private async Task ReportLeft(string id)
    {
        // Add returns false while a report for the id is running, so overlapping calls give one
        // report; finally frees the id even when the sync or Left fails.
        if (!Ready || !_places.IsLeaving(id) || !_reporting.Add(id)) return;
        try
        {
            await _account.Sync();
            await _places.Left(id);
        }
        finally { _reporting.Remove(id); }
    }

    /// <summary>Leaving pets the scene no longer shows are reported as gone.</summary>
    private void ReportUnshown()
    {
        if (!Ready || !_places.Known) return;
        // Each report starts without being awaited; ids already being reported return at once.
        foreach (var id in _places.LeavingIds.ToList())
            if (!_stage.Scene.Shows(id)) _ = ReportLeft(id);
    }

    /// <summary>
    /// Ids compared ordinally, case by case.
    /// </summary>
    private readonly HashSet<string> _reporting =
        new(StringComparer.Ordinal);

    #region Who is home between sessions

    /// <summary>
    /// Null when the file is missing, unreadable or holds JSON null; the caller then starts with an
    /// empty room.
    /// </summary>
    private static IReadOnlySet<string>? LoadPresent()
    {
        try
        {
            return File.Exists(PresentFile)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(PresentFile))
                : null;
        }
        # pragma warning disable ERP022 // an unreadable remembrance costs a second or two, then the server is asked
        catch (Exception) { return null; }
        #pragma warning restore ERP022
    }

    /// <summary>
    /// Sorted so the same set always gives the same file; only I/O errors are swallowed.
    /// </summary>
    private static void SavePresent(IReadOnlySet<string> ids)
    {
        try
        {
            AppPaths.WriteAllText(PresentFile,
                JsonSerializer.Serialize(ids.Order().ToList()));
        }
        catch (IOException) { }
    }

    private static void DeletePresent()
    {
        // A missing file does not throw in File.Delete; other I/O errors are ignored.
        try { File.Delete(PresentFile); } catch (IOException) { }
    }

    #endregion

    /// <summary>
    /// The DNS host name, else the machine name, cleaned with the machine name as the fallback.
    /// </summary>
    internal static string ComputerName()
    {
        string host;
        try { host = Dns.GetHostName(); }
        # pragma warning disable ERP022 // the machine name stands in
        catch (Exception) { host = Environment.MachineName; }
        #pragma warning restore ERP022
        return PlacesService.CleanName(host, Environment.MachineName);
    }

    #region System events

    /// <summary>
    /// SystemEvents may raise this off the UI thread.
    /// </summary>
    private void OnPowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Going to sleep: stop reporting the place, off the window thread so the window
        // does not wait for the server.
        if (e.Mode == PowerModes.Suspend)
            _ = Task.Run(_places.StopReporting);
        // Only a resume is handled further: the pets greet and the account syncs, when Ready.
        if (e.Mode != PowerModes.Resume) return;
        OnUi(() =>
        {
            if (!Ready) return;
            _stage.Scene.GreetAll();
            _ = SyncAndPoll();
        });
    }

    /// <summary>
    /// Each branch polls at once so the idle state reported changes with the lock.
    /// </summary>
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        OnUi(() =>
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionUnlock:
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                    // Unlocking or reconnecting clears the lock and greets, when Ready.
                    _locked = false;
                    if (Ready) _stage.Scene.GreetAll();
                    Poll();
                    break;
                case SessionSwitchReason.SessionLock:
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                    // Locking or disconnecting sets the lock, so the poll reports idle.
                    _locked = true;
                    Poll();
                    break;
            }
        });
    }

    #endregion

    private void UpdateTrayText()
    {
        // The tray tooltip holds at most 127 characters.
        var line = _account.IsSignedIn && _places.Offline
            ? "Tierfamilie – Keine Verbindung" : "Tierfamilie";
        // A longer line is cut to 127 characters, e.g. 130 characters keep the first 127.
        _tray.Text = line.Length > 127 ? line[..127] : line;
    }

    /// <summary>
    /// Null on failure; the tray then uses the system application icon.
    /// </summary>
    private static Icon? LoadIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        }
        # pragma warning disable ERP022 // the default icon of the application instead
        catch (Exception) { return null; }
        #pragma warning restore ERP022
    }

    /// <summary>
    /// Asks the executable's first icon in the small system size; null on failure.
    /// </summary>
    private static Icon? LoadTrayIcon()
    {
        try
        {
            return Icon.ExtractIcon(Environment.ProcessPath ?? Application.ExecutablePath, 0,
                SystemInformation.SmallIconSize.Width);
        }
        # pragma warning disable ERP022 // the icon associated with the executable instead
        catch (Exception) { return null; }
        #pragma warning restore ERP022
    }

    #region Display changes

    /// <summary>
    /// The stage handles display changes on the UI thread.
    /// </summary>
    private void OnDisplayChanged(object? sender, EventArgs e) => OnUi(_stage.DisplaysChanged);

    #endregion

    /// <summary>A second start of Tierfamilie shows the settings instead of ignoring the
    /// click, or the welcome while there is no account yet.</summary>
    public void ShowFromSecondStart() =>
        OnUi(() => { if (!_exiting) ShowSettings(SettingsForm.Tab.Cats); });

    /// <summary>The bold font of the sign-in item, made once.</summary>
    private Font? _boldMenuFont;

    /// <summary>The tray menu, rebuilt for every opening so the live values show.</summary>
    private void BuildMenu(ContextMenuStrip m)
    {
        // The items of the last opening are disposed, their drop-downs with them.
        var old = m.Items.Cast<ToolStripItem>().ToList();
        // Cleared before disposing, so the strip holds no disposed items.
        m.Items.Clear();
        foreach (var item in old) item.Dispose();
        var scene = _stage.Scene;
        m.Items.Add(new ToolStripMenuItem("Tierfamilie") { Enabled = false });
        m.Items.Add(new ToolStripSeparator());
        // Until the sign-in and the welcome, all that can happen is signing in.
        if (!Ready)
        {
            var next = _account.IsSignedIn ? "Einrichtung fortsetzen …" : "Anmelden …";
            m.Items.Add(new ToolStripMenuItem(next, null, (_, _) => StartOnboarding())
                { Font = _boldMenuFont ??= new Font(m.Font, FontStyle.Bold) });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Beenden", null, (_, _) => ExitThread());
            return;
        }
        if (scene.Cats.Count > 0)
        {
            m.Items.Add("Leckerlis geben …", null, (_, _) => StartFeeding());
            // The label follows the count of bowls: one gives the singular, two or more the
            // plural.
            var bowls = scene.Props.Count(p => PropKinds.IsBowl(p.Kind));
            if (bowls > 0) m.Items.Add(bowls > 1 ? "Näpfe auffüllen" : "Napf auffüllen",
                null, (_, _) => scene.RefillBowls());
            if (scene.PropOf(PropKind.Fountain) is not null)
            {
                m.Items.Add("Brunnen reinigen", null, (_, _) => scene.CleanFountain());
                m.Items.Add(scene.PropState.FountainOn ? "Brunnen ausschalten" : "Brunnen einschalten",
                    null, (_, _) => scene.ToggleFountain());
            }
            if (scene.PropOf(PropKind.Litter) is not null)
                m.Items.Add("Klo sauber machen", null, (_, _) => scene.CleanLitter());
            if (scene.Dogs.Any())
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(new ToolStripMenuItem("Hunde") { Enabled = false });
                m.Items.Add("Komm!", null, (_, _) => scene.CallDogs());
                m.Items.Add("Bällchen werfen", null, (_, _) => scene.ThrowBall());
                // The dogs allowed a walk are fixed when the menu opens; with none the item is
                // disabled.
                var walkers = scene.Dogs.Select(d => d.Profile.Id).Where(_places.CanGassi).ToList();
                m.Items.Add(new ToolStripMenuItem("Gassi gehen", null,
                    (_, _) => GoForAWalk(walkers)) { Enabled = walkers.Count > 0 });
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Alle herrufen", null,
                (_, _) => scene.CallAll(Cursor.Position.X));
            m.Items.Add("Alle schlafen legen", null, (_, _) => scene.SleepAll());
            m.Items.Add("Alle aufwecken", null, (_, _) => scene.WakeAll());
        }
        // With no pet on the desktop, the pets stand at the top level of the menu.
        if (scene.Cats.Count == 0)
        {
            foreach (var item in PetItems()) m.Items.Add(item);
            m.Items.Add(new ToolStripSeparator());
        }
        m.Items.Add(new ToolStripMenuItem("Pause", null,
            (_, _) => _settings.Paused = !_settings.Paused) { Checked = _settings.Paused });
        // With pets on the desktop, the same items go into a submenu.
        if (scene.Cats.Count > 0) m.Items.Add(PetsMenu());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Einstellungen …", null, (_, _) => ShowSettings(SettingsForm.Tab.Cats));
        m.Items.Add($"Konto ({_account.Email}) …", null,
            (_, _) => ShowSettings(SettingsForm.Tab.Account));
        m.Items.Add("Tierärzte …", null, (_, _) => ShowSettings(SettingsForm.Tab.Vets));
        m.Items.Add(new ToolStripSeparator());
        // The version item opens the API base address.
        m.Items.Add($"Tierfamilie {Version} – tierfamilie.example", null,
            (_, _) => Ui.Open(Api.Base.ToString()));
        m.Items.Add("Beenden", null, (_, _) => ExitThread());
    }

    private ToolStripMenuItem PetsMenu()
    {
        var m = new ToolStripMenuItem("Tiere");
        m.DropDownItems.AddRange(PetItems().ToArray());
        return m;
    }

    /// <summary>
    /// Builds one item per pet, each with its own submenu of actions.
    /// </summary>
    private List<ToolStripItem> PetItems()
    {
        var items = new List<ToolStripItem>();
        if (_places.Offline)
            items.Add(new ToolStripMenuItem("Keine Verbindung") { Enabled = false });
        // The places list once the server answered, otherwise the cats from the settings.
        var pets = _places.Known
            ? _places.Pets.Select(p => (p.Id, p.Name))
            : _settings.Cats.Select(c => (c.Id, c.Name));
        foreach (var (id, name) in pets)
        {
            var text = _places.PlaceText(id);
            // Label: name "Mia", text "im Büro" gives "Mia – im Büro"; a text already starting
            // with the name stands alone; an empty text gives the name.
            var item = new ToolStripMenuItem(text.Length > 0 && !text.StartsWith(name)
                ? $"{name} – {text}" : text.Length > 0 ? text : name);
            // A pet that can be sent gets Send, and a dog also a walk; any other gets Call.
            if (_places.ShowsSend(id))
            {
                item.DropDownItems.Add(new ToolStripMenuItem(PlacesService.SendText, null,
                    (_, _) => _places.Send(id)) { Enabled = _places.CanSend(id) });
                // A dog can also be sent for a walk.
                if (_places.Pet(id) is { } dog && dog.Species == "hund")
                    item.DropDownItems.Add(new ToolStripMenuItem("Gassi gehen", null,
                        (_, _) => _ = GoForAWalk([id])) { Enabled = _places.CanGassi(id) });
            }
            else item.DropDownItems.Add(new ToolStripMenuItem(PlacesService.CallText, null,
                (_, _) => _places.Call(id)) { Enabled = _places.CanCall(id) });
            // Only pets with a cat entry in the settings get the desktop toggle, which stores a
            // copy with Enabled flipped.
            var cat = _settings.Cats.FirstOrDefault(c => c.Id == id);
            if (cat is not null)
                item.DropDownItems.Add(new ToolStripMenuItem("Auf dem Desktop", null,
                    (_, _) => _settings.UpdateCat(cat with { Enabled = !cat.Enabled })) { Checked = cat.Enabled });
            items.Add(item);
        }
        // An empty list shows a disabled loading line.
        if (items.Count == 0) items.Add(new ToolStripMenuItem("Wird geladen …") { Enabled = false });
        return items;
    }

    #region Gassi

    /// <summary>Sends the dogs for a walk; a refusal is shown as a balloon.</summary>
    private async Task GoForAWalk(IReadOnlyList<string> ids)
    {
        // Null means the walk was accepted; any text is the refusal.
        var rejected = await _places.Gassi(ids);
        if (rejected is not null)
            _tray.ShowBalloonTip(5000, "Tierfamilie", rejected, ToolTipIcon.None);
    }

    #endregion

    private void ShowSettings(SettingsForm.Tab tab)
    {
        if (!Ready)
        {
            StartOnboarding();
            return;
        }
        // A closed form is recreated; an open one is reused and switched to the tab.
        if (_settingsForm is null || _settingsForm.IsDisposed)
        {
            _settingsForm = new SettingsForm(_settings, _account, _places, _figures,
                _stage.Scene.Variants, _icon);
            _settingsForm.FormClosed += (_, _) => _settingsForm = null;
            // The removal task starts without being awaited.
            _settingsForm.RemoveRequested += () => RemoveFromComputer();
        }
        _settingsForm.Show(tab);
    }

    /// <summary>Opens the overlay where a click drops the treats; one at a time.</summary>
    private void StartFeeding()
    {
        // Only one overlay at a time; a disposed one counts as gone.
        if (_feed is { IsDisposed: false }) return;
        _feed = new FeedOverlay(_stage.Scene);
        _feed.FormClosed += (_, _) => _feed = null;
        _feed.Show();
        _feed.Activate();
        _tray.ShowBalloonTip(4000, "Leckerlis geben",
            "Klicke dorthin, wo die Leckerlis hinfallen sollen. Esc oder Rechtsklick beendet.",
            ToolTipIcon.None);
    }

    /// <summary>Signs the device out, turns the autostart off and ends the program; the data
    /// goes when the program closes.</summary>
    private async Task RemoveFromComputer()
    {
        // A second removal request is ignored.
        if (_removing) return;
        _removing = true;
        _account.SignOut();
        Autostart.Set(false);
        // The sign-out gets a few seconds to reach the server.
        await Task.WhenAny(_account.Logout, Task.Delay(3000));
        ExitThread();
    }

    /// <summary>
    /// Up to three attempts with 200 ms between them for I/O or access errors, e.g. a file still
    /// held open; after the third it gives up quietly, and other exceptions propagate.
    /// </summary>
    private static void DeleteData()
    {
        var dir = AppPaths.DataDir;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(200);
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Ends the program: unhooks system events, stops the timers and closes the windows before
    /// disposing the stage.
    /// </summary>
    protected override void ExitThreadCore()
    {
        if (_exiting) return;
        _exiting = true;
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        SystemEvents.PowerModeChanged -= OnPowerChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _placesTimer.Stop();
        _syncTimer.Stop();
        _pushTimer.Stop();
        _feed?.Close();
        _settingsForm?.Close();
        _onboarding?.Close();
        _stage.Dispose();
        // Nothing to save when the data is about to go.
        if (!_removing) _settings.Save();
        // Still signed in when the program closes: the places stop being reported, within
        // a second and a half.
        if (!_removing && _account.IsSignedIn)
        {
            # pragma warning disable ERP022 // closing does not wait any longer
            // The stop runs on the thread pool and the UI thread waits at most 1.5 s.
            try { Task.Run(_places.StopReporting).Wait(1500); } catch (Exception) { }
            #pragma warning restore ERP022
        }
        // Hidden before disposing so the icon leaves the notification area.
        _tray.Visible = false;
        _tray.Dispose();
        if (_removing)
        {
            // Data is deleted after every window and the tray are gone, then a notice shows and
            // the program folder opens.
            DeleteData();
            MessageBox.Show(DeviceRemoval.Done(AppContext.BaseDirectory), "Tierfamilie",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            Ui.OpenFolder(AppContext.BaseDirectory);
        }
        // The base call ends the message loop.
        base.ExitThreadCore();
    }

    /// <summary>
    /// Passes the welcome's autostart requests to the static Autostart.
    /// </summary>
    private sealed class AutostartSwitch : IAutostartSwitch
    {
        public bool CanSwitch => Autostart.CanSwitch;

        public void Set(bool on) => Autostart.Set(on);
    }
}
