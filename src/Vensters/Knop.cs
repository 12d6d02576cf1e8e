/*
 * Flat buttons, text fields and check boxes in the palette's colours. A Knop is plain, accented
 * (the main choice) or dangerous (red), and can carry an icon glyph instead of text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Connect;

public class Knop : Button
{
    bool _accent, _gevaar;
    string _pictogram = "";

    public Knop()
    {
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Kleuren();
    }

    public bool Accent { get => _accent; set { _accent = value; Kleuren(); } }
    public bool Gevaar { get => _gevaar; set { _gevaar = value; Kleuren(); } }

    /// <summary>Een teken uit het pictogramlettertype in plaats van tekst.</summary>
    public string Pictogram
    {
        get => _pictogram;
        set
        {
            _pictogram = value;
            Text = value;
            Font = new Font(Stijl.Pictogrammen, 10f);
        }
    }

    void Kleuren()
    {
        var palet = Theme.Palet;
        BackColor = _gevaar ? palet.Error : _accent ? palet.Accent : palet.Raised;
        ForeColor = _gevaar || _accent ? (palet.Dark ? Color.Black : Color.White) : palet.Text;
        FlatAppearance.BorderSize = _gevaar || _accent ? 0 : 1;
        FlatAppearance.BorderColor = palet.Border;
        FlatAppearance.MouseOverBackColor = _gevaar || _accent ? ControlPaint.Light(BackColor) : palet.Hover;
        FlatAppearance.MouseDownBackColor = _gevaar || _accent ? ControlPaint.Dark(BackColor, 0.05f) : palet.Pressed;
    }

    /// <summary>De tekst met 16 eenheden ruimte aan weerszijden.</summary>
    public int PassendeBreedte() => TextRenderer.MeasureText(Text, Font).Width + Dpi.Schaal(32);

    /// <summary>Zoals een klik met de muis, als de knop het mag.</summary>
    public void KlikVanuitCode()
    {
        if (Enabled && Visible) OnClick(EventArgs.Empty);
    }
}

/// <summary>Een tekstvak met een rand eromheen; de rand is de rand, Invoer het vak erin.</summary>
public class Veld : Panel
{
    readonly int _rand;
    public readonly TextBox Invoer = new() { BorderStyle = BorderStyle.None };

    public Veld(int rand)
    {
        _rand = rand;
        BackColor = Invoer.BackColor = Theme.Palet.Surface;
        Invoer.ForeColor = Theme.Palet.Text;
        Controls.Add(Invoer);
        Click += (_, _) => Invoer.Focus();
        Invoer.GotFocus += (_, _) => Invalidate();
        Invoer.LostFocus += (_, _) => Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int rand = Dpi.Schaal(_rand);
        Invoer.SetBounds(rand, (Height - Invoer.Height) / 2, Math.Max(1, Width - 2 * rand), Invoer.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Invoer.Focused ? Theme.Palet.Accent : Theme.Palet.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

public class Vinkvak : CheckBox
{
    public Vinkvak()
    {
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Palet.Window;
        FlatAppearance.BorderColor = Theme.Palet.Border;
    }
}
