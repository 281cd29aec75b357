/*
 * Draws an OnboardingFlow as a WPF window. The constructor builds one fixed layout: the stage on
 * the left, and progress, page, message and buttons on the right. It wires the buttons to the flow
 * and hooks Render to the flow's Changed event. Render rebuilds the page's controls only when
 * PageKey changes; otherwise it runs the refresh actions that the built page registered, which set
 * each control from the flow, so input goes to the flow and comes back from it. When the flow
 * completes, the window closes at once or after the stage's farewell, whichever comes last, but
 * never in render-only mode.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using Tierfamilie.Desktop;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Orientation = System.Windows.Controls.Orientation;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;

namespace Tierfamilie.Willkommen;

/// <summary>
/// The welcome window. It only draws <see cref="OnboardingFlow"/>: each page the flow is on, its
/// progress, its buttons and its message, with the pets on a <see cref="PetStage"/> beside it.
/// Every click goes to the flow, and every change of the flow is drawn again.
/// </summary>
internal sealed class OnboardingWindow : Window
{
    private readonly OnboardingFlow _flow;
    private readonly AppSettings _settings;
    private readonly SpriteLibrary _sprites;
    /// <summary>
    /// When true, the window is only drawn for a picture: the stage and sprites don't animate,
    /// nothing takes focus, the countdown never runs and the window never closes itself.
    /// </summary>
    private readonly bool _renderOnly;
    private readonly Grid _root;
    private readonly StackPanel _page = new();
    /// <summary>
    /// Three fixed slots; Render fills as many as both these arrays and the flow's Sections allow,
    /// so a fourth section would be ignored and a missing one would leave its slot empty.
    /// </summary>
    private readonly TextBlock[] _sectionLabels = new TextBlock[3];
    private readonly ProgressBar[] _sectionBars = new ProgressBar[3];
    private readonly TextBlock _stepText = new();
    private readonly Border _message = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 12, 8) };
    private readonly TextBlock _messageText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _back = new();
    private readonly Button _no = new() { Content = Onboarding.AutostartNo };
    private readonly Button _primary = new() { IsDefault = true };
    /// <summary>Counts the seconds down to the next code on the code page.</summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>Each control of the built page sets itself from the flow here.</summary>
    private readonly List<Action> _refresh = [];
    /// <summary>
    /// Reset to empty on every Build, so only the code page ever holds boxes here.
    /// </summary>
    private TextBox[] _codeBoxes = [];
    /// <summary>
    /// _builtKey is the PageKey of the page now in _page; _shownKey is the page plus the cast ids
    /// last sent to the stage, so Stage.Show runs only when who stands there changes.
    /// </summary>
    private string? _builtKey, _shownKey;
    /// <summary>
    /// _stageDone records that the stage finished its farewell before the flow completed; _closed
    /// makes Render and CloseDone do nothing once the window is closed.
    /// </summary>
    private bool _stageDone, _closed;

    public OnboardingWindow(AccountService account, AppSettings settings, System.Drawing.Icon? icon,
        IAutostartSwitch autostart, OnboardingFlow? flow = null, bool renderOnly = false)
    {
        // A flow that is passed in may already stand on any page, which the Done check at the end
        // of the constructor handles.
        _flow = flow ?? new OnboardingFlow(account, settings, autostart);
        _settings = settings;
        _renderOnly = renderOnly;
        // The same sprite library feeds the stage and the sample tiles on the pets page.
        _sprites = new SpriteLibrary { FigureDir = account.FigureDir };
        // Pictures of the pages are taken without animation, so every pose is steady.
        Stage = new PetStage(_sprites) { Animate = !Theme.ReduceMotion && !renderOnly };

        Title = Onboarding.WelcomeTitle;
        Width = 940;
        Height = 620;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (icon is not null)
            Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

        // The tray app has no WPF Application, so the theme lives on the window's own resources.
        Resources.MergedDictionaries.Add(new Styles());
        // Runs after Stage exists, since ApplyTheme invalidates it.
        ApplyTheme(Theme.Current());
        // Resource references rather than fixed values, so these follow when ApplyTheme writes the
        // keys again.
        SetResourceReference(BackgroundProperty, Theme.Window);
        SetResourceReference(ForegroundProperty, Theme.Ink);
        SetResourceReference(FontFamilyProperty, Theme.TextFont);
        SetResourceReference(FontSizeProperty, Theme.BodySize);

        // Layout calls StyleOf, so the style dictionary must be merged first; FindResource throws
        // for a key it can't find.
        Content = _root = Layout();
        _back.Click += (_, _) => _flow.Back();
        _no.Click += async (_, _) => await _flow.AnswerAutostart(false);
        // After the flow has moved on, focus goes to the box the flow names; FocusBox ignores this
        // off the code page.
        _primary.Click += async (_, _) => { await Primary(); FocusBox(_flow.CodeFocus); };
        // The timer holds no count of its own: each tick only redraws, and the flow's
        // ResendSecondsLeft supplies the new number.
        _countdown.Tick += (_, _) => Render();

        _flow.Changed += Render;
        _flow.Completed += OnCompleted;
        // The stage and the flow can finish in either order: if the farewell ends first,
        // _stageDone lets OnCompleted close later; if the flow completed first, this closes the
        // window.
        Stage.DoneFinished += () =>
        {
            _stageDone = true;
            if (_flow.IsCompleted) CloseDone();
        };
        // Unhooking lets the flow outlive the window without calling back into it.
        Closed += (_, _) =>
        {
            _closed = true;
            _countdown.Stop();
            _flow.Changed -= Render;
            _flow.Completed -= OnCompleted;
        };
        // The first render builds whatever page the flow is on, since _builtKey starts as null.
        Render();
        // The farewell has no button: a flow that opens on it is finished once the window shows.
        if (_flow.Page == OnboardingPage.Done) Loaded += async (_, _) => await _flow.Next();
    }

    /// <summary>Whether the welcome was finished, not merely closed.</summary>
    public bool IsCompleted => _flow.IsCompleted;

    /// <summary>Everything the window shows, for a picture of the page.</summary>
    public FrameworkElement Root => _root;

    public PetStage Stage { get; }

    public void ApplyTheme(ThemeKind kind)
    {
        Theme.Apply(Resources, kind, Theme.TextScale());
        // The stage reads its colours while drawing.
        Stage.InvalidateVisual();
    }

    // ---- Layout ----

    /// <summary>The stage on the left; progress, page, message and buttons on the right.</summary>
    private Grid Layout()
    {
        var root = new Grid();
        // The stage column is fixed, and the right side takes the rest: at MinWidth 760 that is
        // 340 units, or 276 after the side's margins of 32 on each side.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(Stage);

        var progress = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        for (int i = 0; i < 3; i++)
        {
            progress.ColumnDefinitions.Add(new ColumnDefinition());
            // A gap of 8 after the first two parts only, so the three bars end flush with the
            // right edge.
            var part = new StackPanel { Margin = new Thickness(0, 0, i < 2 ? 8 : 0, 0) };
            // Labels start empty; Render fills them from the flow's Sections.
            part.Children.Add(_sectionLabels[i] = Small(""));
            part.Children.Add(_sectionBars[i] = new ProgressBar());
            Grid.SetColumn(part, i);
            progress.Children.Add(part);
        }
        _stepText.Style = StyleOf("Tf.Small");

        _message.Child = _messageText;
        _message.Margin = new Thickness(0, 4, 0, 0);
        _back.Style = StyleOf("Tf.Secondary");
        _no.Style = StyleOf("Tf.Secondary");
        _primary.Style = StyleOf("Tf.Primary");
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(_back);
        buttons.Children.Add(_no);
        buttons.Children.Add(_primary);

        var side = new DockPanel { Margin = new Thickness(32, 28, 32, 24) };
        var top = new StackPanel();
        top.Children.Add(progress);
        top.Children.Add(_stepText);
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_message, Dock.Bottom);
        // DockPanel docks in the order children are added: the buttons take the bottom edge first,
        // the message sits above them, and the scrolling page, added last, fills what remains.
        side.Children.Add(top);
        side.Children.Add(buttons);
        side.Children.Add(_message);
        _page.Margin = new Thickness(0, 20, 0, 0);
        // Only the page scrolls; progress, message and buttons stay in place.
        side.Children.Add(new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(side, 1);
        root.Children.Add(side);
        return root;
    }

    // ---- Drawing the flow ----

    private void Render()
    {
        if (_closed) return;
        var key = PageKey();
        // Rebuilding only on a new key keeps the existing controls, and with them the focus and
        // caret of a box being typed in.
        if (key != _builtKey)
        {
            _builtKey = key;
            Build();
        }
        // Runs after any Build, so a freshly built page shows the flow's current state at once.
        foreach (var refresh in _refresh) refresh();

        var sections = _flow.Sections;
        for (int i = 0; i < _sectionBars.Length && i < sections.Count; i++)
        {
            _sectionLabels[i].Text = sections[i].Label;
            _sectionBars[i].Value = sections[i].Filled;
        }
        _stepText.Text = OnboardingTexts.Progress(_flow.PageNumber, _flow.PageCount);

        _primary.Content = _flow.PrimaryText;
        _primary.IsEnabled = _flow.PrimaryEnabled;
        // Shown collapses hidden controls, so they take no room and the other buttons close up to
        // the right.
        _primary.Visibility = Shown(_flow.PrimaryVisible);
        _back.Content = _flow.BackText;
        _back.Visibility = Shown(_flow.CanGoBack);
        // "Nein" stands beside "Ja, automatisch starten", that is where the primary button asks.
        _no.Visibility = Shown(_flow.Page == OnboardingPage.Autostart && _flow.CanSwitchAutostart && _flow.Message is null);
        // The No button stays visible but can't be pressed while the flow is busy.
        _no.IsEnabled = !_flow.Busy;

        // The flow's message wins over a household error. Only a flow message can be info, so a
        // household error always shows in error colours.
        var message = _flow.Message ?? _flow.HouseholdError;
        _message.Visibility = Shown(message is not null);
        _messageText.Text = message ?? "";
        var info = _flow.Message is not null && _flow.MessageIsInfo;
        _message.SetResourceReference(Border.BackgroundProperty, info ? Theme.AccentSoft : Theme.ErrorSoft);
        _messageText.SetResourceReference(TextBlock.ForegroundProperty, info ? Theme.Ink : Theme.Error);

        var cast = Cast();
        // For example, the pets page with cast ids a and b gives "Pets:a,b"; ticking another
        // sample changes the key and redraws the stage, while typing a name does not.
        var shown = _flow.Page + ":" + string.Join(",", cast.Select(p => p.Id));
        if (shown != _shownKey)
        {
            _shownKey = shown;
            Stage.Show(_flow.Page, cast);
        }

        // The countdown only runs on the code page and outside render-only mode; on any other page
        // it is stopped.
        if (_flow.Page == OnboardingPage.Code && !_renderOnly) _countdown.Start();
        else _countdown.Stop();
    }

    /// <summary>A page is built again only when what it lists changes, so typing keeps its box.</summary>
    private string PageKey() => _flow.Page switch
    {
        OnboardingPage.Code => "Code:" + _flow.CodeSentTo,
        OnboardingPage.Pets => $"Pets:{_flow.Samples is null}:{string.Join(",", _flow.OwnSpecies)}:{string.Join(",", _flow.ExistingPets)}",
        var page => page.ToString(),
    };

    private void Build()
    {
        // The refresh actions go with the controls they write to, so both are cleared together.
        _page.Children.Clear();
        _refresh.Clear();
        _codeBoxes = [];
        switch (_flow.Page)
        {
            // This relies on the order of OnboardingPage: every page before Account is a tour
            // slide.
            case < OnboardingPage.Account: BuildTour(); break;
            case OnboardingPage.Account: BuildAccount(); break;
            case OnboardingPage.Code: BuildCode(); break;
            case OnboardingPage.Household: BuildHousehold(); break;
            case OnboardingPage.Pets: BuildPets(); break;
            case OnboardingPage.Autostart: BuildAutostart(); break;
            // Done and any later page show only the opening heading.
            default: Add(Heading(Onboarding.Opening)); break;
        }
    }

    private void BuildTour()
    {
        var tour = _flow.Tour!;
        Add(Heading(tour.Title));
        Add(Lead(tour.Text));

        var dots = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 16) };
        for (int i = 0; i < OnboardingTexts.Tour.Count; i++)
        {
            // Each dot keeps its own copy of the index, so a click goes to that dot's slide and
            // not to the last value of i.
            int slide = i;
            var dot = new Button { Style = StyleOf("Tf.Dot") };
            AutomationProperties.SetName(dot, OnboardingTexts.Tour[i].Title);
            dot.SetResourceReference(BackgroundProperty, i == _flow.Slide ? Theme.Accent : Theme.Track);
            dot.Click += (_, _) => _flow.GoToSlide(slide);
            dots.Children.Add(dot);
        }
        Add(dots);

        // The skip link is checked on every render, so it hides as soon as the flow says the tour
        // can't be skipped.
        var skip = Link(OnboardingTexts.HaveAccount, (_, _) => _flow.SkipTour());
        _refresh.Add(() => skip.Visibility = Shown(_flow.CanSkipTour));
        Add(skip);
    }

    private void BuildAccount()
    {
        Add(Heading(OnboardingTexts.AccountTitle));
        Add(Lead(Onboarding.AccountText));
        foreach (var point in OnboardingTexts.AccountPoints) Add(Small("• " + point));

        var label = Small(OnboardingTexts.EmailField);
        label.Margin = new Thickness(0, 12, 0, 4);
        Add(label);
        var email = new TextBox { Text = _flow.Email };
        AutomationProperties.SetName(email, OnboardingTexts.EmailField);
        // The write-back below only runs when the texts differ, so a keystroke doesn't come back
        // as a second TextChanged that moves the caret.
        email.TextChanged += (_, _) => _flow.Email = email.Text;
        // Focus is queued at Input priority so that it lands after the new box is in the tree.
        FocusLater(email);
        _refresh.Add(() =>
        {
            if (email.Text != _flow.Email) email.Text = _flow.Email;
            email.IsEnabled = !_flow.Busy;
        });
        Add(email);

        var link = new Hyperlink(new Run(Onboarding.PrivacyText));
        link.SetResourceReference(TextElement.ForegroundProperty, Theme.Accent);
        link.Click += (_, _) => UI.Ui.Open(Onboarding.PrivacyUrl);
        var note = Small(OnboardingTexts.PrivacyNoteBefore);
        note.Inlines.Add(link);
        note.Inlines.Add(new Run(OnboardingTexts.PrivacyNoteAfter));
        Add(note);
    }

    private void BuildCode()
    {
        Add(Heading(OnboardingTexts.CodeTitle));
        // An address of null shows as an empty string in the sentence.
        Add(Lead(OnboardingTexts.CodeSent(_flow.CodeSentTo ?? "")));
        var label = Small(OnboardingTexts.CodeField);
        Add(label);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // There is one box per code digit, so the flow's CodeBoxes and CodeFocus must index within
        // CodeLength.
        _codeBoxes = new TextBox[OnboardingFlow.CodeLength];
        for (int i = 0; i < _codeBoxes.Length; i++)
        {
            // Each handler keeps its own box index, not the loop variable.
            int box = i;
            var input = _codeBoxes[i] = new TextBox { Style = StyleOf("Tf.CodeBox") };
            AutomationProperties.SetLabeledBy(input, label);
            // Typing and pasting go through the flow, which fills the boxes and signs in once all
            // six hold a digit; the box shows only what the flow holds.
            input.PreviewTextInput += async (_, e) =>
            {
                // Marking the input handled stops the TextBox inserting the character itself; the
                // refresh below writes the flow's digit instead.
                e.Handled = true;
                // EnterCode gives back the index of the box to focus next; once the code is
                // complete that may lie past the last box, which FocusBox ignores.
                FocusBox(await _flow.EnterCode(box, e.Text));
            };
            input.PreviewKeyDown += (_, e) =>
            {
                // Only Backspace goes to the flow; all other keys, arrows included, work as usual.
                if (e.Key != Key.Back) return;
                e.Handled = true;
                FocusBox(_flow.EraseCode(box));
            };
            DataObject.AddPastingHandler(input, async (_, e) =>
            {
                // The paste never reaches the box; Unicode text goes to the flow from this box on,
                // and any other clipboard data is dropped.
                e.CancelCommand();
                if (e.DataObject.GetData(DataFormats.UnicodeText) is string text)
                    FocusBox(await _flow.EnterCode(box, text));
            });
            // Trim shows an entry that is whitespace as an empty box.
            _refresh.Add(() => input.Text = _flow.CodeBoxes[box].ToString().Trim());
            row.Children.Add(input);
        }
        // Builds with focus on the box the flow wants, for example the first empty one after going
        // back to this page.
        FocusLater(_codeBoxes[_flow.CodeFocus]);
        Add(row);

        Add(Small(OnboardingTexts.SpamHint));
        var resend = Link(OnboardingTexts.Resend, async (_, _) => { await _flow.Resend(); FocusBox(_flow.CodeFocus); });
        _refresh.Add(() =>
        {
            // The countdown timer redraws every second, so this text counts down until
            // ResendSecondsLeft reaches zero and the plain resend text returns.
            resend.Content = _flow.ResendSecondsLeft > 0
                ? OnboardingTexts.ResendIn(_flow.ResendSecondsLeft)
                : OnboardingTexts.Resend;
            resend.IsEnabled = _flow.CanResend;
        });
        Add(resend);
    }

    private void BuildHousehold()
    {
        Add(Heading(Onboarding.HouseholdQuestion));
        Add(Lead(OnboardingTexts.HouseholdHint));
        foreach (var species in PetKinds.All)
        {
            var box = new CheckBox { Content = PetKinds.Label(species) };
            // Click rather than Checked: Click is raised only by the user, so the refresh setting
            // IsChecked never sends a toggle back to the flow.
            box.Click += (_, _) => _flow.ToggleKind(species, box.IsChecked == true);
            _refresh.Add(() =>
            {
                box.IsChecked = _flow.State.Household.Has(species);
                box.IsEnabled = !_flow.Busy;
            });
            Add(box);
        }
    }

    private void BuildPets()
    {
        Add(Heading(Onboarding.PetsQuestion));
        Add(Lead(OnboardingTexts.PetsHint));
        if (_flow.ExistingPets.Count > 0)
            Add(Small(OnboardingTexts.AlreadyHere + ": " + string.Join(", ", _flow.ExistingPets)));

        // PageKey includes whether Samples is null, so the page is built again with its tiles once
        // the samples arrive.
        if (_flow.Samples is null) Add(Small(OnboardingTexts.Loading));
        // One tile a sample: the pet above its box. SpriteView draws a whole frame, 96 units high.
        var tiles = new WrapPanel();
        foreach (var sample in _flow.SamplesForHousehold)
        {
            var tile = new StackPanel { Width = 140, Margin = new Thickness(0, 0, 8, 8) };
            SpriteView? sprite = null;
            if (sample.Profile is not null)
                tile.Children.Add(sprite = new SpriteView(_sprites, sample.Profile, 96) { Animate = Stage.Animate });
            var box = new CheckBox { Content = sample.Name, ToolTip = sample.About, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            box.Click += (_, _) =>
            {
                _flow.Toggle(sample.Key, box.IsChecked == true);
                // The sprite only cheers when a box is ticked, and only for samples that have a
                // profile.
                if (box.IsChecked == true) sprite?.Cheer();
            };
            _refresh.Add(() =>
            {
                box.IsChecked = _flow.State.Chosen.Contains(sample.Key);
                box.IsEnabled = !_flow.Busy;
            });
            tile.Children.Add(box);
            tiles.Children.Add(tile);
        }
        Add(tiles);

        foreach (var species in _flow.OwnSpecies)
        {
            // Only "hund" gets the dog label; any other species gets the cat label.
            var own = new CheckBox { Content = species == "hund" ? Onboarding.OwnDog : Onboarding.OwnCat };
            own.Click += (_, _) => _flow.ToggleOwn(species, own.IsChecked == true);
            var name = new TextBox { Margin = new Thickness(24, 0, 0, 10) };
            AutomationProperties.SetName(name, OnboardingTexts.OwnName);
            name.TextChanged += (_, _) =>
            {
                // Skipping equal text keeps the write-back from the refresh from being sent to the
                // flow again.
                if (name.Text != _flow.OwnName(species)) _flow.SetOwnName(species, name.Text);
            };
            _refresh.Add(() =>
            {
                own.IsChecked = _flow.OwnChosen(species);
                own.IsEnabled = name.IsEnabled = !_flow.Busy;
                name.Visibility = Shown(_flow.OwnChosen(species));
                // Writing only when the text differs keeps the caret where it is while the user
                // types.
                if (name.Text != _flow.OwnName(species)) name.Text = _flow.OwnName(species);
            });
            Add(own);
            Add(name);
        }

        var moving = Lead("");
        moving.FontWeight = FontWeights.SemiBold;
        _refresh.Add(() =>
        {
            // Filled on every render; the line collapses while the flow has no text for it.
            moving.Text = _flow.MovingInText ?? "";
            moving.Visibility = Shown(_flow.MovingInText is not null);
        });
        Add(moving);

        var tip = Small(OnboardingTexts.TipTitle);
        tip.FontWeight = FontWeights.SemiBold;
        tip.Margin = new Thickness(0, 8, 0, 2);
        Add(tip);
        Add(Small(OnboardingTexts.TipText));
    }

    private void BuildAutostart()
    {
        Add(Heading(Onboarding.AutostartQuestion));
        Add(Lead(Onboarding.AutostartLater));
        // Where the program cannot switch it itself, Windows' own page for startup apps does.
        if (!_flow.CanSwitchAutostart)
            Add(Link(OnboardingTexts.AutostartSettings, (_, _) => UI.Autostart.OpenWindowsSettings()));
    }

    // ---- What the buttons do ----

    /// <summary>On the autostart page the primary button answers yes; everywhere else it goes on.</summary>
    private Task Primary() =>
        _flow.Page == OnboardingPage.Autostart && _flow.CanSwitchAutostart && _flow.Message is null
            ? _flow.AnswerAutostart(true)
            : _flow.Next();

    /// <summary>
    /// The window closes once the pets are through the flap; without animation the stage never
    /// says so, and the window closes at once.
    /// </summary>
    private void OnCompleted()
    {
        // Without animation the stage never reports its farewell, so the window closes at once;
        // otherwise DoneFinished closes it later.
        if (!Stage.Animate || _stageDone) CloseDone();
    }

    private void CloseDone()
    {
        // A render-only window stays open for its picture, and one that is already closed is not
        // closed again.
        if (!_renderOnly && !_closed) Close();
    }

    /// <summary>
    /// Who stands on the stage: the sample family on the tour and at sign-in, the household's
    /// kinds, the pets moving in, then the pets that live here.
    /// </summary>
    private IReadOnlyList<CatProfile> Cast()
    {
        // Default cats first, then default dogs; this order is the order on the stage.
        var family = CatProfile.Defaults.Concat(CatProfile.DefaultDogs);
        // A dog profile stays when the household has "hund", and a cat profile when it has
        // "katze".
        var household = family.Where(p => _flow.State.Household.Has(p.IsDog ? "hund" : "katze")).ToList();
        // On the pets page the saved cats come first, then the chosen samples. DistinctBy keeps
        // the first profile for each Id, so a sample sharing Id 3 with a saved cat shows once, as
        // the saved one. After the pets page, an empty household falls back to the default figures
        // of its kinds.
        return _flow.Page switch
        {
            <= OnboardingPage.Code => family.ToList(),
            OnboardingPage.Household => household,
            OnboardingPage.Pets => _settings.Cats
                .Concat(_flow.SamplesForHousehold
                    .Where(s => s.Profile is not null && _flow.State.Chosen.Contains(s.Key))
                    .Select(s => s.Profile))
                .DistinctBy(p => p.Id).ToList(),
            _ => _settings.Cats.Count > 0 ? _settings.Cats : household,
        };
    }

    private void FocusBox(int box)
    {
        // Ignores requests off the code page and indexes past the last box; a negative index is
        // not checked.
        if (_flow.Page != OnboardingPage.Code || box >= _codeBoxes.Length) return;
        _codeBoxes[box].Focus();
        _codeBoxes[box].SelectAll();
    }

    private void FocusLater(UIElement element)
    {
        // Skipped in render-only mode, so taking a picture never moves the focus.
        if (!_renderOnly) element.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => element.Focus());
    }

    // ---- Small pieces ----

    private void Add(UIElement element) => _page.Children.Add(element);

    /// <summary>
    /// Throws when the key is not in the merged styles.
    /// </summary>
    private Style StyleOf(string key) => (Style)FindResource(key);

    private TextBlock Heading(string text) => new() { Text = text, Style = StyleOf("Tf.Title") };
    private TextBlock Lead(string text) => new() { Text = text, Style = StyleOf("Tf.Lead") };
    private TextBlock Small(string text) => new() { Text = text, Style = StyleOf("Tf.Small") };

    private Button Link(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Style = StyleOf("Tf.Link") };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Collapsed, not Hidden, so a control that is not shown leaves no gap.
    /// </summary>
    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
}
