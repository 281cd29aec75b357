/*
 * Walks the user through turning photos of a pet into a pixel figure, in a single window that
 * never holds its own step state: a FigureFlow object holds the current step, the job and the
 * messages, and raises Changed whenever any of them move. On each change the form throws away the
 * contents of its body and button panels and rebuilds them with one builder method per step. Only
 * a few local flags sit beside that state: an open tips section, a local message, and whether
 * files are being prepared. A WinForms timer polls the flow while the flow asks for polling.
 * Thumbnails, tip pictures and server previews are decoded or downloaded into a keyed image cache
 * that the form owns and disposes when it closes.
 */
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using Tierfamilie.Desktop;

namespace Tierfamilie.UI;

/// Turns some photos into a pixel-figure: guide, consent, photos, check,
/// preview, moves.
internal sealed class FigureWizard : Form
{
    /// <summary>
    /// The one wizard window that may exist at a time; Open reuses it while it is not disposed, and
    /// the FormClosed handler sets it back to null.
    /// </summary>
    static FigureWizard? _open;

    /// <summary>
    /// Either brings the existing wizard forward or builds and shows a new one. A disposed instance
    /// counts as gone, so a second call after closing makes a fresh form.
    /// </summary>
    public static void Open(FigureFlow flow, FigureService service, System.Drawing.Icon? icon)
    {
        if (_open is { IsDisposed: false })
        {
            // A minimized window is restored to Normal first, because Activate by itself would
            // leave it minimized.
            if (_open.WindowState == FormWindowState.Minimized) _open.WindowState = FormWindowState.Normal;
            _open.Activate();
            return;
        }
        _open = new FigureWizard(flow, service, icon);
        // Clearing the slot lets the next Open build a new form, and service.Refresh runs after
        // every close, however the wizard ended.
        _open.FormClosed += (_, _) => { _open = null; service.Refresh(); };
        _open.Show();
        _open.Activate();
    }

    /// <summary>
    /// Edge length in pixels of photo thumbnails and of the small pose pictures; the large preview
    /// uses 192 instead.
    /// </summary>
    const int ThumbSize = 96;

    readonly FigureFlow _flow;
    readonly Label _title = new() { AutoSize = true, Margin = new(12, 12, 12, 0) };
    readonly FlowLayoutPanel _body = Ui.Column();
    readonly Label _message = new()
    {
        AutoSize = true,
        ForeColor = System.Drawing.Color.Firebrick,
        Margin = new(12, 0, 12, 4),
        MaximumSize = new(580, 0),
    };
    readonly FlowLayoutPanel _buttons = new()
    {
        FlowDirection = FlowDirection.RightToLeft,
        AutoSize = true,
        Dock = DockStyle.Fill,
        WrapContents = false,
        Padding = new(8),
    };
    /// <summary>
    /// The interval comes from FigureFlow.PollEvery. A WinForms timer ticks on the UI thread, so
    /// the tick handler can touch the flow and the controls directly.
    /// </summary>
    readonly System.Windows.Forms.Timer _poll = new() { Interval = (int)FigureFlow.PollEvery.TotalMilliseconds };
    /// <summary>
    /// Image cache keyed by a prefix ("tipp:", "local:", "photo:", "bild:") plus identifiers.
    /// Rebuilds dispose the controls but reuse these images, which are disposed only when the form
    /// closes. A null value is also stored, so a decode or download that produced nothing is not
    /// tried again under the same key.
    /// </summary>
    readonly Dictionary<string, System.Drawing.Image?> _pictures = [];
    /// <summary>
    /// Keys of downloads still in flight, so a rebuild during a download does not start a second
    /// request for the same image.
    /// </summary>
    readonly HashSet<string> _loading = [];

    /// <summary>
    /// Problems from adding files, shown only while the flow has no Message of its own.
    /// </summary>
    string? _note;
    bool _tips;
    /// <summary>
    /// True while a Poll started by the timer is still running; later ticks skip polling until it
    /// ends.
    /// </summary>
    bool _polling;
    /// <summary>
    /// True while dropped or chosen files are being prepared. During that time every button is
    /// disabled and further adds are ignored.
    /// </summary>
    bool _preparing;

    readonly FigureService _service;

