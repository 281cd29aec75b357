using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Tierfamilie.UI;

/// <summary>
/// The small building blocks of the program's WinForms windows: columns, rows, texts, hints,
/// switches and buttons, the DPI scaling of controls added late, and opening links and folders.
/// Sizes are given at 96 dpi, the design DPI of every form.
/// </summary>
internal static class Ui
{
    /// <summary>A scrolling column that fills its place; the page content goes into it.</summary>
    public static FlowLayoutPanel Column() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Dock = DockStyle.Fill,
        Padding = new(12),
    };

    /// <summary>Controls side by side, as wide as they need.</summary>
    public static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new(0),
        };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>A text that wraps at w; big is a bold heading with some room above it.</summary>
    public static Label Text(string text, bool big = false, int w = 520)
    {
        var label = new Label { Text = text, AutoSize = true, MaximumSize = new(w, 0), Margin = new(3, big ? 12 : 3, 3, 3) };
        if (big) label.Font = Heading;
        return label;
    }

    /// <summary>One font for every heading; a label does not dispose a font it was given.</summary>
    static readonly Font Heading = new(SystemFonts.MessageBoxFont!.FontFamily, 11, FontStyle.Bold);

    /// <summary>A grey text that explains what stands above it.</summary>
    public static Label Hint(string text, int w) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new(w, 0),
        ForeColor = SystemColors.GrayText,
        Margin = new(3, 2, 3, 6),
    };

    /// <summary>A switch; the change goes straight to set.</summary>
    public static CheckBox Check(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true };
        // Attached after Checked is set, so building the page writes nothing.
        box.CheckedChanged += (_, _) => set(box.Checked);
        return box;
    }

    public static Button Button(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true, Padding = new(6, 1, 6, 1) };
        button.Click += click;
        return button;
    }

    /// <summary>The forms that have done their own scaling; from then on ScaleAdded scales what is added.</summary>
    static readonly ConditionalWeakTable<Form, object> Sized = [];
    /// <summary>Controls ScaleAdded has already scaled, so a second call leaves them alone.</summary>
    static readonly ConditionalWeakTable<Control, object> Scaled = [];

    /// <summary>Called once the form is shown: WinForms has scaled what it held from 96 dpi.</summary>
    public static void MarkSized(Form form) => Sized.AddOrUpdate(form, form);

    /// <summary>
    /// Scales the children added to parent after its form was shown, which WinForms leaves at
    /// their 96-dpi sizes. Before the form is shown it scales them itself, so nothing happens here.
    /// </summary>
    public static void ScaleAdded(Control parent)
    {
        if (parent.FindForm() is not { } form || !Sized.TryGetValue(form, out _)) return;
        var factor = form.DeviceDpi / 96f;
        foreach (Control child in parent.Controls)
        {
            if (Scaled.TryGetValue(child, out _)) continue;
            Scaled.Add(child, child);
            if (factor != 1f) child.Scale(new SizeF(factor, factor));
        }
    }

    /// <summary>Opens a link or a Windows address (ms-settings:) with what the shell has for it.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    /// <summary>Shows a folder in Explorer: the shell opens a folder path there.</summary>
    public static void OpenFolder(string folder) => Open(folder);
}
