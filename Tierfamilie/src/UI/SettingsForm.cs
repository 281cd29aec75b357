using System.Drawing;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Engine;
using Tierfamilie.Core.Model;

namespace Tierfamilie.UI;

/// <summary>
/// The settings window: the household's pets with their figures and what they may do, the account
/// with this device and the others, and the search for a vet.
/// </summary>
internal sealed class SettingsForm : Form
{
    public enum Tab { Cats, Account, Vets }

    /// <summary>"Remove from this PC" was confirmed; the tray app does the removing.</summary>
    public event Action? RemoveRequested;

    const int W = 560;

    readonly AppSettings _settings;
    readonly AccountService _account;
    readonly PlacesService _places;
    readonly FigureService _figures;
    readonly Icon? _icon;
    readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    readonly Dictionary<Tab, TabPage> _pages = [];
    /// <summary>
    /// The parts built from the services. Each is rebuilt only when its key, the text of what it
    /// shows, has changed, since the places change on every poll.
    /// </summary>
    readonly FlowLayoutPanel _pets = Block(), _devices = Block(), _deletion = Block(), _vets = Block();
    readonly Dictionary<Control, string> _built = [];
    readonly Label _email = Ui.Text("", big: true, w: W);
    readonly Label _petMessage = Message(), _accountMessage = Message(), _vetMessage = Message();
    /// <summary>Counts the searches, so only the answer to the last one is shown.</summary>
    int _searchCount;

    public SettingsForm(AppSettings settings, AccountService account, PlacesService places, FigureService figures, PropVariants variants, Icon? icon)
    {
        _settings = settings;
        _account = account;
        _places = places;
        _figures = figures;
        _icon = icon;
        // Layout waits until all is built: else setting the scale mode scales the still empty form.
        SuspendLayout();
        AutoScaleDimensions = new(96, 96);   // The design DPI; see Ui.MarkSized.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        Text = "Tierfamilie";
        if (icon is not null) Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(640, 640);
        MinimumSize = new(520, 480);

        AddPage(Tab.Cats, "Tiere", CatsPage(variants));
        AddPage(Tab.Account, "Konto", AccountPage());
        AddPage(Tab.Vets, "Tierärzte", VetsPage());
        Controls.Add(_tabs);
        _tabs.SelectedIndexChanged += (_, _) => { if (_tabs.SelectedTab == _pages[Tab.Account]) _ = _account.RefreshDeletion(); };

        _account.Changed += OnChanged;
        _places.Changed += OnChanged;
        _figures.Changed += OnChanged;
        _settings.OnChange += OnSettingsChanged;
        // Unsubscribing keeps the services from calling into a closed form.
        FormClosed += (_, _) =>
        {
            _account.Changed -= OnChanged;
            _places.Changed -= OnChanged;
            _figures.Changed -= OnChanged;
            _settings.OnChange -= OnSettingsChanged;
        };
        Rebuild();
        ResumeLayout();
    }

    /// <summary>Shows the window on the given page, brought to the front.</summary>
    public void Show(Tab tab)
    {
        _tabs.SelectedTab = _pages[tab];
        // Selecting the page that is already selected raises no event, so the request is asked for here.
        if (tab == Tab.Account) _ = _account.RefreshDeletion();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    protected override void OnShown(EventArgs e)
    {
        Ui.MarkSized(this);
        base.OnShown(e);
        _ = _figures.Refresh();
    }

    void AddPage(Tab tab, string title, Control content)
    {
        var page = new TabPage(title) { UseVisualStyleBackColor = true };
        page.Controls.Add(content);
        _pages[tab] = page;
        _tabs.TabPages.Add(page);
    }

    static FlowLayoutPanel Block() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new(0),
    };

    static Label Message() => new()
    {
        AutoSize = true,
        ForeColor = Color.Firebrick,
        MaximumSize = new(W, 0),
        Visible = false,
    };