    FigureWizard(FigureFlow flow, FigureService service, System.Drawing.Icon? icon)
    {
        _flow = flow;
        _service = service;
        // Layout waits until all is built: else setting the scale mode scales the still empty form.
        SuspendLayout();
        AutoScaleDimensions = new(96, 96);   // The design DPI; see Ui.MarkSized.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        Text = "Tierfamilie";
        if (icon is not null) Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(640, 600);   // The photo step needs about 590 px of width at 96 dpi.
        MinimumSize = new(520, 480);

        _title.Font = new(System.Drawing.SystemFonts.MessageBoxFont.FontFamily, 14, System.Drawing.FontStyle.Bold);
        // Four rows: the title, the body taking all remaining height, the red message line, and
        // the button row.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(_title, 0, 0);
        layout.Controls.Add(_body, 0, 1);
        layout.Controls.Add(_message, 0, 2);
        layout.Controls.Add(_buttons, 0, 3);
        Controls.Add(layout);

        AllowDrop = true;
        // Drops are offered only on the photo step; on any other step Effect stays None, so the
        // cursor shows that nothing can be dropped.
        DragEnter += (_, e) =>
        {
            if (_flow.Step == FigureStep.Photos && e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
                e.Effect = DragDropEffects.Copy;
        };
        // The step is checked again on drop, and AddFiles itself ignores the drop while an earlier
        // batch is still being prepared.
        DragDrop += async (_, e) =>
        {
            if (_flow.Step == FigureStep.Photos && e.Data?.GetData(DataFormats.FileDrop) is string[] files)
                await AddFiles(files);
        };

        // Changed may be raised off the UI thread; OnChanged moves itself onto it.
        _flow.Changed += OnChanged;
        // Ticks keep coming while Poll is awaited. The flag makes overlapping ticks do nothing,
        // and finally clears it even when Poll throws, so polling does not stop for good after one
        // failure.
        _poll.Tick += async (_, _) => { if (!_polling && _flow.ShouldPoll) { _polling = true; try { await _flow.Poll(); } finally { _polling = false; } } };
        // Stops the timer, unsubscribes so the flow no longer calls into a closed form, and
        // disposes every cached image, including the tip pictures that live only in the cache.
        FormClosed += (_, _) => { _poll.Dispose(); _flow.Changed -= OnChanged; foreach (var i in _pictures.Values) i?.Dispose(); };
        // The first step is built while layout is still suspended, so the form lays out once with
        // its content already in place.
        Render();
        ResumeLayout();
    }

    /// <summary>
    /// Polling and flow.Open start only once the window is visible, after Ui.MarkSized has run for
    /// it.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        Ui.MarkSized(this);
        base.OnShown(e);
        _poll.Start();
        await _flow.Open();
    }

