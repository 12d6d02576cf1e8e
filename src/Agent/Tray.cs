/*
 * Runs the tray icon for the Connect service and also serves as the elevated entry points for
 * changing the password, updating and pausing. The tray reads status through StatusPipe and falls
 * back to the registry ID when the pipe gives nothing. It draws that status into a custom
 * Menupaneel. Actions that need admin rights relaunch this exe with runas and a command word,
 * which leads to WachtwoordVenster, BijwerkenVenster or Pauzeer. A 15-second timer refreshes the
 * tooltip, checks for updates and restarts the tray when the exe on disk changes. The --plaatje
 * option renders the menu or a dialog off screen into an image file instead of running
 * interactively.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Connect.Host;
using Connect.Kern;

namespace Connect.Agent;

// Pictogram in het systeemvak met een menu waarmee ook een klant zijn ID kan
// kopiëren. Acties die beheerrechten vragen (bijwerken, wachtwoord, pauzeren)
// starten deze exe opnieuw als beheerder.
internal sealed record TrayStatus(string Id, bool Dienst, bool Verbonden, string Versie, bool Pq,
	string Naam, string Nieuw) {
	/// <summary>
	/// Builds a status snapshot by asking StatusPipe.Lees with a limit of 800, and checks the
	/// service separately. The nieuw value is passed through unchanged so the menu can offer a
	/// known update.
	/// </summary>
	public static TrayStatus Haal(string nieuw) {
		var o = StatusPipe.Lees(800);
		var dienstLoopt = DienstLoopt();
		if (o is null) {
			// Geen status via de pipe: alleen de ID uit het register
			string id = "";
			try {
				// A missing key or a registry error leaves the ID empty, and the menu then shows
				// "Nog geen ID" and drops the copy row.
				id = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Connect")?.GetValue("Id") as string ?? "";
			} catch { }

			// Without pipe data, Verbonden is false and Versie is empty, so Regel reports a
			// running but silent service when the service is up.
			return new TrayStatus(id, dienstLoopt, false, "", false, "", nieuw);
		}

		// Fields missing from the JSON default to an empty string or false.
		return new TrayStatus((string?)o["id"] ?? "", dienstLoopt,
			o["verbonden"]?.GetValue<bool>() ?? false, (string?)o["versie"] ?? "",
			o["pq"]?.GetValue<bool>() ?? false, (string?)o["naam"] ?? "", nieuw);
	}

	// Loopt de service "ConnectServer"?
	public static bool DienstLoopt() {
		// Any error, such as a service that is not installed or access being denied, counts as not
		// running. The menu then offers resume instead of pause.
		try {
			using var svc = new ServiceController("ConnectServer");
			// StartPending telt als loopt: dan is de stopknop ook het goede
			return svc.Status == ServiceControllerStatus.Running ||
				svc.Status == ServiceControllerStatus.StartPending;
		} catch {
			return false;
		}
	}

	/// <summary>
	/// Dienst is checked first, so a stopped service always reads as paused. Example: Dienst true,
	/// Verbonden false and Versie "" gives "Draait, maar geeft (nog) geen status". The same values
	/// with Versie "0.2.0" give "Niet verbonden met de relay".
	/// </summary>
	public string Regel => Dienst
		? Verbonden ? "Verbonden, klaar voor verbinding"
		: Versie == "" ? "Draait, maar geeft (nog) geen status" : "Niet verbonden met de relay"
		: "Staat uit (gepauzeerd)";
}

internal static class Tray {
	const string Ondertitel = "hulp en beheer op afstand";

	static void Klaarzetten() {
		Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// vast donker
		Theme.Set("donker");
	}

	/// <summary>
	/// Dispatches the modes in order: a screenshot with --plaatje, a pipe diagnosis with --status,
	/// then the real tray. The first two return before the mutex, so they can run next to a live
	/// tray.
	/// </summary>
	public static int Draai(string[] args) {
		Klaarzetten();

		var plaatje = Optie(args, "--plaatje");
		if (plaatje is not null) {
			// Schermafdruk van het menu: met --voorbeeld proefregels in plaats van
			// een echte status
			var voorbeeld = args.Contains("--voorbeeld")
				? new TrayStatus("123456789", true, true, RelayClient.Versie, true, "Kantoor-pc", "") : TrayStatus.Haal("");
			// Test flags override the sample or live status, so the update row and the paused
			// state can be captured too.
			if (args.Contains("--update")) voorbeeld = voorbeeld with { Nieuw = "0.2.0" };
			if (args.Contains("--uit")) voorbeeld = voorbeeld with { Dienst = false, Verbonden = false };
			Menupaneel.Proef = true;
			var frm = Menu(voorbeeld);
			// The panel opens far off screen. DoEvents lets it lay out and paint before
			// DrawToBitmap copies it.
			frm.Toon(new Point(-32000, -32000), null);
			Application.DoEvents();
			using var bmp = new Bitmap(frm.Width, frm.Height);
			frm.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
			bmp.Save(plaatje);
			Console.WriteLine(plaatje + ": " + frm.TekstVoorProef);
			return 0;
		}

		if (args.Contains("--status")) {
			// Diagnose: is de pijp bereikbaar vanuit deze sessie?
			Console.WriteLine(StatusPipe.Lees(800)?.ToJsonString() ?? "geen status (geen agent met pipe)");
			return 0;
		}

		// The Local mutex allows one tray per logon session. A second start sees eerste false and
		// quits with 0.
		using var een = new Mutex(true, "Local\\ConnectServerTray", out bool eerste);
		if (!eerste)
			return 0;

		using var icoon = new NotifyIcon { Text = "Connect: " + Ondertitel, Visible = true };
		try {
			// Pictogram van de exe zelf
			icoon.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
		} catch {
			icoon.Icon = SystemIcons.Application;
		}

		Menupaneel? open = null;
		// A left or right click toggles the panel. If a panel is open it closes; otherwise a fresh
		// status is fetched, so the menu never shows stale data.
		icoon.MouseUp += (_, e) => {
			if (e.Button is not (MouseButtons.Left or MouseButtons.Right))
				return;

			if (open is not null && !open.IsDisposed) {
				open.Close();
			} else {
				open = Menu(TrayStatus.Haal(_nieuw));
				open.Toon(System.Windows.Forms.Cursor.Position, null);
			}
		};

		// Elke 15 s de status bijwerken; elke 1440 beurten (6 uur) opnieuw naar
		// een nieuwe versie kijken.
		var tijd = new System.Windows.Forms.Timer { Interval = 15000 };
		// tik starts at 0 and is post-incremented, so the first tick checks for updates. The next
		// checks come at ticks 1440, 2880 and so on, and 1440 × 15 s is 6 hours.
		int tik = 0;
		tijd.Tick += async (_, _) => {
			var status = TrayStatus.Haal(_nieuw);
			// Kort keeps the tooltip within 63 characters.
			icoon.Text = Kort("Connect: " + (status.Id != "" ? RelayClient.NetteId(status.Id) + ", " : "") + status.Regel);
			if (tik++ % 1440 == 0)
				_nieuw = await NieuweVersieAsync();

			var schijf = OpSchijf();
			// A null or empty disk version, or one equal to the running version, means nothing has
			// changed.
			if (schijf is not null && schijf != RelayClient.Versie && schijf != "") {
				// Op schijf staat een andere versie dan dit proces draait: die
				// starten en dit proces sluiten.
				icoon.Visible = false;
				// The mutex is released before the new process starts. Otherwise the new instance
				// would find it held and exit at once.
				een.ReleaseMutex();
				try {
					Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "tray")
						{ UseShellExecute = false });
				} catch { }
				Application.Exit();
			}
		};
		tijd.Start();

		// The first check runs in the background, so the tray appears without waiting up to 20
		// seconds for the update server.
		_ = Task.Run(async () => _nieuw = await NieuweVersieAsync());

		Application.Run();
		// Application.Run returns after Application.Exit, which is called from "Pictogram
		// verbergen" or the restart. Hiding the icon then keeps it from lingering in the tray.
		icoon.Visible = false;
		return 0;
	}

	static string Kort(string s) => s.Length > 63 ? s[..63] : s;

	// Versie van deze exe op schijf, of null bij een fout
	static string? OpSchijf() {
		// Everything after '+' is dropped, so a ProductVersion of "0.2.0+abc" becomes "0.2.0" and
		// compares equal to a plain version string.
		try { return FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductVersion?.Split('+')[0]; }
		catch { return null; }
	}

	/// <summary>
	/// Returns the newer version, or "" when there is none, on a timeout after 20 seconds, or on
	/// any error. The menu treats "" as no known update.
	/// </summary>
	static async Task<string> NieuweVersieAsync() {
		try {
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
			var info = await Updates.HaalAsync(cts.Token);
			return info is not null && Updates.IsNieuwer(info.Versie, RelayClient.Versie) ? info.Versie : "";
		} catch {
			return "";
		}
	}

	// Wat de eigenaar ziet bij zijn machine: ID en status, en acties erop.
	static Menupaneel Menu(TrayStatus s) {
		// Row order sets the menu layout. The copy row appears only with a known ID, and pause or
		// resume is chosen from Dienst.
		var rijen = new List<Regel>();

		if (s.Id != "") {
			rijen.Add(Regel.Item("ID kopiëren", "\uE8C8",
				() => { try { Clipboard.SetText(RelayClient.NetteId(s.Id)); } catch { } }));
		}

		rijen.Add(Regel.Lijn);
		// The update row is always offered. Without a known newer version, the window can still
		// reinstall.
		rijen.Add(Regel.Item(s.Nieuw != "" ? "Bijwerken naar versie " + s.Nieuw : "Bijwerken naar de nieuwste versie",
			"\uE896", () => AlsBeheerder("bijwerken-venster")));
		rijen.Add(Regel.Item("Wachtwoord wijzigen...", "\uE8D7",
			() => AlsBeheerder("wachtwoord-venster")));
		var admin = ConnectAdmin();
		if (admin is not null)
			rijen.Add(Regel.Item("ConnectAdmin openen", "\uE8A7", () => {
				try { Process.Start(new ProcessStartInfo(admin) { UseShellExecute = true }); } catch { }
			}));
		rijen.Add(s.Dienst
			? Regel.Item("Connect op deze pc pauzeren", "\uE769", () => AlsBeheerder("pauzeer"))
			: Regel.Item("Connect op deze pc weer aanzetten", "\uE768", () => AlsBeheerder("hervat")));

		rijen.Add(Regel.Lijn);
		// Exits the message loop, so the icon stays gone until the tray is started again.
		rijen.Add(Regel.Item("Pictogram verbergen", "\uE711", Application.Exit));


		return new Menupaneel(rijen, (g, r) => {
			// Layout is written in 96-dpi units and scaled by xf. At 144 dpi, xf is 1.5, so the
			// left margin of 16 becomes 24 pixels.
			float xf = g.DpiX / 96f;
			float x = r.X + 16 * xf, y = r.Y + 12 * xf, breed = r.Width - 32 * xf;
			using Font titel = new Font(Stijl.Titel, 12), sub = new Font(Stijl.Gewoon, 9), id = new Font(Stijl.Halfvet, 15), st = new Font(Stijl.Gewoon, 9.75f);
			var vlag = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
			TextRenderer.DrawText(g, "Connect", titel, new Rectangle((int)x, (int)y, (int)breed, (int)(24 * xf)), Stijl.Tekst, vlag);
			TextRenderer.DrawText(g, Ondertitel, sub, new Rectangle((int)x, (int)(y + 24 * xf), (int)breed, (int)(18 * xf)), Stijl.Sub, vlag);
			y += 52 * xf;
			TextRenderer.DrawText(g, s.Id != "" ? RelayClient.NetteId(s.Id) : "Nog geen ID", id, new Rectangle((int)x, (int)y, (int)breed, (int)(30 * xf)), Stijl.Tekst, vlag);

			y += 32 * xf;
			// The dot uses Zwak when paused, Online when connected, and Waarschuwing when running
			// but not connected.
			using (var bol = new SolidBrush(!s.Dienst ? Stijl.Zwak : s.Verbonden ? Stijl.Online : Stijl.Waarschuwing))
				g.FillEllipse(bol, x, y + 6 * xf, 8 * xf, 8 * xf);
			TextRenderer.DrawText(g, s.Regel, st, new Rectangle((int)(x + 14 * xf), (int)y, (int)(breed - 14 * xf), (int)(20 * xf)), Stijl.Tekst, vlag);
			y += 22 * xf;
			// && binds tighter than ||, so the version line turns to the warning colour when an
			// update is known, or when the agent reports a version without Pq. When the agent
			// gives no version, the tray shows its own version.
			var versieKleur = s.Nieuw != "" || s.Versie != "" && !s.Pq ? Stijl.Waarschuwing : Stijl.Sub;
			var versie = s.Versie != "" ? "Versie " + s.Versie + (s.Pq ? ", post-quantum beveiligd" : ", niet post-quantum beveiligd") : "Versie " + RelayClient.Versie;
			TextRenderer.DrawText(g, versie, sub, new Rectangle((int)x, (int)y, (int)breed, (int)(18 * xf)), versieKleur, vlag);
		}, 140);
	}

	/// <summary>
	/// Only this per-user install path is checked. When the file is missing, the ConnectAdmin row
	/// is left out.
	/// </summary>
	static string? ConnectAdmin() {
		var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Programs", "Connect", "ConnectAdmin.exe");
		return File.Exists(p) ? p : null;
	}

	/// <summary>
	/// runas starts a UAC prompt. Declining it throws Win32Exception, which is ignored. The process
	/// handle is disposed at once without waiting.
	/// </summary>
	static void AlsBeheerder(string opdracht) {
		try {
			Process.Start(new ProcessStartInfo(Environment.ProcessPath!, opdracht)
				{ UseShellExecute = true, Verb = "runas" })?.Dispose();
		} catch (System.ComponentModel.Win32Exception) { } // afgebroken UAC-vraag
	}

	static string? Optie(string[] args, string naam) {
		int i = Array.IndexOf(args, naam);
		// Returns the argument after the flag. A flag given as the last argument yields null.
		return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
	}

	// Wachtwoord van deze pc wijzigen (met beheerrechten): profiel bewaren,
	// dienst herstarten en ConnectAdmin op deze pc inlichten.
	public static int WachtwoordVenster(string[] args) {
		// Admin rights are only required outside screenshot mode. The order then is save the
		// profile, restart the service so it uses the new password, and write the hand-off file
		// for ConnectAdmin. Cancelling returns 1.
		Klaarzetten();
		var plaatje = Optie(args, "--plaatje");
		if (plaatje is null && !Installatie.IsBeheerder())
			throw new UnauthorizedAccessException();
		using var dlg = new WachtwoordDialoog();
		if (plaatje is not null)
			return Plaatje(dlg, plaatje);
		if (dlg.ShowDialog() != DialogResult.OK)
			return 1;

		var p = AgentProfiel.Laad();
		p.ZetWachtwoord(dlg.Nieuw);
		p.Bewaar();
		Installatie.HerstartDienst();
		bool admin = ConnectAdminVertellen(p.Id, dlg.Nieuw);
		// The ConnectAdmin sentence is shown only when the hand-off file was written.
		Vraag.Meld(null, "Connect", "Het wachtwoord van deze pc is gewijzigd.",
			(admin ? "ConnectAdmin op deze pc neemt het nieuwe wachtwoord over zodra je er bent ingelogd. " : "") +
			"Wie deze pc in zijn lijst heeft, moet het daar ook aanpassen (rechtermuisknop, Bewerken); verbindingen die nu open zijn, lopen door.");
		return 0;
	}

	// Nieuw wachtwoord aan ConnectAdmin van deze gebruiker doorgeven: ID en
	// wachtwoord, versleuteld met DPAPI voor deze gebruiker, in de map van
	// ConnectAdmin. Alleen als die map er al is.
	static bool ConnectAdminVertellen(string id, string wachtwoord) {
		// Returns false when the ID is empty, when the roaming Connect folder does not exist, or
		// on any error. The file holds a JSON object with Id and Wachtwoord, protected with DPAPI
		// for the current user, so only that Windows account can unprotect it.
		try {
			var map = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Connect");
			if (id == "" || !Directory.Exists(map))
				return false;

			var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Id = id, Wachtwoord = wachtwoord });
			var blok = System.Security.Cryptography.ProtectedData.Protect(
				json, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
			File.WriteAllBytes(Path.Combine(map, "deze-pc-wachtwoord.bin"), blok);
			return true;
		} catch {
			return false;
		}
	}


	sealed class WachtwoordDialoog : Dialoog {
		readonly TextBox _nieuw, _herhaal;
		public string Nieuw => _nieuw.Text;
		public WachtwoordDialoog() : base("Connect: wachtwoord van deze pc") {
			Tekst("Met dit wachtwoord komt iemand via Connect op deze pc. Het oude werkt daarna niet meer.", true);
			_nieuw = Invoer("Nieuw wachtwoord (minstens 8 tekens)", "", true);
			_herhaal = Invoer("Nog een keer", "", true);
			Tekst("Wie deze pc in zijn lijst heeft, moet het daar ook aanpassen. ConnectAdmin op deze pc doet dat zelf.", true);
			Ok.Text = "Wijzigen";
			// The length is checked first, so a short password gets the length message even if the
			// two entries differ. null means the input is accepted.
			Controle = () => Task.FromResult(_nieuw.Text.Length < 8
				? "Kies een wachtwoord van minstens 8 tekens."
				: _nieuw.Text != _herhaal.Text ? "De twee wachtwoorden zijn niet gelijk." : null);
		}
	}

	// Zichzelf bijwerken: nieuwe exe ophalen, handtekening controleren en die
	// exe "installeer" laten doen. Is er niets nieuwers, dan kan de gebruiker
	// opnieuw laten installeren.
	sealed class BijwerkVenster : Dialoog {
		readonly Label _regel = new Label { AutoSize = false, ForeColor = Stijl.Tekst };
		/// <summary>
		/// Becomes the exit code of BijwerkenVenster. It stays 1 unless the install succeeds or the
		/// user declines reinstalling the current version.
		/// </summary>
		public int Uitslag = 1;

		public BijwerkVenster() : base("Connect: bijwerken") {
			ShowInTaskbar = true;
			Tekst("De nieuwste connect-server ophalen van updates.veldhoek.example, controleren (handtekening van Veldhoek Software) en installeren.", true);
			_regel.Size = new Size(Breed, LogicalToDeviceUnits(40));
			Rooster.Controls.Add(_regel);
			Ok.Visible = false;
			Annuleer.Text = "Sluiten";
		}

		public void Zet(string t) {
			// Progress updates posted with BeginInvoke can arrive after the window closes, so a
			// disposed window is skipped.
			if (!IsDisposed)
				_regel.Text = t;
		}

		public async Task DraaiAsync() {
			try {
				// Closing is blocked while work runs and is re-enabled in the finally block,
				// whatever the outcome.
				Annuleer.Enabled = false;
				Zet("Kijken welke versie er klaarstaat...");
				var info = await Updates.HaalAsync()
					?? throw new IOException("Er is geen updateserver ingesteld in dit programma.");

				bool nieuwer = Updates.IsNieuwer(info.Versie, RelayClient.Versie);
				// When nothing is newer, the user is asked first. Declining counts as success,
				// because the current version is already the latest.
				if (!nieuwer && !Vraag.Zeker(this, Text,
						"Je hebt al de nieuwste versie (" + RelayClient.Versie + ").",
						"Je kunt hem opnieuw installeren.",
						"Opnieuw installeren", false, false)) {
					Zet("Bijgewerkt: versie " + RelayClient.Versie + " is de nieuwste.");
					Uitslag = 0;
					return;
				}

				var doel = Path.Combine(RelayInstelling.GedeeldeMap, "update", "connect-server.exe");
				Directory.CreateDirectory(Path.GetDirectoryName(doel)!);
				int procent = -1;
				await Updates.DownloadAsync(info, "connect-server.exe", doel, (n, totaal) => {
					// Math.Max avoids dividing by zero when the total is 0. Only changed
					// percentages are posted, so n 512 of 2048 reports 25 once.
					int p = (int)(n * 100 / Math.Max(1, totaal));
					if (p != procent)
						BeginInvoke(() => Zet($"Versie {info.Versie} ophalen: {procent = p}%"));
				});

				Zet("Handtekening controleren...");
				// A non-null text from Handtekening.Probleem rejects the download. The file is
				// deleted before failing, so nothing unchecked is run.
				var probleem = Handtekening.Probleem(doel);
				if (probleem != null) {
					try { File.Delete(doel); } catch { }
					throw new IOException(probleem + " Er is niets geïnstalleerd.");
				}

				Zet("Versie " + info.Versie + " installeren; Connect is even weg...");
				var psi = new ProcessStartInfo(doel, "installeer") {
					UseShellExecute = false, CreateNoWindow = true,
					RedirectStandardOutput = true, RedirectStandardError = true
				};
				using var proc = Process.Start(psi)!;
				// The downloaded exe runs its own install, and both output streams are kept so a
				// non-zero exit code can show why it failed. Both are read at once, so a full
				// error pipe cannot block the installer.
				var fouten = proc.StandardError.ReadToEndAsync();
				string uit = await proc.StandardOutput.ReadToEndAsync() + await fouten;
				await proc.WaitForExitAsync();
				if (proc.ExitCode != 0)
					throw new IOException("De installatie gaf een fout: " + uit.Trim());

				Zet("Bijgewerkt naar versie " + info.Versie + ".");
				Uitslag = 0;
			} catch (Exception ex) when (ex is IOException or HttpRequestException or
				InvalidDataException or UnauthorizedAccessException or
				TaskCanceledException or System.ComponentModel.Win32Exception) {
				Zet("Niet gelukt: " + ex.Message);
			} finally {
				Annuleer.Enabled = true;
			}
		}
	}

	// Bijwerken met beheerrechten in een eigen venster; de uitslag is de exitcode.
	public static int BijwerkenVenster(string[] args) {
		Klaarzetten();
		var plaatje = Optie(args, "--plaatje");
		if (plaatje is null && !Installatie.IsBeheerder())
			throw new UnauthorizedAccessException();

		using var dlg = new BijwerkVenster();
		if (plaatje is not null) {
			// Screenshot mode shows a sample progress line instead of contacting the update
			// server.
			dlg.Zet("Versie 0.2.0 ophalen: 42%");
			return Plaatje(dlg, plaatje);
		}
		// The work starts only once the window is shown, so progress has a visible label to write
		// to.
		dlg.Shown += async (_, _) => await dlg.DraaiAsync();
		dlg.ShowDialog();
		return dlg.Uitslag;
	}

	// Schermafdruk van een dialoog: onzichtbaar tonen, DrawToBitmap, wegschrijven.
	static int Plaatje(Form f, string png) {
		f.StartPosition = FormStartPosition.Manual;
		f.ShowInTaskbar = false;
		// The position is set again after Show, so the window stays off screen during layout.
		f.Location = new Point(-32000, -32000);               // weg uit beeld
		f.Opacity = 0;                                        // onzichtbaar
		f.Show();
		f.Location = new Point(-32000, -32000);
		// Twenty rounds of DoEvents with 15 ms pauses, about 300 ms in all, let layout finish
		// before the capture.
		for (int i = 0; i < 20; i++) {
			Application.DoEvents();                           // layout afwachten
			Thread.Sleep(15);
		}
		using var bmp = new Bitmap(f.Width, f.Height);
		f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size));
		bmp.Save(png);
		f.Close();
		Console.WriteLine(png);
		return 0;
	}

	// Service aan of uit zetten met sc.exe; vraagt beheerrechten.
	public static int Pauzeer(bool aan) {
		// Pausing sets the start type to demand and then stops the service, so it also stays off
		// after a reboot. Resuming restores auto and starts it. Each sc.exe call is awaited before
		// the next.
		if (!Installatie.IsBeheerder())
			throw new UnauthorizedAccessException();

		Process Sc(string a) => Process.Start(new ProcessStartInfo("sc.exe", a)
			{ UseShellExecute = false, CreateNoWindow = true })!;
		if (aan) {
			Sc("config ConnectServer start= auto").WaitForExit();
			Sc("start ConnectServer").WaitForExit();
		} else {
			Sc("config ConnectServer start= demand").WaitForExit();
			Sc("stop ConnectServer").WaitForExit();
		}
		return 0;
	}


	/// <summary>
	/// Holds the newest available version, or "" when none is known. The timer and the startup task
	/// write it, and opening the menu reads it.
	/// </summary>
	static string _nieuw = "";
}
