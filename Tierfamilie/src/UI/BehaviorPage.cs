/*
 * Builds the behaviour settings page as one column of controls bound directly to an AppSettings
 * instance. Each control writes its new value into the settings object and then calls Changed on
 * it, so edits take effect without a save step. Sliders keep integer positions that are scaled to
 * and from the double settings. The style lists come from PropVariants. The Windows section asks
 * Autostart whether the Run entry can be switched, and otherwise shows a link to the Windows
 * startup settings.
 */
using Tierfamilie.Core.Engine;
using Tierfamilie.Core.Model;

namespace Tierfamilie.UI;

/// <summary>
/// "What are my animals allowed to do?" The behaviour settings of the app.
/// </summary>
internal sealed class BehaviorPage : UserControl
{
    public BehaviorPage(AppSettings s, PropVariants variants)
    {
        Dock = DockStyle.Fill;
        var col = Ui.Column();

        col.Controls.Add(Ui.Text("Größe", big: true, w: 520));
        // Slider position is twice the scale, so 2..12 means 1.0 to 6.0 in half steps; a stored
        // 2.3 rounds to position 5, while the label still shows "2.3×" until the slider moves.
        var scale = new TrackBar { Minimum = 2, Maximum = 12, Value = (int)Math.Clamp(Math.Round(s.Scale * 2), 2, 12), TickFrequency = 1, Width = 280 };
        var scaleLabel = Ui.Hint(ScaleText(s.Scale), 520);
        scale.ValueChanged += (_, _) => { s.Scale = scale.Value / 2.0; scaleLabel.Text = ScaleText(s.Scale); s.Changed(); };
        col.Controls.Add(Ui.Row(scale, scaleLabel));

        col.Controls.Add(Ui.Text("Tempo", big: true, w: 520));
        // Speed is kept in tenths: positions 3..30 mean 0.3 to 3.0. Clamping only affects the
        // slider's position; the stored value changes only once the slider is moved.
        var speed = new TrackBar { Minimum = 3, Maximum = 30, Value = (int)Math.Clamp(Math.Round(s.Speed * 10), 3, 30), TickFrequency = 3, Width = 280 };
        var speedLabel = Ui.Hint(SpeedText(s.Speed), 520);
        speed.ValueChanged += (_, _) => { s.Speed = speed.Value / 10.0; speedLabel.Text = SpeedText(s.Speed); s.Changed(); };
        col.Controls.Add(Ui.Row(speed, speedLabel));

        col.Controls.Add(Ui.Text("Die Katzen dürfen …", big: true, w: 520));
        col.Controls.Add(Ui.Check("auf Fenster klettern und springen", s.AllowClimbing, v => { s.AllowClimbing = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("sich hinter Fenstern verstecken", s.AllowHiding, v => { s.AllowHiding = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("den Mauszeiger jagen", s.ChaseMouse, v => { s.ChaseMouse = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("nachts mehr schlafen", s.NightSleep, v => { s.NightSleep = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("Hunger bekommen", s.Hunger, v => { s.Hunger = v; s.Changed(); }));

        col.Controls.Add(Ui.Text("Auf dem Boden stehen …", big: true, w: 520));
        col.Controls.Add(Ui.Check("Katzennapf aufstellen", s.CatBowl, v => { s.CatBowl = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("Hundenapf aufstellen", s.DogBowl, v => { s.DogBowl = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("Futterautomat (füllt einen leeren Napf nach einer Weile von selbst)", s.AutoBowl, v => { s.AutoBowl = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("Trinkbrunnen", s.Fountain, v => { s.Fountain = v; s.Changed(); }));
        col.Controls.Add(Ui.Check("Katzenklo", s.LitterBox, v => { s.LitterBox = v; s.Changed(); }));
        col.Controls.Add(Ui.Hint("Näpfe, Brunnen und Klo kannst du mit der Maus verschieben, auch auf Titelleisten. Klick auf einen Napf füllt ihn auf, Rechtsklick zeigt mehr.", 520));

        col.Controls.Add(Ui.Text("Näpfe und Brunnen", big: true, w: 520));
        col.Controls.Add(StyleChoice("Katzennapf", variants.CatBowl, s.CatBowlStyle, id => { s.CatBowlStyle = id; s.Changed(); }));
        col.Controls.Add(StyleChoice("Hundenapf", variants.DogBowl, s.DogBowlStyle, id => { s.DogBowlStyle = id; s.Changed(); }));
        col.Controls.Add(StyleChoice("Trinkbrunnen", variants.Fountain, s.FountainStyle, id => { s.FountainStyle = id; s.Changed(); }));
        col.Controls.Add(Ui.Hint("Der Katzennapf steht, sobald eine Katze bei dir wohnt. Der Hundenapf steht, sobald ein Hund bei dir wohnt. Gilt nur für dieses Gerät. Auf deinen anderen Geräten kannst du andere Näpfe aufstellen.", 520));

        col.Controls.Add(Ui.Text("Windows", big: true, w: 520));
        if (Autostart.CanSwitch)
        {
            // Set's result is not used here, so the box keeps whatever state was clicked.
            col.Controls.Add(Ui.Check("Mit Windows starten", Autostart.Enabled, v => Autostart.Set(v)));
            col.Controls.Add(Ui.Hint("Nach jedem Neustart sind deine Tiere gleich wieder da. Gilt nur für diesen Rechner.", 520));
        }
        else
        {
            // Inside the Store package CanSwitch is false, so a link to the Windows startup
            // settings takes the place of the checkbox.
            var link = new LinkLabel { Text = "Mit Windows starten: in den Windows-Einstellungen unter Apps → Autostart", AutoSize = true };
            link.LinkClicked += (_, _) => Autostart.OpenWindowsSettings();
            col.Controls.Add(link);
        }

        Controls.Add(col);
    }

    /// <summary>
    /// Items are added in list order, so a selected index maps straight back to list[index].Id. An
    /// unknown chosen id gives FindIndex -1, which Math.Max turns into the first entry.
    /// </summary>
    static Control StyleChoice(string title, IReadOnlyList<PropVariant> list, string chosen, Action<string> set)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, AccessibleName = title };
        foreach (var v in list) box.Items.Add(v.Title);
        box.SelectedIndex = Math.Max(0, list.ToList().FindIndex(v => v.Id == chosen));
        // The handler is attached after the starting index is set, so showing the current choice
        // does not call set or Changed.
        box.SelectedIndexChanged += (_, _) => { if (box.SelectedIndex >= 0) set(list[box.SelectedIndex].Id); };
        var label = new Label { Text = title, AutoSize = true, Width = 110, Margin = new Padding(3, 7, 8, 3) };
        return Ui.Row(label, box);
    }

    /// <summary>
    /// "0.#" shows at most one decimal: 2.5 gives "2.5×", 3.0 gives "3×".
    /// </summary>
    static string ScaleText(double v) => $"{v:0.#}×";
    /// <summary>
    /// Both 0.8 and 1.3 count as "normal"; slider position 7 (0.7) shows "gemütlich".
    /// </summary>
    static string SpeedText(double v) => v < 0.8 ? "gemütlich" : v > 1.3 ? "flott" : "normal";
}
