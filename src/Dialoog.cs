/*
 * Builds and runs modal input windows: helper methods append captioned fields, choice boxes, check
 * boxes, text and an error line to a top-down column, in the order they are called. A
 * right-to-left button row sits below that column, and Herschik sizes the window from both panels'
 * preferred sizes. Opmaak, which ends in Herschik, runs again on Load, on Shown and after a DPI
 * change. OK runs an optional async check: a null result closes the window with OK, and a text
 * keeps it open and shows the error. Vraag reuses this frame for question and notice windows that
 * return the index of the clicked button. Regel is a plain data holder for popup-menu lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Connect.Stijl;

namespace Connect;

/// <summary>
/// Basis voor elk invoervenster. Opbouw steunt op Windows Forms — die
/// verstaat DPI zelf en schaalt de lettertypen mee.
/// </summary>
public class Dialoog : Form
{
    /// <summary>
    /// The column every builder helper appends to; its preferred size decides the window's width
    /// and height in Herschik.
    /// </summary>
    protected readonly FlowLayoutPanel Rooster = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Achter,
    };
    protected readonly Knop Ok = new() { Text = "OK", Accent = true };
    protected readonly Knop Annuleer = new() { Text = "Annuleren" };
    /// <summary>
    /// With RightToLeft flow the first control added sits at the right edge, so Annuleer (added
    /// first) ends up rightmost and Ok to its left.
    /// </summary>
    readonly FlowLayoutPanel _knoppen = new()
        { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Achter };
    /// <summary>
    /// When set, Enter clicks this button instead of Ok.
    /// </summary>
    protected Knop? EnterKnop;

    /// <summary>
    /// Content width in logical units; Breed converts it to device pixels, so 340 becomes 510 at
    /// 150% scaling.
    /// </summary>
    protected virtual int BreedteInhoud => 340;
    protected int Breed => LogicalToDeviceUnits(BreedteInhoud);
    // Wat onderaan in de rij kan — knoppen die de dialoog zelf toevoegt.
    protected FlowLayoutPanel Knoppenrij => _knoppen;

    /// Wat met OK mee gebeurt voordat het venster sluit — bijvoorbeeld de
    /// relay aanroepen. Geeft die een tekst terug, dan blijft het venster
    /// open en staat die tekst in de foutregel.
    protected Func<Task<string?>>? Controle;
    /// <summary>
    /// Stays null until Foutregel is called, and ToonFout then falls back to a separate notice
    /// window.
    /// </summary>
    Label? _fout;
    /// <summary>
    /// The height the window has grown for the error line, so a later error grows it only by the
    /// difference.
    /// </summary>
    int _foutHoogte;

    public Dialoog(string titel)
    {
        Text = titel;
        Font = Letter(9.75f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;  // elk scherm eigen DPI
        BackColor = Achter;
        ForeColor = Stijl.Tekst;
        // Lets the form's KeyDown see Escape and Enter before the focused control handles them.
        KeyPreview = true;

        // Padding is computed here with the DPI known at construction; Opmaak sets it again once
        // the window is on its real screen.
        Rooster.Padding = new Padding(LogicalToDeviceUnits(24), LogicalToDeviceUnits(20),
                                      LogicalToDeviceUnits(24), 0);
        _knoppen.Padding = Padding.Empty;
        _knoppen.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _knoppen.Controls.Add(Annuleer);
        _knoppen.Controls.Add(Ok);
        Controls.Add(_knoppen);
        Controls.Add(Rooster);

        Ok.Click += OkGeklikt;
        Annuleer.Click += AnnuleerGeklikt;
        KeyDown += ToetsIngedrukt;

        // Load, Shown and DpiChanged all lead to Opmaak, so button sizes and padding are reapplied
        // at each of these moments.
        Load += Geladen;
        Shown += Getoond;
        DpiChanged += DpiGewijzigd;
    }

    /// Pas breedte en randen aan na een schermwissel. De systeemstijl schaalt
    /// de knoppen nooit mee, dus doen we dat zelf.
    protected virtual void Opmaak()
    {
        // DpiGewijzigd posts Opmaak with BeginInvoke, so it can arrive after the window has been
        // closed and disposed.
        if (IsDisposed) return;
        foreach (Knop knop in _knoppen.Controls.OfType<Knop>())
        {
            // Each button takes the larger of 96 logical units and its PassendeBreedte, at a fixed
            // height of 36 logical units.
            knop.Size = new Size(Math.Max(LogicalToDeviceUnits(96), knop.PassendeBreedte()),
                                 LogicalToDeviceUnits(36));
            knop.Margin = new Padding(LogicalToDeviceUnits(8), 0, 0, 0);
        }
        Rooster.Padding = new Padding(LogicalToDeviceUnits(24), LogicalToDeviceUnits(20),
                                      LogicalToDeviceUnits(24), 0);
        // Must come last, because it reads the preferred sizes that the resized buttons and new
        // padding produce.
        Herschik();
    }

    /// <summary>
    /// Example at 96 DPI: with a 388×200 column and a 200×36 button row, breed = max(388, 340+48) =
    /// 388, the client height is 200+8+36+24 = 268, and the row is placed at x = 388−24−200 = 164,
    /// y = 208.
    /// </summary>
    protected void Herschik()
    {
        int marge = LogicalToDeviceUnits(24);
        Rooster.Location = Point.Empty;
        Size inhoud = Rooster.PreferredSize;
        Size knoppen = _knoppen.PreferredSize;
        int breed = Math.Max(inhoud.Width, Breed + 2 * marge);
        ClientSize = new Size(breed, inhoud.Height + LogicalToDeviceUnits(8) + knoppen.Height + marge);
        _knoppen.Location = new Point(breed - marge - knoppen.Width, inhoud.Height + LogicalToDeviceUnits(8));
    }

    /// Twee invoervelden op één rij: het tweede krijgt breedTwee, het eerste
    /// de rest van de breedte. Elk veld heeft zijn label erboven.
    protected (TextBox, TextBox) Paar(
        string labelEen, string waardeEen, string labelTwee, string waardeTwee, int breedTwee,
        bool geheimTwee = false, Control? houder = null)
    {
        // houder lets the pair go into another container; without it, the pair is added to Rooster.
        Control.ControlCollection doel = houder?.Controls ?? Rooster.Controls;
        int afstand = LogicalToDeviceUnits(8);
        int twee = LogicalToDeviceUnits(breedTwee);
        // The first field takes what is left after the second field and the gap, e.g. 340 − 100 −
        // 8 = 232 at 96 DPI.
        int een = Breed - twee - afstand;
        int hoog = LogicalToDeviceUnits(36);

        // The captions are placed by hand inside their own panel, so the second caption starts at
        // x = een + afstand, exactly above the second field.
        Panel labels = new() { Size = new Size(Breed, LogicalToDeviceUnits(22)), BackColor = Achter, Margin = Padding.Empty };
        labels.Controls.Add(new Label { Text = labelEen, AutoSize = true, ForeColor = Sub, Font = Letter(9), Location = Point.Empty });
        labels.Controls.Add(new Label { Text = labelTwee, AutoSize = true, ForeColor = Sub, Font = Letter(9), Location = new Point(een + afstand, 0) });

        Panel vakken = new()
        {
            Size = new Size(Breed, hoog), BackColor = Achter,
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(16)),
        };
        Veld veldEen = new(10) { Bounds = new Rectangle(0, 0, een, hoog) };
        Veld veldTwee = new(10) { Bounds = new Rectangle(een + afstand, 0, twee, hoog) };
        veldEen.Invoer.Text = waardeEen;
        veldTwee.Invoer.Text = waardeTwee;
        veldTwee.Invoer.UseSystemPasswordChar = geheimTwee;
        vakken.Controls.Add(veldEen);
        vakken.Controls.Add(veldTwee);
        doel.Add(labels);
        doel.Add(vakken);
        return (veldEen.Invoer, veldTwee.Invoer);
    }

    /// Tekst bovenaan het venster.
    protected void Tekst(string tekst, bool sub = false)
    {
        // A maximum width with zero height lets the label wrap at Breed and grow downward as far
        // as the text needs.
        Rooster.Controls.Add(new Label
        {
            Text = tekst, AutoSize = true, MaximumSize = new Size(Breed, 0),
            ForeColor = sub ? Sub : Stijl.Tekst,
            Font = Letter(sub ? 9f : 9.75f),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(16)),
        });
    }

    /// <summary>
    /// The small grey caption that Invoer and Keuze put above their field.
    /// </summary>
    Label Kop(string tekst) => new()
    {
        Text = tekst, AutoSize = true, ForeColor = Sub, Font = Letter(9),
        Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6)),
    };

    /// <summary>
    /// Returns the inner TextBox, so the caller can read its Text after the window closes.
    /// </summary>
    protected TextBox Invoer(string label, string waarde = "", bool geheim = false)
    {
        Rooster.Controls.Add(Kop(label));
        Veld veld = new(10)
        {
            Size = new Size(Breed, LogicalToDeviceUnits(36)),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(16)),
        };
        veld.Invoer.Text = waarde;
        veld.Invoer.UseSystemPasswordChar = geheim;
        Rooster.Controls.Add(veld);
        return veld.Invoer;
    }

    /// Vakje plus pijltje. vrij: de opties zijn een voorstel, niet het enige.
    protected TextBox Keuze(string label, IEnumerable<string> opties, string waarde, bool vrij)
    {
        Rooster.Controls.Add(Kop(label));
        Panel rij = new()
        {
            Size = new Size(Breed, LogicalToDeviceUnits(36)),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(16)), BackColor = Achter,
        };
        int pijl = LogicalToDeviceUnits(36);
        // Leaves room for the 36-unit arrow button and an 8-unit gap, e.g. 340 − 36 − 8 = 296 at
        // 96 DPI.
        Veld veld = new(10)
        {
            Bounds = new Rectangle(0, 0, Breed - pijl - LogicalToDeviceUnits(8), pijl),
        };
        veld.Invoer.Text = waarde;
        // Without vrij the field is read-only, and only a menu choice can change its text.
        veld.Invoer.ReadOnly = !vrij;
        Knop knop = new()
        {
            Pictogram = "\uE70D",  // "\uE70D" is de pijl naar beneden
            Bounds = new Rectangle(Breed - pijl, 0, pijl, pijl),
        };
        // Eigen tekenaar: de kleuren zet Windows Forms niet uit zichzelf.
        ContextMenuStrip menu = new() { Renderer = new MenuTekenaar() };
        // Each option becomes a menu item that writes exactly that option string into the field.
        foreach (string o in opties)
        {
            ToolStripItem item = menu.Items.Add(o, null,
                (_, _) => veld.Invoer.Text = o);
            item.ForeColor = Stijl.Tekst;
        }
        // Opens the menu just below the field, 2 pixels under its bottom edge.
        knop.Click += (_, _) => menu.Show(veld, new Point(0, veld.Height + 2));
        // For a read-only field, a click on the field itself opens the same menu as the arrow.
        if (!vrij) veld.Invoer.Click += (_, _) => menu.Show(veld, new Point(0, veld.Height + 2));
        rij.Controls.Add(veld);
        rij.Controls.Add(knop);
        Rooster.Controls.Add(rij);
        return veld.Invoer;
    }

    protected CheckBox Vinkje(string tekst, bool aan)
    {
        // Returned as a CheckBox, so the caller reads Checked after the window closes.
        Vinkvak vak = new()
        {
            Text = tekst, Checked = aan, AutoSize = true, ForeColor = Stijl.Tekst,
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(16)),
        };
        Rooster.Controls.Add(vak);
        return vak;
    }

    /// Een melding in een eigen venster, met de titel van deze dialoog.
    protected void Melding(string tekst) => Vraag.Meld(this, Text, tekst, "");

    /// Verborgen regel onder de velden voor de fout die de controle bij OK
    /// teruggeeft.
    protected void Foutregel()
    {
        // Hidden until ToonFout fills it, and it wraps at the content width.
        _fout = new Label
        {
            AutoSize = true, MaximumSize = new Size(Breed, 0), ForeColor = Fout, Font = Letter(9),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(12)), Visible = false,
        };
        Rooster.Controls.Add(_fout);
    }

    /// <summary>
    /// Shows the error inline when Foutregel was called. The window grows to make room for the
    /// label height plus 12 logical units, and every FlowLayoutPanel other than Rooster is moved to
    /// 8 units below the column.
    /// </summary>
    void ToonFout(string tekst)
    {
        if (_fout is null)
        {
            Melding(tekst);
            return;
        }

        _fout.Text = tekst;
        _fout.Visible = true;
        int extra = _fout.PreferredSize.Height + LogicalToDeviceUnits(12);
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + extra - _foutHoogte);
        _foutHoogte = extra;

        foreach (Control andere in Controls)
            if (andere is FlowLayoutPanel rij && rij != Rooster)
                rij.Top = Rooster.Bottom + LogicalToDeviceUnits(8);
    }

    /// <summary>
    /// Both buttons are disabled and OK reads "Bezig..." while the check runs, so a second click
    /// cannot start another check and neither Cancel nor Escape can close the window during it.
    /// AccountFout and RelayFout show their own message; any other exception shows a fixed message
    /// that the relay cannot be reached.
    /// </summary>
    async void OkGeklikt(object? a, EventArgs b)
    {
        if (Controle is null) { DialogResult = DialogResult.OK; return; }
        Ok.Enabled = Annuleer.Enabled = false;
        string tekst = Ok.Text; Ok.Text = "Bezig...";
        string? fout;
        try { fout = await Controle(); }
        catch (Exception e) when (e is Kern.AccountFout or Kern.RelayFout) { fout = e.Message; }
        catch { fout = "De relay is niet bereikbaar. Probeer het zo opnieuw."; }
        Ok.Text = tekst; Ok.Enabled = Annuleer.Enabled = true;
        if (fout is null) DialogResult = DialogResult.OK;
        else ToonFout(fout);
    }
    /// <summary>
    /// Setting DialogResult on a modal form closes it, and ShowDialog returns that value.
    /// </summary>
    void AnnuleerGeklikt(object? a, EventArgs b) => DialogResult = DialogResult.Cancel;
    /// <summary>
    /// Enter is left alone inside a ComboBox. Everywhere else SuppressKeyPress keeps the key from
    /// reaching the focused field, and the Enter button or Ok is clicked instead.
    /// </summary>
    void ToetsIngedrukt(object? a, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { if (Annuleer.Enabled) DialogResult = DialogResult.Cancel; e.Handled = true; }
        else if (e.KeyCode == Keys.Enter && ActiveControl is not ComboBox)
        {
            e.SuppressKeyPress = true;
            (EnterKnop ?? Ok).KlikVanuitCode();
        }
    }
    void Geladen(object? a, EventArgs b)
    {
        // Donkere titelbalk in de kleuren van de stijl.
        Theme.DonkereTitel(this);
        Theme.TitelKleur(this, Achter, Stijl.Tekst);
        Opmaak();
        // Centres on the owner when there is one, otherwise on the screen.
        if (Owner is not null) CenterToParent(); else CenterToScreen();
    }
    void Getoond(object? a, EventArgs b) => Opmaak();
    /// <summary>
    /// Posts Opmaak so that it runs after the DPI-change event has been handled, not inside it.
    /// </summary>
    void DpiGewijzigd(object? a, DpiChangedEventArgs b) => BeginInvoke(new Action(Opmaak));
}

/// Een vraag — sluit als zij hem beantwoordt.
public sealed class Vraag : Dialoog
{
    /// <summary>
    /// When true, Enter cancels the question instead of choosing the first button.
    /// </summary>
    readonly bool _voorzichtig;
    /// <summary>
    /// When set, Stel returns this value without opening a window, and Meld shows nothing.
    /// </summary>
    internal static int? ProefAntwoord;

    /// <summary>
    /// A window with no owner and no active form of the application gets a taskbar entry and
    /// activates itself once shown.
    /// </summary>
    DialogResult Open(IWin32Window? eigenaar)
    {
        // Zonder eigenaar en zonder actief venster: zelf in de taakbalk en naar voren.
        if (eigenaar is null && ActiveForm is null)
        {
            ShowInTaskbar = true;
            Shown += (_, _) => Activate();
        }
        return ShowDialog(eigenaar);
    }

    /// <summary>
    /// Remains −1 when the window closes through Cancel or Escape.
    /// </summary>
    int _keuze = -1;
    // Geen aparte soort venster. Zelfde venster, maar gevaar knalrood en
    // enter wijst de veilige kant aan.
    Vraag(string titel, string tekst, string sub,
          bool gevaar, bool voorzichtig, string[] knoppen) : base(titel)
    {
        int breed = LogicalToDeviceUnits(440);
        Rooster.Controls.Add(new Label
        {
            Text = tekst,
            // Zonder dit wordt een "&" in de tekst als sneltoets gelezen.
            UseMnemonic = false,
            AutoSize = true, MaximumSize = new Size(breed, 0), MinimumSize = new Size(breed, 0),
            Font = Letter(10.5f, true),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(12)),
        });
        if (sub != "")
            Rooster.Controls.Add(new Label
            {
                Text = sub,
                UseMnemonic = false,
                AutoSize = true, MaximumSize = new Size(breed, 0), ForeColor = Sub,
                Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(16)),
            });

        // The first choice reuses the inherited Ok. Controle is never set here, so the base
        // handler closes with OK and this handler records 0 on the same click.
        Ok.Text = knoppen[0]; Ok.Gevaar = gevaar;
        Ok.Click += (_, _) => _keuze = 0;
        List<Knop> rest = [];
        // Buttons from index 1 on close the window with OK and record their own index.
        for (int i = 1; i < knoppen.Length; i++)
        {
            int nr = i;
            Knop knop = new() { Text = knoppen[i] };
            knop.Click += (_, _) => { _keuze = nr; DialogResult = DialogResult.OK; };
            rest.Add(knop);
            Knoppenrij.Controls.Add(knop);
        }
        // De rij loopt van rechts naar links: Annuleren komt rechts, OK
        // links, en de andere knoppen in hun volgorde daartussen.
        Knoppenrij.Controls.SetChildIndex(Annuleer, 0);
        // Example with choices A, B, C, D: the controls start as Annuleer, Ok, B, C, D and end as
        // Annuleer, D, C, B, Ok. Read left to right on screen, that is Ok B C D Annuleren.
        int volgende = rest.Count - 1;
        for (int i = 1; volgende >= 0; i++, volgende--)
            Knoppenrij.Controls.SetChildIndex(rest[volgende], i);
        Load += (_, _) => { if (Owner is not null) CenterToParent(); };
        _voorzichtig = voorzichtig;
    }

    protected override void Opmaak()
    {
        // De labels volgen de breedte na een DPI-wissel.
        if (IsDisposed) return;
        // Only the main question label has a MinimumSize, so only that label keeps its fixed
        // width; the sub-label only gets its wrap width.
        int breed = LogicalToDeviceUnits(440);
        foreach (Label label in Rooster.Controls.OfType<Label>())
        {
            label.MaximumSize = new Size(breed, 0);
            if (label.MinimumSize.Width > 0) label.MinimumSize = new Size(breed, 0);
        }
        // The base sizes the buttons first, so the button row's preferred width is up to date when
        // it is compared below.
        base.Opmaak();
        // Is de knoppenrij breder dan de tekst, dan volgt het eerste label
        // die breedte.
        if (Knoppenrij.PreferredSize.Width > breed)
        {
            // Controls[0] is the question label that the constructor added first.
            Control bovenste = Rooster.Controls[0];
            bovenste.MinimumSize = new Size(Knoppenrij.PreferredSize.Width, 0);
            bovenste.MaximumSize = new Size(Knoppenrij.PreferredSize.Width, 0);
            Herschik();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks Enter as handled, so the Enter handling in ToetsIngedrukt does not
        // click a button.
        if (_voorzichtig && keyData == Keys.Enter) { DialogResult = DialogResult.Cancel; return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// 0 is de eerste knop, de andere volgen op hun plaats. -1 als het
    /// venster zonder keuze sluit.
    public static int Stel(IWin32Window? eigenaar, string titel, string tekst, string sub,
                           string[] knoppen, bool gevaar = false, bool voorzichtig = false)
    {
        if (ProefAntwoord is int vooraf) return vooraf;
        using Vraag dialoog = new(titel, tekst, sub, gevaar, voorzichtig, knoppen);
        // Any close other than OK, such as Cancel or Escape, returns −1 whatever _keuze holds.
        return dialoog.Open(eigenaar) == DialogResult.OK ? dialoog._keuze : -1;
    }

    public static void Meld(IWin32Window? eigenaar, string titel, string tekst, string sub)
    {
        // Meld has no result, so under ProefAntwoord it simply returns.
        if (ProefAntwoord is not null) return;
        using Vraag dialoog = new(titel, tekst, sub, false, false, ["Sluiten"]) { Annuleer = { Visible = false } };
        dialoog.Open(eigenaar);
    }

    /// Bevestiging met één knop; true als die gekozen is.
    public static bool Zeker(IWin32Window? eigenaar, string titel, string tekst, string sub, string knop,
                             bool gevaar = false, bool voorzichtig = false)
        => Stel(eigenaar, titel, tekst, sub, new[] { knop }, gevaar, voorzichtig) == 0;

    // Vensters voor de proeven, zonder ze te openen.
    internal static Form MeldVoorProef(string titel, string tekst, string sub)
        => new Vraag(titel, tekst, sub, false, false, ["Sluiten"]) { Annuleer = { Visible = false } };
    /// <summary>
    /// Builds the same window as Stel without opening it or applying ProefAntwoord; the caller owns
    /// and disposes the form.
    /// </summary>
    internal static Form VoorProef(string titel, string tekst, string sub, string[] knoppen, bool gevaar)
        => new Vraag(titel, tekst, sub, gevaar, false, knoppen);
}

/// Een regel in een pop-up-menu.
public sealed class Regel
{
    /// <summary>
    /// Plain fields that Item and Lijn fill; nothing here reads them.
    /// </summary>
    public string Tekst = ""; public string Pictogram = ""; public string Toets = "";
    public Action? Actie;
    /// Regels die onder dit item hangen.
    public Func<IEnumerable<Regel>>? Onder;
    /// Een scheidingslijn in plaats van een regel.
    public bool Scheiding; public bool Uit, Vink, Gevaar;
    /// Blijft het menu openstaan als hij deze regel aankruist.
    public Func<bool>? Blijf;
    /// Een scheidingslijn als regel.
    public static Regel Lijn => new() { Scheiding = true };
    /// <summary>
    /// Fills only the text, icon, action and shortcut; Onder, Blijf and the flags keep their
    /// defaults.
    /// </summary>
    public static Regel Item(string tekst, string pictogram, Action actie, string toets = "")
        => new() { Tekst = tekst, Pictogram = pictogram, Actie = actie, Toets = toets };
}