    static void Say(Label message, string? text)
    {
        message.Text = text ?? "";
        message.Visible = text is not null;
    }

    static LinkLabel Link(string text, Action click)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Margin = new(3, 4, 12, 4) };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    bool Ask(string question, string title, MessageBoxIcon icon = MessageBoxIcon.Question) =>
        MessageBox.Show(this, question, title, MessageBoxButtons.OKCancel, icon) == DialogResult.OK;

    // ----- Keeping up with the services -------------------------------------------------------

    void OnSettingsChanged(bool cats)
    {
        if (cats) OnChanged();
    }

    void OnChanged()
    {
        if (IsDisposed) return;
        // Posted, also on the UI thread, so a button that caused the change is not disposed inside
        // its own click.
        if (IsHandleCreated) BeginInvoke(Rebuild);
        else Rebuild();
    }

    void Rebuild()
    {
        if (IsDisposed) return;
        _email.Text = _account.Email ?? "";
        var figures = FiguresOn;
        Fill(_pets, string.Join("\n", _settings.Cats.Select(c => $"{c.Id}|{c.Name}|{c.IsDog}|{c.Appearance}|{c.Breed}|{_places.PlaceText(c.Id)}|{_account.FigureOf(c.Id)?.Folder}")
            .Concat(figures ? _figures.Open.Select(FigureText.Row).Append($"{_settings.FigureHintSeen}") : [])), PetRows);
        Fill(_devices, string.Join("\n", _places.Devices.Select(DeviceLine)), DeviceRows);
        Fill(_deletion, _account.DeletionNotice ?? "", DeletionRows);
    }

    void Fill(FlowLayoutPanel block, string key, Action<FlowLayoutPanel> build)
    {
        if (_built.TryGetValue(block, out var was) && was == key) return;
        _built[block] = key;
        block.SuspendLayout();
        // Disposed, not only cleared, so their handles go too.
        foreach (var child in block.Controls.Cast<Control>().ToList()) child.Dispose();
        block.Controls.Clear();
        build(block);
        block.ResumeLayout();
        Ui.ScaleAdded(block);
    }

    // ----- Pets -------------------------------------------------------------------------------

    /// <summary>Figures can be made: the feature is on and the server has not said otherwise.</summary>
    bool FiguresOn => Features.Figures && _figures.Available != false;

    Control CatsPage(PropVariants variants)
    {
        var col = Ui.Column();
        col.Controls.Add(_pets);

        col.Controls.Add(Ui.Text(FigureText.NewPet, big: true, w: W));
        var name = new TextBox { Width = 220, PlaceholderText = FigureText.NamePlaceholder };
        var cat = new RadioButton { Text = FigureText.Cat, Checked = true, AutoSize = true };
        var dog = new RadioButton { Text = FigureText.Dog, AutoSize = true };
        Button? add = null;
        add = Ui.Button("Hinzufügen", async (_, _) =>
        {
            if (name.Text.Trim().Length == 0) { Say(_petMessage, FigureText.NameMissing); return; }
            Say(_petMessage, null);
            add!.Enabled = false;
            try
            {
                await (dog.Checked ? _account.AddDog(name.Text) : _account.AddCat(name.Text));
                name.Text = "";
            }
            // The pet stays on this device even when the server did not take it; the next sync
            // brings it there.
            catch (ApiError e) { Say(_petMessage, e.Message); }
            finally { add.Enabled = true; }
        });
        col.Controls.Add(Ui.Row(name, Ui.Row(cat, dog), add));
        col.Controls.Add(_petMessage);

        // The pets above, what they may do below; each part scrolls on its own.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        layout.RowStyles.Add(new(SizeType.Percent, 45));
        layout.RowStyles.Add(new(SizeType.Percent, 55));
        layout.Controls.Add(col, 0, 0);
        layout.Controls.Add(new BehaviorPage(_settings, variants), 0, 1);
        return layout;
    }

    void PetRows(FlowLayoutPanel block)
    {
        var figures = FiguresOn;
        if (figures && !_settings.FigureHintSeen)
        {
            block.Controls.Add(Ui.Text(FigureText.HintTitle, big: true, w: W));
            block.Controls.Add(Ui.Hint(FigureText.HintText, W));
            block.Controls.Add(Ui.Row(
                Ui.Button(FigureText.HintTry, (_, _) => { HintSeen(); OpenFigure(FigureFlow.ForNew(_figures, _settings)); }),
                Ui.Button(FigureText.HintLater, (_, _) => HintSeen())));
        }
        foreach (var pet in _settings.Cats)
        {
            block.Controls.Add(Ui.Text(pet.Name + (pet.IsDog ? " (Hund)" : ""), big: true, w: W));
            if (_places.PlaceText(pet.Id) is { Length: > 0 } place) block.Controls.Add(Ui.Hint(place, W));
            var figure = _account.FigureOf(pet.Id);
            var hasFigure = figure is not null;
            if (hasFigure) block.Controls.Add(Ui.Hint(FigureText.HasFigure(pet.Name), W));
            block.Controls.Add(Looks(pet));
            if (hasFigure) block.Controls.Add(Ui.Hint(FigureText.LooksFooter(pet.Name), W));
            var buttons = new List<Control>();
            // The sample pets wear the figures they came with.
            if (figures && !FigureFlow.IsSample(pet.Id))
            {
                buttons.Add(Ui.Button(hasFigure ? FigureText.NewFigure : FigureText.MakeFigure,
                    (_, _) => OpenFigure(FigureFlow.ForPet(_figures, _settings, pet.Id))));
                if (figure is not null)
                    buttons.Add(Ui.Button(FigureText.RemoveFigure, async (_, _) =>
                    {
                        if (!Ask(FigureText.RemoveQuestion(pet.Name), "Tierfamilie")) return;
                        Say(_petMessage, null);
                        // The next sync brings the pet without its figure, and it is drawn from its looks.
                        try { await _figures.Api.Delete(figure.Id); await _account.Sync(); }
                        catch (ApiError e) { Say(_petMessage, e.Message); }
                    }));
            }
            buttons.Add(Ui.Button("Entfernen …", (_, _) =>
            {
                if (Ask($"{pet.Name} entfernen?", "Tierfamilie")) _settings.RemoveCat(pet.Id);
            }));
            block.Controls.Add(Ui.Row([.. buttons]));
        }
        if (!figures) return;
        block.Controls.Add(Ui.Text(FigureText.GroupTitle, big: true, w: W));
        // The figures not yet taken: a preview or a finished figure waits here.
        foreach (var job in _figures.Open)
            block.Controls.Add(Link(FigureText.Row(job), () => OpenFigure(FigureFlow.Resume(_figures, _settings, job))));
        block.Controls.Add(Ui.Row(Ui.Button(FigureText.NewFigure, (_, _) => OpenFigure(FigureFlow.ForNew(_figures, _settings)))));
    }

    /// <summary>"Fell und Farben": a cat's coat pattern and colour, a dog's breed; each change is
    /// saved to the pet, which syncs it and redraws it on the desktop.</summary>
    Control Looks(CatProfile pet)
    {
        var label = new Label { Text = "Fell und Farben", AutoSize = true, Margin = new(3, 7, 8, 3) };
        if (pet.IsDog)
            return Ui.Row(label, Choice("Rasse", DogBreeds.Keys, DogBreeds.Title, pet.Breed!, key => _settings.UpdateCat(pet.WithBreed(key))));
        var colour = Ui.Button("Fellfarbe …", (_, _) =>
        {
            using var dialog = new ColorDialog { Color = ColorTranslator.FromHtml(pet.Appearance.Base), FullOpen = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var c = dialog.Color;
            _settings.UpdateCat(pet with { Appearance = pet.Appearance with { Base = $"#{c.R:X2}{c.G:X2}{c.B:X2}" } });
        });
        return Ui.Row(label, Choice("Fellmuster", CoatPatterns.All, CoatPatterns.DisplayName, pet.Appearance.Pattern,
            pattern => _settings.UpdateCat(pet with { Appearance = pet.Appearance with { Pattern = pattern } })), colour);
    }

    /// <summary>A drop-down of keys shown by their titles; a key picked is handed to set.</summary>
    static ComboBox Choice(string title, string[] keys, Func<string, string> show, string chosen, Action<string> set)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, AccessibleName = title };
        foreach (var key in keys) box.Items.Add(show(key));
        box.SelectedIndex = Math.Max(0, Array.IndexOf(keys, chosen));
        // Attached after the first selection, so showing the row saves nothing.
        box.SelectedIndexChanged += (_, _) => { if (box.SelectedIndex >= 0) set(keys[box.SelectedIndex]); };
        return box;
    }

    void HintSeen()
    {
        _settings.FigureHintSeen = true;
        _settings.Changed();
        OnChanged();
    }

    void OpenFigure(FigureFlow flow) => FigureWizard.Open(flow, _figures, _icon);

    // ----- Account ----------------------------------------------------------------------------

    Control AccountPage()
    {
        var col = Ui.Column();
        col.Controls.Add(_email);
        col.Controls.Add(Ui.Row(Ui.Button("Abmelden", (_, _) => _account.SignOut())));

        col.Controls.Add(Ui.Text(PlacesService.NameTitle, big: true, w: W));
        var name = new TextBox { Width = 260, MaxLength = 60, Text = _account.DeviceName ?? _settings.DeviceName ?? "" };
        var save = Ui.Button("Speichern", async (_, _) =>
        {
            var clean = PlacesService.CleanName(name.Text, Environment.MachineName);
            name.Text = clean;
            // Kept in the settings, which the next start hands to the account.
            _settings.DeviceName = clean;
            _settings.Changed();
            Say(_accountMessage, null);
            try { await _places.Rename(clean); }
            catch (ApiError e) { Say(_accountMessage, e.Message); }
        });
        col.Controls.Add(Ui.Row(name, save));

        col.Controls.Add(Ui.Text(PlacesService.DevicesTitle, big: true, w: W));
        col.Controls.Add(_devices);
        col.Controls.Add(Ui.Hint(PlacesService.RemoveOnWebsite, W));
        col.Controls.Add(Link(Api.WebAccount.ToString(), () => Ui.Open(Api.WebAccount.ToString())));

        col.Controls.Add(Ui.Text("Konto löschen", big: true, w: W));
        col.Controls.Add(_deletion);
        col.Controls.Add(_accountMessage);

        var remove = Ui.Row(Ui.Button(DeviceRemoval.Entry, (_, _) => ConfirmRemoval()));
        remove.Margin = new(0, 16, 0, 0);
        col.Controls.Add(remove);
        col.Controls.Add(Ui.Hint(DeviceRemoval.EntryHint, W));
        return col;
    }

    string DeviceLine(DeviceInfo d) =>
        string.Join(" · ", new[] { d.Name, d.ClientName, d.Here || d.Id == _places.Device?.Id ? PlacesService.ThisDevice : "" }.Where(s => s.Length > 0));

    void DeviceRows(FlowLayoutPanel block)
    {
        foreach (var d in _places.Devices) block.Controls.Add(Ui.Text(DeviceLine(d), w: W));
    }

    void DeletionRows(FlowLayoutPanel block)
    {
        if (_account.DeletionNotice is { } notice)
        {
            block.Controls.Add(Ui.Text(notice, w: W));
            block.Controls.Add(Ui.Hint(AccountService.DeletionValidText, W));
            block.Controls.Add(Ui.Row(Ui.Button("Zurückziehen", async (_, _) =>
            {
                Say(_accountMessage, null);
                try
                {
                    await _account.WithdrawDeletion();
                    MessageBox.Show(this, AccountService.WithdrawnText, "Tierfamilie", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (ApiError e) { Say(_accountMessage, e.Message); }
            })));
            return;
        }
        block.Controls.Add(Ui.Row(Ui.Button("Konto löschen …", async (_, _) =>
        {
            // Nothing is deleted yet: the request sends the mail whose link deletes the account.
            if (!Ask(_account.DeletionQuestion, "Konto löschen", MessageBoxIcon.Warning)) return;
            Say(_accountMessage, null);
            try { await _account.RequestDeletion(); }
            catch (ApiError e) { Say(_accountMessage, e.Message); }
        })));
    }

    void ConfirmRemoval()
    {
        // Only the confirming button carries Tag true; Abbrechen or closing the dialog does not.
        if (TaskDialog.ShowDialog(this, new()
            {
                Caption = "Tierfamilie",
                Heading = DeviceRemoval.Title,
                Text = DeviceRemoval.Text + "\n\n" + (_account.IsSignedIn ? DeviceRemoval.SignedIn : DeviceRemoval.SignedOut),
                Icon = TaskDialogIcon.Warning,
                Buttons = { new TaskDialogButton(DeviceRemoval.Confirm) { Tag = true }, new TaskDialogButton(DeviceRemoval.Cancel) },
            }) is { Tag: true }) RemoveRequested?.Invoke();
    }

    // ----- Vets -------------------------------------------------------------------------------

    Control VetsPage()
    {
        var col = Ui.Column();
        var query = new TextBox { Width = 260, PlaceholderText = "Ort, Postleitzahl oder Name" };
        var emergency = new CheckBox { Text = "Notdienst", AutoSize = true, Margin = new(8, 5, 8, 3) };
        var search = Ui.Button("Suchen", async (_, _) => await Search(query.Text, emergency.Checked));
        query.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await Search(query.Text, emergency.Checked);
        };
        emergency.CheckedChanged += async (_, _) => await Search(query.Text, emergency.Checked);
        col.Controls.Add(Ui.Row(query, emergency, search));
        col.Controls.Add(_vetMessage);
        col.Controls.Add(_vets);
        return col;
    }

    async Task Search(string query, bool emergency)
    {
        var mine = ++_searchCount;
        Say(_vetMessage, null);
        List<Vet> found;
        try { found = await VetSearch.Search(_account.Api, query, emergency); }
        catch (ApiError e)
        {
            if (mine == _searchCount && !IsDisposed) Say(_vetMessage, e.Message);
            return;
        }
        // A later search or a closed window makes this answer stale.
        if (mine != _searchCount || IsDisposed) return;
        _built.Remove(_vets);
        Fill(_vets, "", block => VetRows(block, found));
        if (found.Count == 0) Say(_vetMessage, "Nichts gefunden.");
    }

    static void VetRows(FlowLayoutPanel block, List<Vet> vets)
    {
        foreach (var v in vets)
        {
            block.Controls.Add(Ui.Text(v.Name, big: true, w: W));
            var lines = new[]
            {
                v.Emergency ? "Notdienst" : "",
                v.Address,
                v.Phone,
                v.OpeningHours,
                v.DistanceKm is { } km ? $"{km:0.#} km" : "",
            };
            block.Controls.Add(Ui.Text(string.Join("\n", lines.Where(s => s.Length > 0)), w: W));
            var links = new List<Control>();
            if (v.PageUrl is { } page) links.Add(Link("Zur Seite", () => Ui.Open(page)));
            if (v.Website.Length > 0) links.Add(Link(v.Website, () => Ui.Open(v.Website)));
            links.Add(Link("Auf der Karte", () => Ui.Open(v.MapUrl)));
            block.Controls.Add(Ui.Row([.. links]));
        }
    }
}