    /// <summary>
    /// Called for every flow change. A change can arrive after the form closed, hence the disposed
    /// check. Off the UI thread it queues itself with BeginInvoke and returns. A closed or
    /// unavailable flow closes the wizard instead of drawing another step.
    /// </summary>
    void OnChanged()
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(OnChanged); return; }
        if (_flow.Closed || _flow.Unavailable) { Close(); return; }
        Render();
    }

    /// <summary>
    /// Rebuilds the whole step. The old children are copied into a list before disposing, so the
    /// Controls collection is not enumerated while it changes. The step method then fills the body,
    /// sets the title and adds the buttons. After that the message line and the busy state are
    /// applied.
    /// </summary>
    void Render()
    {
        _body.SuspendLayout();
        _buttons.SuspendLayout();
        foreach (var child in _body.Controls.Cast<Control>().ToList()) child.Dispose();
        foreach (var child in _buttons.Controls.Cast<Control>().ToList()) child.Dispose();
        _body.Controls.Clear();
        _buttons.Controls.Clear();
        switch (_flow.Step)
        {
            // Each case calls the matching builder; a step value with no case leaves the body and
            // buttons empty.
            case FigureStep.Start: Start(); break;
            case FigureStep.Pet: Pet(); break;
            case FigureStep.Guide: Guide(); break;
            case FigureStep.Consent: Consent(); break;
            case FigureStep.Photos: Photos(); break;
            case FigureStep.Check: Check(); break;
            case FigureStep.Preview: Preview(); break;
            case FigureStep.Moves: Moves(); break;
            case FigureStep.Done: Done(); break;
        }
        // The flow's message takes precedence over the local note. For example, with no flow
        // message and a note "a.jpg: zu klein", the red line shows the note; with neither, the
        // line is hidden.
        var said = _flow.Message ?? _note;
        _message.Text = said ?? "";
        _message.Visible = said is not null;
        // A button built as disabled stays disabled, and one built as enabled is turned off while
        // the flow is Busy or files are being prepared. This covers only the button row; buttons
        // placed in the body check those flags themselves.
        foreach (Control b in _buttons.Controls)
            b.Enabled = b.Enabled && !_flow.Busy && !_preparing;
        _body.ResumeLayout();
        _buttons.ResumeLayout();
        // Controls created after the form was first shown are handed to Ui.ScaleAdded once their
        // panels have resumed layout.
        Ui.ScaleAdded(_body);
        Ui.ScaleAdded(_buttons);
    }

    void Add(Control control) => _body.Controls.Add(control);
    void Say(string text, bool bold = false) => Add(Ui.Text(text, bold, 580));
    void Hint(string text) => Add(Ui.Hint(text, 580));

    /// <summary>
    /// Adds the buttons in the order given. The panel flows right to left, so the first entry is
    /// rightmost and becomes AcceptButton for Enter. For example, ("Weiter", …), ("Zurück", …) puts
    /// Weiter on the right as the default.
    /// </summary>
    void Buttons(params (string Text, Action Click, bool Enabled)[] buttons)
    {
        foreach (var (text, click, enabled) in buttons)
        {
            var b = Ui.Button(text, (_, _) => click());
            b.Enabled = enabled;
            _buttons.Controls.Add(b);
        }
        if (_buttons.Controls.Count > 0) AcceptButton = (IButtonControl)_buttons.Controls[0];
    }

    /// <summary>
    /// Shorthand for a button tuple whose enabled flag defaults to true.
    /// </summary>
    static (string, Action, bool) B(string text, Action click, bool enabled = true) => (text, click, enabled);

    void Link(string text, Action click)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Margin = new(3, 6, 3, 6) };
        link.LinkClicked += (_, _) => click();
        Add(link);
    }

    /// <summary>
    /// An indeterminate bar for waits whose progress is not known.
    /// </summary>
    static ProgressBar Marquee() => new()
    {
        Style = ProgressBarStyle.Marquee,
        Width = 300,
        Height = 14,
        MarqueeAnimationSpeed = 30,
        Margin = new(3, 8, 3, 8),
    };

    void Wait(string text)
    {
        Say(text);
        Add(Marquee());
    }

    // A failed server step says what happened; the parts the client knows are fixed text.
    void Failed()
    {
        // With no FailText, a failed step shows no body text, only its buttons.
        if (_flow.FailText is { } fail) Say(fail);
    }

    void Start()
    {
        _title.Text = "Dein Tier als Pixel-Figur";
        Say("Aus ein paar Fotos zeichnen wir eine Pixel-Figur, die aussieht wie dein Tier. Sie läuft, schläft und spielt wie alle Tiere der Tierfamilie, auf all deinen Geräten.");
        Say("So geht’s", true);
        // Numbers the steps from 1, so How[0] is shown as "1. …".
        for (var i = 0; i < FigureText.How.Length; i++) Say($"{i + 1}. {FigureText.How[i]}");
        Hint("Gezeichnet wird in der Cloud auf unserem Server, nicht auf deinem Gerät.");
        if (_flow.LeftText is { } left) Say(left);
        // Starting needs Available to be exactly true; a null (not yet known) or false value keeps
        // the button disabled.
        Buttons(("Los geht’s", _flow.Next, _service.Available == true), ("Abbrechen", Close, true));
    }

    void Pet()
    {
        _title.Text = "Für welches Tier?";
        // One radio per own pet. It is checked only when no new pet is chosen and its Id equals
        // CatId.
        foreach (var p in _flow.OwnPets)
        {
            var r = new RadioButton
            {
                Text = p.Name + (p.IsDog ? " (Hund)" : ""),
                AutoSize = true,
                Checked = !_flow.NewPet && _flow.CatId == p.Id,
            };
            // CheckedChanged fires on both the radio losing the check and the one gaining it, so
            // only the newly checked radio tells the flow.
            r.CheckedChanged += (_, _) => { if (r.Checked) _flow.ChoosePet(p.Id); };
            Add(r);
        }

        var fresh = new RadioButton { Text = "Neues Tier", AutoSize = true, Checked = _flow.NewPet };
        // The NewPet guard keeps a re-click on an already chosen "Neues Tier" from resetting the
        // species. NewSpecies carries over the species picked before.
        fresh.CheckedChanged += (_, _) => { if (fresh.Checked && !_flow.NewPet) _flow.ChooseNew(_flow.NewSpecies); };
        Add(fresh);

        // Species choice and name field appear only for a new pet.
        if (_flow.NewPet)
        {
            var cat = new RadioButton { Text = "Katze", AutoSize = true, Checked = !_flow.IsDog };
            var dog = new RadioButton { Text = "Hund", AutoSize = true, Checked = _flow.IsDog };
            cat.CheckedChanged += (_, _) => { if (cat.Checked) _flow.ChooseNew("katze"); };
            dog.CheckedChanged += (_, _) => { if (dog.Checked) _flow.ChooseNew("hund"); };
            var species = Ui.Row(cat, dog);
            species.Margin = new(24, 0, 0, 0);
            Add(species);

            var name = new TextBox
            {
                Width = 260,
                Text = _flow.NewName,
                PlaceholderText = "Wie heißt dein Tier?",
            };
            name.TextChanged += (_, _) => _flow.NewName = name.Text;
            var nameRow = Ui.Row(new Label { Text = "Name", AutoSize = true, Margin = new(3, 6, 8, 3) }, name);
            nameRow.Margin = new(24, 4, 0, 0);
            Add(nameRow);
            if (_flow.NameMissing)
                Add(new Label
                {
                    Text = "Gib deinem Tier einen Namen.",
                    AutoSize = true,
                    ForeColor = System.Drawing.Color.Firebrick,
                    Margin = new(27, 2, 3, 3),
                });
            // Focus is set after the current rebuild has finished. The disposed check covers a
            // later rebuild that already replaced this box before the queued call runs.
            BeginInvoke(() => { if (!name.IsDisposed) name.Focus(); });
        }

        // Weiter needs either a new pet or a chosen existing pet; Zurück follows the flow's
        // CanGoBack.
        Buttons(("Weiter", _flow.Next, _flow.NewPet || _flow.CatId is not null), ("Zurück", _flow.Back, _flow.CanGoBack));
    }

    void Guide()
    {
        _title.Text = "So gelingen die Fotos";
        Say(FigureText.GuideText(_flow.Name));
        foreach (var rule in FigureText.Rules(_flow.Name)) Say("• " + rule);
        // The tips toggle is local view state: it flips the flag and rebuilds without telling the
        // flow.
        Link("Mehr Tipps", () => { _tips = !_tips; Render(); });
        if (_tips) Add(Tiles());
        Buttons(B("Fotos auswählen", () => _flow.ChoosePhotos()), ("Zurück", _flow.Back, _flow.CanGoBack));
    }

    /// <summary>
    /// Builds the tips table: two fixed 285 px columns filled row by row, each tile with an
    /// optional picture and a green check or red cross caption plus detail text. The picture path
    /// is built from the species and the asset name.
    /// </summary>
    Control Tiles()
    {
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new(0, 4, 0, 4) };
        table.ColumnStyles.Add(new(SizeType.Absolute, 285));
        table.ColumnStyles.Add(new(SizeType.Absolute, 285));
        foreach (var (asset, good, caption, detail) in FigureText.Tiles(_flow.IsDog))
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new(3, 3, 3, 8) };
            var file = Path.Combine(SpriteLibrary.BundledDir, "ratgeber", $"{(_flow.IsDog ? "hund" : "katze")}-{asset}.png");
            // Decoded once into _pictures, which owns the image, so a rebuild does not decode it again.
            var key = "tipp:" + file;
            // A missing file stores nothing in the cache, so its existence is checked again on
            // every rebuild; the tile then shows its text alone.
            if (!_pictures.TryGetValue(key, out var image) && File.Exists(file))
                _pictures[key] = image = PhotoPrep.Png(File.ReadAllBytes(file));
            if (image is not null)
                panel.Controls.Add(new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Width = 120, Height = 90 });
            var label = Ui.Text((good ? "✓ " : "✗ ") + caption, true, 270);
            label.ForeColor = good ? System.Drawing.Color.SeaGreen : System.Drawing.Color.Firebrick;
            label.Margin = new(0);
            panel.Controls.Add(label);
            var hint = Ui.Hint(detail, 270);
            hint.Margin = new(0, 2, 0, 0);
            panel.Controls.Add(hint);
            table.Controls.Add(panel);
        }
        return table;
    }

    // Before the first upload, so no photo leaves the device without knowing it.
    void Consent()
    {
        _title.Text = "Deine Fotos gehen in die Cloud";
        Say(FigureText.ConsentText(_flow.Name));
        Say("Vor dem Hochladen verkleinern wir die Fotos und entfernen Angaben wie den Aufnahmeort.");
        Say("Sobald du die Figur übernimmst oder verwirfst, löschen wir die Fotos, spätestens nach 30 Tagen.");
        Link("Datenschutzerklärung", () => Ui.Open(FigureText.PrivacyUrl.AbsoluteUri));
        Buttons(B("Einverstanden", () => _flow.Agree()), ("Zurück", _flow.Back, _flow.CanGoBack));
    }

    /// <summary>
    /// Lists uploaded photos first, then local ones still pending. An uploaded photo with Ok ==
    /// false shows its reasons; a photo with Ok still null shows none.
    /// </summary>
    void Photos()
    {
        _title.Text = FigureText.PhotosTitle(_flow.Name);
        Say(FigureText.PhotoCount(_flow.PhotoCount));
        Hint("Mindestens 3, am besten 5 bis 8.");

        var add = Ui.Button("Fotos auswählen …", async (_, _) => await ChooseFiles());
        // This button lives in the body, where Render's busy pass does not reach, so it checks the
        // limit, preparing and Busy itself.
        add.Enabled = _flow.PhotoCount < FigureFlow.MaxPhotos && !_preparing && !_flow.Busy;
        Add(Ui.Row(add, Ui.Hint("Oder zieh Fotos hierher.", 300)));
        if (_preparing) Wait("Fotos werden vorbereitet …");

        // The 590 px maximum width makes thumbnails wrap into rows inside the body column.
        var thumbs = new FlowLayoutPanel { AutoSize = true, MaximumSize = new(590, 0), Margin = new(0, 6, 0, 6) };
        foreach (var p in _flow.Uploaded)
        {
            var cell = Cell(PhotoPicture(p.Id));
            if (p.Ok == false) cell.Controls.Add(Small(string.Join(" ", _flow.Reasons(p)), System.Drawing.Color.Firebrick));
            cell.Controls.Add(SmallLink("Foto entfernen", () => _flow.Remove(p.Id)));
            thumbs.Controls.Add(cell);
        }

        foreach (var p in _flow.Pending)
        {
            var cell = Cell(LocalPicture(p));
            // A pending photo shows an upload label while it is uploading, or the error with
            // actions once it failed; with neither, only its picture is shown.
            if (p.Uploading) cell.Controls.Add(Small("Wird hochgeladen …", System.Drawing.SystemColors.GrayText));
            else if (p.Error is not null)
            {
                cell.Controls.Add(Small("Nicht hochgeladen. " + p.Error, System.Drawing.Color.Firebrick));
                if (p.CanRetry) cell.Controls.Add(SmallLink("Erneut versuchen", () => _flow.Retry(p)));
                cell.Controls.Add(SmallLink("Foto entfernen", () => _flow.Drop(p)));
            }
            thumbs.Controls.Add(cell);
        }

        if (thumbs.Controls.Count > 0) Add(thumbs);
        // Shown once the flow reports any views. Each view in FigureText.Views gets ✓ when the
        // flow marks its aspect true and ○ when it is false or absent.
        if (_flow.Views.Count > 0)
            Say(string.Join("   ", FigureText.Views.Select(v =>
                (_flow.Views.TryGetValue(v.Aspekt, out var have) && have ? "✓ " : "○ ") + v.Titel)));

        Buttons(
            B("Fotos prüfen", () => _flow.CheckPhotos(), _flow.CanCheck),
            B("Schließen", Close));
    }

    /// <summary>
    /// The job is assumed to exist at this step. Status "fehler" offers retry, changing photos or
    /// closing. A missing summary means the check is still running.
    /// </summary>
    void Check()
    {
        _title.Text = "Fotos prüfen";
        var job = _flow.Job!;
        if (job.Status == "fehler")
        {
            Failed();
            Buttons(B("Erneut versuchen", () => _flow.TryAgain()), B("Fotos ändern", _flow.ChangePhotos), B("Schließen", Close));
            return;
        }
        if (_flow.CheckSummary is not { } summary) { Wait("Wir schauen uns die Fotos an …"); Buttons(B("Schließen", Close)); return; }

        Say(summary, true);
        // For example, with MinPhotos 3 and only 1 valid photo, TooFew is given 2.
        if (job.Check is { Ok: false } check && check.Valid < FigureFlow.MinPhotos)
            Say(FigureText.TooFew(FigureFlow.MinPhotos - check.Valid));

        var thumbs = new FlowLayoutPanel { AutoSize = true, MaximumSize = new(590, 0), Margin = new(0, 6, 0, 6) };
        // Only photos rejected or carrying warnings are shown: red text for rejected ones, grey
        // text for warnings alone.
        foreach (var p in job.Photos.Where(p => p.Ok == false || p.Warnings.Count > 0))
        {
            var cell = Cell(PhotoPicture(p.Id));
            cell.Controls.Add(Small(string.Join(" ", _flow.Reasons(p)), p.Ok == false ? System.Drawing.Color.Firebrick : System.Drawing.SystemColors.GrayText));
            thumbs.Controls.Add(cell);
        }
        if (thumbs.Controls.Count > 0) Add(thumbs);
        foreach (var reason in _flow.MissingViews) Hint(reason);

        // When the flow reports another species, the preview button is replaced by one that
        // creates the figure as that species.
        if (_flow.OtherSpecies is { } other)
        {
            Buttons(
                B(FigureText.CreateAs(other), () => _flow.CreateAsOther()),
                B("Fotos ändern", _flow.ChangePhotos),
                B("Schließen", Close));
            return;
        }
        Buttons(
            B("Vorschau zeichnen", () => _flow.DrawPreview(), _flow.CanPreview),
            B("Fotos ändern", _flow.ChangePhotos),
            B("Schließen", Close));
    }

    /// <summary>
    /// Three states: failed, still drawing (any status other than "vorschau_fertig"), and ready.
    /// Ready shows the large preview and the idle and walk poses.
    /// </summary>
    void Preview()
    {
        var job = _flow.Job!;
        if (job.Status == "fehler")
        {
            _title.Text = FigureText.Drawing(_flow.Name);
            Failed();
            Buttons(B("Erneut versuchen", () => _flow.TryAgain()), B("Verwerfen", AskDiscard), B("Schließen", Close));
            return;
        }
        if (job.Status != "vorschau_fertig")
        {
            _title.Text = FigureText.Drawing(_flow.Name);
            Wait(string.Join(" · ", FigureText.PreviewParts));
            if (_flow.WaitingText is { } waiting) Say(waiting);
            Hint("Das dauert ein bis zwei Minuten.");
            Hint("Du kannst die App schließen. Die Vorschau wartet dann in deiner Tierliste.");
            Buttons(B("Schließen", Close));
            return;
        }

        _title.Text = FigureText.IsThis(_flow.Name);
        // Pixel's cache key includes PreviewsUsed and Version, so a redrawn preview gets new keys
        // and is downloaded again instead of reusing the old images.
        Add(Ui.Row(Pixel(job, "vorschau", 192), Pixel(job, "idle", ThumbSize), Pixel(job, "walk", ThumbSize)));
        Hint("Kleine Abweichungen sind normal: Die Figur ist Pixel-Art, kein Foto.");
        if (_flow.Limits is { } limits) Hint(FigureText.Counts(limits.Max));
        var mail = new CheckBox { Text = FigureText.MailMe(_flow.Name), Checked = _flow.Mail, AutoSize = true, Margin = new(3, 8, 3, 4) };
        mail.CheckedChanged += (_, _) => _flow.Mail = mail.Checked;
        Add(mail);
        if (_flow.CanReport) Link("Stimmt etwas nicht? Melden", ShowReport);

        // Drawing all moves comes first, so it is rightmost and the default. Redraw is added only
        // while CanRedraw holds.
        var buttons = new List<(string, Action, bool)>
        {
            B("Ja, alle Bewegungen zeichnen", () => _flow.DrawMoves()),
        };
        if (_flow.CanRedraw) buttons.Add(B(FigureText.Redraw(_flow.RedrawsLeft), () => _flow.DrawPreview()));
        buttons.Add(B("Verwerfen", AskDiscard));
        Buttons([.. buttons]);
    }

    void Moves()
    {
        _title.Text = FigureText.MovesTitle(_flow.Name);
        var job = _flow.Job!;
        if (job.Status == "fehler")
        {
            Failed();
            Buttons(B("Erneut versuchen", () => _flow.TryAgain()), B("Schließen", Close));
            return;
        }
        // A determinate bar appears only when the server reports a positive Total. Value is
        // clamped because a ProgressBar throws for values outside Minimum..Maximum; for example,
        // Done 12 of Total 10 shows as 10.
        if (job.Progress is { Total: > 0 } progress)
        {
            Add(new ProgressBar { Minimum = 0, Maximum = progress.Total, Value = Math.Clamp(progress.Done, 0, progress.Total), Width = 360, Height = 16, Margin = new(3, 8, 3, 4) });
            Say(FigureText.MovesCount(progress.Done, progress.Total));
        }
        else Add(Marquee());
        if (_flow.WaitingText is { } waiting) Say(waiting);
        Hint("Das dauert etwa 15 Minuten. Du kannst die App schließen.");
        Buttons(B("Schließen", Close), B("Abbrechen", () =>
        {
            // Aborting asks first; only OK calls Discard.
            if (Ask("Abbrechen? Die Figur zählt trotzdem für diesen Monat.")) _flow.Discard();
        }));
    }

    void Done()
    {
        var job = _flow.Job!;
        // A figure counts as finished when the flow has Accepted it or the job status is
        // "angenommen"; MovedIn picks the title and drops the Wears line.
        if (_flow.Accepted || job.Status == "angenommen")
        {
            _title.Text = _flow.MovedIn ? FigureText.MovesIn(_flow.Name) : FigureText.DoneTitle(_flow.Name);
            Add(Pixel(job, "vorschau", 192));
            if (!_flow.MovedIn) Say(FigureText.Wears(_flow.Name));
            Buttons(B("Schließen", Close));
            return;
        }

        // Otherwise the figure is offered for acceptance, with discarding as the alternative.
        _title.Text = FigureText.DoneTitle(_flow.Name);
        Add(Ui.Row(Pixel(job, "vorschau", 192), Pixel(job, "walk", ThumbSize)));
        Hint("Mit KI aus deinen Fotos gezeichnet.");
        if (_flow.SubstituteText is { } note) Hint(note);
        if (_flow.AcceptUntil is { } until) Say(until);
        if (_flow.CanReport) Link("Stimmt etwas nicht? Melden", ShowReport);
        Buttons(B(FigureText.Accept(_flow.Name), () => _flow.Accept()), B("Verwerfen", AskDiscard), B("Schließen", Close));
    }

    async Task ChooseFiles()
    {
        using var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = FigureText.PhotosTitle(_flow.Name),
            Filter = "Fotos|*.jpg;*.jpeg;*.png;*.heic;*.heif;*.webp;*.bmp|Alle Dateien|*.*",
        };
        // Cancelling the dialog returns without touching the note or the flow.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await AddFiles(dialog.FileNames);
    }

    /// <summary>
    /// Prepares the given files one by one and adds them to the flow, then uploads. Setting
    /// _preparing and rendering first shows the wait bar and disables the buttons. Each file is
    /// prepared with Task.Run, off the UI thread. A rejection from preparation or from flow.Add is
    /// recorded as "name: reason".
    /// </summary>
    async Task AddFiles(IEnumerable<string> files)
    {
        if (_preparing) return;
        _preparing = true;
        _note = null;
        Render();
        var problems = new List<string>();
        try
        {
            foreach (var file in files)
            {
                // The limit is checked before each file, so a larger batch stops at the maximum
                // with one message rather than one per extra file.
                if (_flow.PhotoCount >= FigureFlow.MaxPhotos) { problems.Add("Mehr als 10 Fotos gehen nicht."); break; }
                var prepared = await Task.Run(() => PhotoPrep.Prepare(file));
                var reject = prepared.Error ?? _flow.Add(Path.GetFileName(file), prepared.Jpeg);
                if (reject is not null) problems.Add(Path.GetFileName(file) + ": " + reject);
            }
        }
        finally { _preparing = false; }
        // Distinct merges identical problem lines into one.
        _note = problems.Count > 0 ? string.Join("\n", problems.Distinct()) : null;
        // The awaits above give the user time to close the window, so nothing more is drawn or
        // uploaded after that.
        if (IsDisposed) return;
        Render();
        await _flow.UploadPending();
    }

    /// <summary>
    /// A vertical cell with the picture on top and any labels or links stacked beneath it.
    /// </summary>
    static FlowLayoutPanel Cell(Control picture) => new()
    {
        FlowDirection = FlowDirection.TopDown,
        AutoSize = true,
        WrapContents = false,
        Margin = new(3, 3, 8, 6),
        Controls = { picture },
    };

    /// <summary>
    /// Labels wrap at 136 px, just wider than a thumbnail.
    /// </summary>
    static Label Small(string text, System.Drawing.Color color) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new(136, 0),
        ForeColor = color,
        Margin = new(0, 2, 0, 0),
    };

    static LinkLabel SmallLink(string text, Action click)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Margin = new(0, 2, 0, 0) };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    /// <summary>
    /// With pixels set, a PixelBox zooms without smoothing. Both kinds show a light grey square
    /// while the image is missing or still loading.
    /// </summary>
    PictureBox Box(int size, bool pixels = false) => pixels
        ? new PixelBox { Width = size, Height = size, SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.SystemColors.ControlLight }
        : new PictureBox { Width = size, Height = size, SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.SystemColors.ControlLight };

    PictureBox LocalPicture(LocalPhoto p)
    {
        var picture = Box(ThumbSize);
        var key = "local:" + p.Hash;
        // Keyed by content hash, so the same photo is decoded once across rebuilds; a null
        // thumbnail is cached too.
        if (!_pictures.TryGetValue(key, out var image)) _pictures[key] = image = PhotoPrep.Thumb(p.Jpeg, ThumbSize);
        picture.Image = image;
        return picture;
    }

    // Try the own device first, then the server copy.
    PictureBox PhotoPicture(string id)
    {
        var picture = Box(ThumbSize);
        var key = "photo:" + id;
        if (_pictures.TryGetValue(key, out var cached)) { picture.Image = cached; return picture; }
        // Local bytes are decoded at once. Otherwise the server copy is fetched when a job exists;
        // with no job the box stays empty, nothing is cached, and the next rebuild tries again.
        if (_flow.LocalBytes(id) is { } seen) picture.Image = _pictures[key] = PhotoPrep.Thumb(seen, ThumbSize);
        else if (_flow.Job is { } job) Fetch(key, () => _service.Api.Photo(job.Id, id), b => PhotoPrep.Thumb(b, ThumbSize));
        return picture;
    }

    /// <summary>
    /// Server images are always downloaded, keyed by job, pose name, previews used and version.
    /// </summary>
    PictureBox Pixel(FigureJob job, string name, int size)
    {
        var picture = Box(size, pixels: true);
        var key = $"bild:{job.Id}:{name}:{job.PreviewsUsed}:{job.Version}";
        if (_pictures.TryGetValue(key, out var cached)) { picture.Image = cached; return picture; }
        Fetch(key, () => _service.Api.Picture(job.Id, name, job.Version), PhotoPrep.Png);
        return picture;
    }

    /// <summary>
    /// Downloads in the background and stores the result under key. A key already in flight returns
    /// at once. An ApiError leaves the image null, and that null is cached, so a failed image is
    /// not requested again under the same key. After the await the form may be closed; the image is
    /// then disposed instead of cached. A rebuild follows only when an image arrived, and it finds
    /// the image in the cache.
    /// </summary>
    async void Fetch(string key, Func<Task<byte[]>> fetch, Func<byte[], System.Drawing.Image?> decode)
    {
        if (!_loading.Add(key)) return;
        System.Drawing.Image? img = null;
        try { img = decode(await fetch()); }
        catch (ApiError) { }
        finally { _loading.Remove(key); }
        if (IsDisposed) { img?.Dispose(); return; }
        _pictures[key] = img;
        if (img is not null) Render();
    }

    /// <summary>
    /// True only when the user picks OK.
    /// </summary>
    bool Ask(string question) =>
        MessageBox.Show(this, question, "Tierfamilie",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;

    void AskDiscard()
    {
        // Only the Verwerfen button carries Tag true; Behalten or closing the dialog returns a
        // button without that tag, and nothing is discarded.
        if (TaskDialog.ShowDialog(this, new()
            {
                Caption = "Tierfamilie",
                Heading = "Figur verwerfen? Die Fotos und die Figur werden gelöscht.",
                Buttons = { new TaskDialogButton("Verwerfen") { Tag = true }, new TaskDialogButton("Behalten") },
            }) is { Tag: true }) _flow.Discard();
    }

    /// <summary>
    /// Builds a small modal report form on the fly and sends the chosen reason and optional note
    /// through the flow. The radios carry their aspect code in Tag.
    /// </summary>
    async void ShowReport()
    {
        using var dialog = new Form
        {
            Text = "Was stimmt nicht?",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = Font,
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new(96, 96),
        };
        var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new(12) };
        list.Controls.Add(Ui.Text("Was stimmt nicht?", true, 520));
        // The first reason is checked, so First below finds a checked radio whenever Reasons is
        // not empty.
        var reasons = FigureText.Reasons.Select((r, i) => new RadioButton { Text = r.Grund, Tag = r.Aspekt, AutoSize = true, Checked = i == 0 }).ToList();
        foreach (var radio in reasons) list.Controls.Add(radio);
        list.Controls.Add(Ui.Text("Magst du mehr erzählen?", false, 520));
        // Caps the free text at 500 characters.
        var note = new TextBox { Multiline = true, Width = 360, Height = 80, MaxLength = 500 };
        list.Controls.Add(note);
        var send = new Button { Text = "Senden", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, AutoSize = true };
        list.Controls.Add(Ui.Row(send, cancel));
        dialog.Controls.Add(list);
        dialog.AcceptButton = send;
        dialog.CancelButton = cancel;

        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var code = (string)reasons.First(r => r.Checked).Tag!;
        // A blank or whitespace-only note is sent as null. The thank-you box appears only when
        // Report returns true.
        if (await _flow.Report(code, note.Text.Trim().Length > 0 ? note.Text.Trim() : null))
            MessageBox.Show(this, "Danke! Wir schauen uns das an.", "Tierfamilie", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // Zooms pixel art without smoothing it.
    sealed class PixelBox : PictureBox
    {
        /// <summary>
        /// Nearest-neighbour sampling keeps each source pixel a hard-edged block when zoomed, and
        /// the half-pixel offset keeps those blocks aligned with the edges of the box.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            pe.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            pe.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            base.OnPaint(pe);
        }
    }
}
