/*
 * Serves as the process entry point and as a built-in self-check for the power meter front end.
 * Main picks a mode from the first argument. With no arguments it allows one running instance per
 * Windows session, resolves the data root and runs the main window. With an argument it runs the
 * self-test, a timed USB probe, a live autoconnect check or one of several offline render modes,
 * each writing images and text into the verifiche folder under the root. SelfTest drives the
 * parser, scaling, display-state, dialog and transport classes in a fixed order, adding one PASS
 * line per check and throwing on the first failure, which Main turns into errore.txt and exit code
 * 1. A few static fields hold state for callbacks given to dialogs and for the loopback TCP server
 * in ServerLogic.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace ZalsaLia {
  /// <summary>
  /// Main returns 0 on success, 2 when a live check saw no usable data, and 1 when an exception
  /// reached its outer catch.
  /// </summary>
  public static class Program {
    /// <summary>
    /// One complete device frame: twelve lettered fields, each a number followed by V, ending in CR
    /// LF. The self-test builds every variant from it with string Replace, so each Replace target
    /// such as "C 1.00V" or "M 1V" must stay spelled exactly as here. If a target no longer
    /// matches, Replace returns the plain frame unchanged and the variant checks something else.
    /// The loopback servers also send this text as their payload.
    /// </summary>
    public const string Fixture = "A 160V B 0.00V C 1.00V D 0.03V E 0.00V F 0.00V G 0.00V H 0V I 0V L 0.00V M 1V N 0.00V \r\n";

    /// <summary>
    /// Kept in a static field for the whole life of the process, so the named mutex stays owned
    /// until exit. An object held only in a local variable could be collected and finalized,
    /// freeing the name and letting a second instance start.
    /// </summary>
    private static System.Threading.Mutex applicationMutex;

    /// <summary>
    /// Only passing checks are recorded. A failing one throws at once, so SelfTest stops at the
    /// first failure and no selftest.txt is written. Main's catch then stores the exception in
    /// errore.txt, and the message names the failed check.
    /// </summary>
    private static void Assert(bool ok, string name, System.Text.StringBuilder report) {
      if(!ok) {
        throw new Exception("FAIL: " + name);
      }
      report.AppendLine("PASS: " + name);
    }

    /// <summary>
    /// Per-frame check used during the CSV capture replay. It throws like Assert but appends
    /// nothing, so hundreds of replayed frames do not flood the report. A frame counts as active
    /// only when the display is not idle and Power returns the frame's own Pep.
    /// </summary>
    private static void AssertReplayActive(DisplayState d, Reading r) {
      if(d.Idle || d.Power(r) != r.Pep) {
        throw new Exception("Replay: potenza attiva soppressa");
      }
    }

    /// <summary>
    /// Walks the menu tree depth first and counts every item whose Tag is a HelpTopic, at any
    /// depth. An item that is both tagged and has children counts once and then adds its children's
    /// total. An empty menu yields 0.
    /// </summary>
    private static int CountHelpTopics(ToolStripDropDownItem menu) {
      int count = 0; foreach(ToolStripItem item in menu.DropDownItems) {
        if(item.Tag is HelpTopic) {
          count += 1;
        }
        // Any item that can hold sub-items is searched, whether or not it is tagged itself.
        ToolStripDropDownItem child = item as ToolStripDropDownItem;
        if(child != null) {
          count += CountHelpTopics(child);
        }
      }
      return count;
    }

    /// <summary>
    /// Runs the offline checks in a fixed order and returns the PASS report. root holds the scratch
    /// folders and the optional capture files under verifiche. Several objects are reused across
    /// checks (the parser p, powerScale, need, hold, the scratch roots and the TCP listeners), so
    /// reordering or removing a check can change what later checks see. Private FrontPanel and
    /// SettingsDialog fields and protected Control handlers are reached by reflection, so renaming
    /// them breaks this method at run time, not at compile time.
    /// </summary>
    private static string SelfTest(string root) {
      var r = new System.Text.StringBuilder();
      // One parser is shared by all the framing checks below. Its Frames counter accumulates,
      // which is why the expected totals run 1, 3, 3, 3, 3, 4.
      var p = new FrameParser();
      // A fresh Preferences must default View to 1, the digital panel.
      Assert(new Preferences().View == 1, "Prima apertura predefinita digitale", r);
      // The icon is read from the assembly's manifest resources by the name app_icon, not from a
      // file beside the executable, so the check also holds when the program runs from a network
      // share. The resource must be embedded under exactly that name.
      using(System.IO.Stream iconStream = typeof(Program).Assembly.GetManifestResourceStream("app_icon")) using(System.Drawing.Icon icon = new System.Drawing.Icon(iconStream)) {
        Assert(icon.Width > 0, "Icona incorporata caricabile anche da percorso UNC", r);
      }
      // Scratch folder for the path and preference checks. Later MainForm and language checks use
      // it as their root, so the configuration written here feeds them.
      string pathRoot = System.IO.Path.Combine(root, "verifiche", "paths_test");
      System.IO.Directory.CreateDirectory(pathRoot);
      // The installed.mode marker beside the data is what switches DataRoot between portable and
      // installed layouts.
      string markerPath = System.IO.Path.Combine(pathRoot, "installed.mode");
      // Removes a marker left by an interrupted earlier run, since its presence would fail the
      // portable check that follows.
      if(System.IO.File.Exists(markerPath)) {
        System.IO.File.Delete(markerPath);
      }
      // Without the marker, DataRoot must return the given folder unchanged. With it, DataRoot
      // must return an application-named subfolder of the per-user folder passed as the second
      // argument.
      Assert(ApplicationPaths.DataRoot(pathRoot, "USERDATA") == pathRoot, "Portatile conserva configurazione locale", r);
      System.IO.File.WriteAllText(markerPath, "installed");
      Assert(ApplicationPaths.DataRoot(pathRoot, "USERDATA") == System.IO.Path.Combine("USERDATA", "LorriLia FX778 Remote"), "Installato separa dati utente dai binari", r);
      // Deleting the marker again keeps pathRoot in portable mode for the MainForm checks that use
      // it later.
      System.IO.File.Delete(markerPath);
      // Fields get distinctive values so that the round trip through Save and Load shows each one
      // is written and read back, not merely defaulted.
      var saved = new Preferences { LanHost = "192.168.10.179", LanPort = 7120, UsbPort = "COM16", LastUsb = false, Theme = 4, View = 2, ManualScale = 25 };
      // Only pathRoot exists at this point, so Save has to create the config subfolder itself.
      string configPath = System.IO.Path.Combine(pathRoot, "config", "impostazioni.xml");
      saved.Save(configPath);
      Preferences loaded = Preferences.Load(configPath);
      Assert(loaded.LanHost == saved.LanHost && loaded.LanPort == 7120 && loaded.UsbPort == "COM16" && !loaded.LastUsb && loaded.Theme == 4 && loaded.View == 2 && loaded.ManualScale == 25, "Preferenze complete conservate nel formato aggiornabile", r);
      // A one-line language file beside the settings acts as the first-run choice. The form must
      // adopt it, store it in impostazioni.xml and delete the file; the check after the using
      // block verifies all three.
      System.IO.File.WriteAllText(System.IO.Path.Combine(pathRoot, "config", "initial_language.txt"), "en");
      // The second constructor argument is the autoconnect flag. False keeps this form from
      // opening any link.
      using(MainForm first = new MainForm(pathRoot, false)) {
        // OfflinePreview is set before Show, so it is already in effect when the form is first
        // shown.
        first.OfflinePreview = true;
        first.Show();
        // The saved View is 2, yet the first start must still open on view 1 with the digital
        // panel visible.
        Assert(first.Prefs.Language == "en" && first.Prefs.View == 1 && first.Digital.Visible, "Prima installazione: inglese scelto nel setup e vista digitale anche con importazione analogica", r);
        first.Close();
      }
      // Loading the settings again proves the language was written to disk, not only held in
      // memory.
      Assert(!System.IO.File.Exists(System.IO.Path.Combine(pathRoot, "config", "initial_language.txt")) && Preferences.Load(configPath).Language == "en", "Lingua iniziale consumata una volta e salvata", r);
      // Feeding one character per call mimics a USB stream split into the smallest possible reads.
      // The parser must keep partial text across calls and emit exactly one frame once the frame
      // is complete.
      foreach(char c in Fixture) {
        p.Feed(c.ToString());
      }
      // The plain fixture decodes as channel 1 (M 1V) with SWR 1 (C 1.00V).
      Assert(p.Frames == 1 && p.Latest.Channel == 1 && p.Latest.Swr == 1, "Frame reale USB frammentato byte per byte", r);
      // Two whole frames in one chunk must both be counted, taking the total from 1 to 3.
      p.Feed(Fixture + Fixture);
      Assert(p.Frames == 3, "Piu frame nello stesso blocco", r);
      // This text has only A, B, C and N and no line end, so it must not add a frame.
      p.Feed("A 160V B 0V C 1V N 0V");
      Assert(p.Frames == 3, "Frame incompleto scartato", r);
      // A NaN value and, on the next feed, an SWR of 0 must both be rejected without advancing
      // Frames. An SWR below 1 cannot occur.
      p.Feed(Fixture.Replace("C 1.00V", "C NaNV"));
      Assert(p.Frames == 3, "Valore non numerico scartato", r);
      p.Feed(Fixture.Replace("C 1.00V", "C 0.00V"));
      Assert(p.Frames == 3, "SWR invalido scartato", r);
      // A noise line ending in CR LF, then an A field of 1000 digits with no line end, then a good
      // frame. The parser must drop the oversized field, resynchronize on the fixture and take the
      // count to 4.
      p.Feed("Boot ESP32 garbage\r\nA " + new string('9', 1000) + Fixture);
      Assert(p.Frames == 4, "Recupero dopo rumore e campo eccessivo", r);
      // The M field carries the channel: 1 decodes as channel 1 and 10 as channel 2.
      p.Feed(Fixture.Replace("M 1V", "M 10V"));
      Assert(p.Latest.Channel == 2, "Codifica CH2 uguale a 10", r);
      // With C (SWR) at 3 and N at 100, the expected REF is 100 × ((3 − 1)/(3 + 1))² = 100 × 0.25
      // = 25. That is the reflection coefficient squared, applied to N.
      p.Feed(Fixture.Replace("C 1.00V", "C 3.00V").Replace("N 0.00V", "N 100.00V"));
      Assert(Math.Abs(p.Latest.Ref - 25.0) < 0.001, "REF calcolata con rho al quadrato, alternativa approvata", r);
      // E is a legacy field kept as read, sign included, at index 4 of Values.
      p.Feed(Fixture.Replace("E 0.00V", "E -1.20V"));
      Assert(p.Latest.Values[4] == -1.2, "Campo legacy negativo", r);
      // Update takes power, a manual range (0 means AUTO) and a timestamp. These steps fix the
      // AUTO timing. 11.7 W selects 25 W. 9.8 W eight seconds later keeps it. 7.0 W is accepted as
      // a lower range only after it has lasted more than 200 ms and by 300 ms.
      var powerScale = new PowerScale();
      // A fixed UTC base time keeps every timing check deterministic and independent of the wall
      // clock.
      DateTime t = new DateTime(2026, 11, 2, 0, 0, 0, DateTimeKind.Utc);
      powerScale.Update(11.7, 0, t);
      Assert(powerScale.Current == 25, "AUTO: 11.7 W seleziona 25 W", r);
      powerScale.Update(9.8, 0, t.AddSeconds(8));
      Assert(powerScale.Current == 25, "Isteresi: nessun salto vicino alla soglia", r);
      powerScale.Update(7.0, 0, t.AddSeconds(9));
      Assert(powerScale.Current == 25, "Discesa scala ritardata", r);
      powerScale.Update(7.0, 0, t.AddSeconds(9).AddMilliseconds(200));
      Assert(powerScale.Current == 25, "Isteresi temporale evita salti entro 200 ms", r);
      // At 9.3 s, 300 ms after 7.0 W first appeared at 9.0 s, the drop to 10 W is allowed.
      powerScale.Update(7.0, 0, t.AddSeconds(9).AddMilliseconds(300));
      Assert(powerScale.Current == 10, "Discesa rapida a 300 ms", r);
      // La salita resta senza isteresi e porta subito oltre il fondo scala.
      powerScale.Update(105.0, 0, t.AddSeconds(12));
      // 105 W exceeds the 100 W range, so AUTO jumps straight from 10 W to 200 W in one update.
      Assert(powerScale.Current == 200, "Salita immediata oltre il fondo scala", r);
      // DisplayState infers the band in metres from field A on transmit samples.
      var band = new DisplayState();
      // bandValue builds a frame with A = a and N = n. B is 10, C is 1, D is 8 and M is 1, so the
      // channel is 1. Samples with n = 0 are receive samples.
      var bandValue = new Func<double, double, Reading>((a, n) => new Reading(new double[] { a, 10, 1, 8, 0, 0, 0, 0, 0, 0, 1, n }));
      // Three transmit samples 50 ms apart at 40 m establish the band. The single 60 m sample is a
      // transient and the 20 m sample with N = 0 is receive, so both leave 40 m.
      for(int i = 0; i < 3; i++) {
        band.Update(bandValue(40, 7), true, 0, t.AddMilliseconds(i * 50));
      }
      band.Update(bandValue(60, 7), true, 0, t.AddMilliseconds(150));
      band.Update(bandValue(20, 0), true, 0, t.AddMilliseconds(200));
      Assert(band.BandMeters == 40, "BAND: 40 m stabile, transitorio 60 e RX ignorati", r);
      // Each new band needs three fresh transmit samples before BandMeters follows it. The
      // timestamps keep rising so the samples count as new.
      foreach(int test in new int[] { 20, 17 }) {
        for(int i = 0; i < 3; i++) {
          band.Update(bandValue(test, 7), true, 0, t.AddMilliseconds(250 + i * 50));
        }
        Assert(band.BandMeters == test, "BAND: conferma " + test + " m su nuovi campioni TX", r);
      }
      // 7182 looks like a frequency in kHz rather than metres, and it must be ignored, keeping 17
      // m.
      for(int i = 0; i < 3; i++) {
        band.Update(bandValue(7182, 7), true, 0, t.AddMilliseconds(450 + i * 50));
      }
      Assert(band.BandMeters == 17, "BAND: kHz non interpretati come metri", r);
      // Reset, as used on disconnect, clears the band to 0.
      band.Reset();
      Assert(band.BandMeters == 0, "BAND: azzerata alla disconnessione", r);
      // A separate scale isolates the hysteresis sequence. 92 W stays on 100 W and fills 92% of
      // the bar, and receive gaps keep the range. 101 W jumps to 200 W; the zero at 8 s restarts
      // the descent wait, so 92 W at 9 s still shows 200 W. Only 92 W held from 9.0 s to 9.3 s
      // brings it back to 100 W.
      var hysteresis = new PowerScale();
      hysteresis.Update(92, 0, t);
      Assert(hysteresis.Current == 100 && Math.Abs(PowerScale.Fraction(92, hysteresis.Current) - .92) < .00001, "AUTO: 92 W resta a 100 W e la barra supera la mezzeria", r);
      hysteresis.Update(0, 0, t.AddSeconds(1));
      hysteresis.Update(0, 0, t.AddSeconds(4));
      hysteresis.Update(92, 0, t.AddSeconds(5));
      Assert(hysteresis.Current == 100, "AUTO: RX e nuova TX alla stessa potenza conservano la scala", r);
      hysteresis.Update(101, 0, t.AddSeconds(6));
      hysteresis.Update(92, 0, t.AddSeconds(7));
      hysteresis.Update(0, 0, t.AddSeconds(8));
      hysteresis.Update(92, 0, t.AddSeconds(9));
      Assert(hysteresis.Current == 200, "AUTO: superamento reale e pausa RF interrompono la discesa", r);
      hysteresis.Update(92, 0, t.AddSeconds(9).AddMilliseconds(300));
      Assert(hysteresis.Current == 100, "AUTO: potenza inferiore stabile permette il ritorno a 100 W", r);
      // drv keeps B at 92 W and sets D (index 3) and N (index 11). A falling D tail after release,
      // with N reaching 0, must not pull the AUTO range below 100 W. A steady 8 W D with N present
      // from 1300 to 1600 ms must bring it to 10 W.
      var drop = new DisplayState();
      // A is 40 and C is 1.2 in every drv frame, so only D and N vary across this sequence.
      Func<double, double, Reading> drv = (d, n) => new Reading(new[] { 40.0, 92, 1.2, d, 0, 0, 0, 0, 0, 0, 1, n });
      drop.Update(drv(92, 60), true, 0, t);
      drop.Update(drv(8, 6), true, 0, t.AddMilliseconds(100));
      // Twenty frames 50 ms apart, with D falling from 8 W by 0.2 W each and N at 0, model the
      // release tail.
      for(int i = 0; i < 20; i++) {
        drop.Update(drv(8 - i * .20, 0), true, 0, t.AddMilliseconds(150 + i * 50));
      }
      Assert(drop.Scale.Current == 100, "AUTO: D residuo al rilascio non riduce il fondoscala", r);
      // Seven frames at 8 W with N = 6 cover 300 ms, the same dwell the descent needed in the
      // earlier checks.
      for(int i = 0; i <= 6; i++) {
        drop.Update(drv(8, 6), true, 0, t.AddMilliseconds(1300 + i * 50));
      }
      Assert(drop.Scale.Current == 10, "AUTO: potenza RF inferiore stabile permette la riduzione in TX", r);
      // A nonzero manual range overrides AUTO regardless of power, for every entry of Ranges.
      foreach(int scale in PowerScale.Ranges) {
        powerScale.Update(11.7, scale, t);
        Assert(powerScale.Current == scale, "Fondoscala manuale " + scale + " W", r);
      }
      // Fraction clamps at 1 on overflow (11.7 W on 10 W) and is linear inside the range: 11.7 /
      // 50 = 0.234.
      Assert(PowerScale.Fraction(11.7, 10) == 1 && Math.Abs(PowerScale.Fraction(11.7, 50) - 0.234) < .0001, "Ago limitato in overflow e proporzionale in scala", r);
      var autoScale = new PowerScale();
      // 3000 W selects a 3000 W range, and Select(4800) gives the next one up, 5000 W.
      autoScale.Update(3000, 0, t);
      Assert(autoScale.Current == 3000 && PowerScale.Select(4800) == 5000, "AUTO seleziona 3 e 5 kW", r);
      // Select rounds up to the smallest range that covers the power: 3 W gives 5 W and 20 W gives
      // 25 W.
      Assert(PowerScale.Select(3) == 5 && PowerScale.Select(20) == 25, "AUTO include 5 W e 25 W", r);
      // PowerPosition is not linear. On a 2 kW scale, 100, 600 and 1500 W (ratios 0.05, 0.3 and
      // 0.75) sit at 0.16, 0.5 and 0.84 of the arc. The 200 W line shows the same ratios apply to
      // another range.
      Assert(Math.Abs(AnalogScale.PowerPosition(100, 2000) - .16) < 1e-9 && Math.Abs(AnalogScale.PowerPosition(600, 2000) - .5) < 1e-9 && Math.Abs(AnalogScale.PowerPosition(1500, 2000) - .84) < 1e-9, "Scala 2kW: aghi coerenti con ancoraggi 100/600/1500 W", r);
      Assert(Math.Abs(AnalogScale.PowerPosition(10, 200) - .16) < 1e-9 && Math.Abs(AnalogScale.PowerPosition(60, 200) - .5) < 1e-9 && Math.Abs(AnalogScale.PowerPosition(150, 200) - .84) < 1e-9, "Scala 200W: stessi ancoraggi riscalati", r);
      // Sweeps each range in 1001 steps from 0 to full scale. Positions must never decrease, must
      // stay in 0..1, and must be exactly 0 and 1 at the ends.
      foreach(int scale in PowerScale.Ranges) {
        bool monotonic = true; double last = -1;
        for(int step = 0; step <= 1000; step++) {
          // step / 1000.0 keeps the division in floating point; integer division would collapse
          // most samples to 0.
          double position = AnalogScale.PowerPosition(scale * step / 1000.0, scale);
          monotonic &= position >= last && position >= 0 && position <= 1;
          last = position;
        }
        Assert(monotonic && AnalogScale.PowerPosition(0, scale) == 0 && AnalogScale.PowerPosition(scale, scale) == 1, "Scala analogica " + scale + "W monotona con estremi corretti", r);
      }
      // SWR positions: 1 at the start, 3 at the middle, 4 at 0.8 and 5 at the end.
      Assert(AnalogScale.SwrPosition(1) == 0 && Math.Abs(AnalogScale.SwrPosition(3) - .5) < 1e-9 && Math.Abs(AnalogScale.SwrPosition(4) - .8) < 1e-9 && AnalogScale.SwrPosition(5) == 1, "SWR: 1/3/4/5 corrispondono alle nuove tacche", r);
      // Out-of-range inputs clamp. Negative power and SWR below 1 go to 0; power above full scale
      // and SWR 9 go to 1.
      Assert(AnalogScale.PowerPosition(-1, 200) == 0 && AnalogScale.PowerPosition(300, 200) == 1 && AnalogScale.SwrPosition(.5) == 0 && AnalogScale.SwrPosition(9) == 1, "Scale analogiche limitate agli estremi in overflow", r);
      // Labels use K for large values and keep only the decimals needed: 2000 gives 2K, 1500 gives
      // 1.5K, 200 stays 200 and 0.25 stays 0.25.
      Assert(AnalogScale.PowerLabel(2000) == "2K" && AnalogScale.PowerLabel(1500) == "1.5K" && AnalogScale.PowerLabel(200) == "200" && AnalogScale.PowerLabel(.25) == "0.25", "Etichette leggibili per fondoscala grandi e piccoli", r);
      // Arc rectangle for the geometry checks. slope is the curve's dy/dx at position p,
      // −(0.64·H)(1 − 2p)/(W − 36), which is zero at p = 0.5. A tick is perpendicular to the curve
      // when its vector (dx, dy) satisfies dx + dy·slope = 0.
      var arcRect = new System.Drawing.RectangleF(18, 142, 369, 262);
      bool normalized = true, downward = true;
      foreach(double position in new double[] { 0, .13, .16, .34, .5, .52, .66, .84, 1 }) {
        // TickEnd takes a position, an offset from the arc and a signed length. Ticks based 23
        // units off the arc with length −10 must end with a larger Y than their base, that is
        // pointing down.
        System.Drawing.PointF center = AnalogScale.ArcPoint(arcRect, position, 0), outer = AnalogScale.TickEnd(arcRect, position, 0, 10), lower = AnalogScale.TickEnd(arcRect, position, 23, -10), axis = AnalogScale.ArcPoint(arcRect, position, 23);
        double slope = -(arcRect.Height * .64) * (1 - 2 * position) / (arcRect.Width - 36f);
        // The same perpendicularity test is applied to the outer ticks based on the arc itself.
        normalized &= Math.Abs(outer.X - center.X + (outer.Y - center.Y) * slope) < .0001;
        downward &= lower.Y > axis.Y;
      }
      Assert(normalized, "Tacche principali e minori perpendicolari alla curva in ogni posizione", r);
      Assert(downward, "Tacche sotto arco blu orientate verso il basso", r);
      System.Drawing.PointF midpoint = AnalogScale.ArcPoint(arcRect, .5, 0);
      // At p = 0.5 the arc point must be horizontally centred in the rectangle. A tick there must
      // be vertical, so its end shares the centre X exactly.
      bool midpointCentered = Math.Abs(midpoint.X - (arcRect.X + arcRect.Width / 2)) < .001 && AnalogScale.TickEnd(arcRect, .5, 0, -17).X == midpoint.X;
      Assert(midpointCentered, "Riferimento mezzeria centrato e verticale senza cambiare graduazioni", r);
      // Supports reports whether every character of a string has a built-in glyph. The digits, the
      // decimal point, W, C, H and the dash are all required.
      Assert(InstrumentDigits.Supports("0123456789.00W") && InstrumentDigits.Supports("CH2") && InstrumentDigits.Supports("--"), "Contorni originali Round Control incorporati per valori e canale", r);
      bool digitsInside = true;
      // Each sample is drawn into a transparent 180×80 bitmap inside a 160×60 box at (10, 10), and
      // then every pixel is scanned.
      foreach(string sample in new string[] { "0.00W", "1999.99W", "--", "CH2" }) {
        using(System.Drawing.Bitmap glyphTest = new System.Drawing.Bitmap(180, 80)) {
          using(System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(glyphTest)) {
            graphics.Clear(System.Drawing.Color.Transparent);
            InstrumentDigits.Draw(graphics, sample, new System.Drawing.RectangleF(10, 10, 160, 60), System.Drawing.Color.White, false, 54);
          }
          bool painted = false;
          // Every painted pixel must lie within one pixel of the box (9..171 by 9..71), and each
          // sample must paint at least one pixel, so an empty drawing also fails.
          for(int y = 0; y < glyphTest.Height; y++) for(int x = 0; x < glyphTest.Width; x++) {
            System.Drawing.Color pixel = glyphTest.GetPixel(x, y);
            if(pixel.A > 0) {
              painted = true;
              digitsInside &= x >= 9 && x <= 171 && y >= 9 && y <= 71;
            }
          }
          digitsInside &= painted;
        }
      }
      Assert(digitsInside, "Numeri originali restano entro i riquadri, inclusi W, decimali e CH2", r);
      bool radialSides = true;
      var radialTestRect = new System.Drawing.RectangleF(18, 142, 369, 262);
      // Samples the arc at 101 positions. The point 23 units off the curve must be exactly 23 away
      // and along the normal, so the upper arc and the blue arc run parallel everywhere.
      for(int step = 0; step <= 100; step++) {
        double position = step / 100.0;
        System.Drawing.PointF center = AnalogScale.ArcPoint(radialTestRect, position, 0);
        System.Drawing.PointF axis = AnalogScale.ArcPoint(radialTestRect, position, 23);
        // dx and dy form the offset vector from the curve point to the shifted point, tested both
        // for length and for perpendicularity.
        double dx = axis.X - center.X, dy = axis.Y - center.Y;
        double expectedSlope = -(radialTestRect.Height * .64) * (1 - 2 * position) / (radialTestRect.Width - 36f);
        radialSides &= Math.Abs(Math.Sqrt(dx * dx + dy * dy) - 23) < .0001 && Math.Abs(dx + dy * expectedSlope) < .0001;
      }
      Assert(radialSides, "Archi superiore e blu allineati: distanza normale costante su tutta la curva", r);
      // 600 W on 2 kW and SWR 3 both map to position 0.5, which must fall on the geometric
      // midpoint found above.
      Assert(AnalogScale.ArcPoint(radialTestRect, AnalogScale.PowerPosition(600, 2000), 0).X == midpoint.X && AnalogScale.ArcPoint(radialTestRect, AnalogScale.SwrPosition(3), 0).X == midpoint.X, "600 W e SWR 3 coincidono con la mezzeria geometrica", r);
      foreach(int scaleTest in PowerScale.Ranges) {
        // 0.3 of any range must land exactly on 0.5, compared with equality rather than a
        // tolerance.
        Assert(AnalogScale.PowerPosition(scaleTest * .3, scaleTest) == .5, "Mezzeria esatta per scala " + scaleTest + " W", r);
      }
      // Interpolation is linear between ticks. 40/200 = 0.2 lies a third of the way from 0.15 (at
      // 0.34) to 0.3 (at 0.5), so the result is 0.34 + 0.16/3 ≈ 0.393333.
      Assert(Math.Abs(AnalogScale.PowerPosition(40, 200) - .39333333333333337) < 1e-9, "40 W su 200 W interpolati correttamente fra tacche 30 e 60 W", r);
      // NeedleMotion.Step(current, target, seconds) moves a value toward its target.
      double needlePower = 0, needleSwr = 1; bool smoothMotion = true;
      for(int i = 0; i < 8; i++) {
        // Eight 20 ms steps must approach monotonically without overshoot, reaching more than 0.85
        // toward 1 and less than 0.03 toward 0 within 160 ms.
        double nextPower = NeedleMotion.Step(needlePower, 1, .020), nextSwr = NeedleMotion.Step(needleSwr, 0, .020);
        smoothMotion &= nextPower >= needlePower && nextPower <= 1 && nextSwr <= needleSwr && nextSwr >= 0;
        needlePower = nextPower; needleSwr = nextSwr;
      }
      Assert(smoothMotion, "Aghi continui monotoni senza oltrepassare il valore", r);
      Assert(needlePower > .85 && needleSwr < .03, "Risposta aghi progressiva entro 160 ms", r);
      // Ten 10 ms steps must equal one 100 ms step within 1e-5, so the motion depends on elapsed
      // time, not on how often the timer ticks.
      double sliced = 0;
      for(int i = 0; i < 10; i++) {
        sliced = NeedleMotion.Step(sliced, 1, .010);
      }
      Assert(Math.Abs(sliced - NeedleMotion.Step(0, 1, .100)) < .00001, "Smorzamento indipendente dalla cadenza grafica", r);
      // Zero elapsed time returns the current value unchanged.
      Assert(NeedleMotion.Step(.3, 1, 0) == .3, "Tempo nullo non muove la lancetta", r);
      // 25 more steps (500 ms) must reach exactly 1 and 0. The motion snaps onto the target
      // instead of approaching it forever.
      for(int i = 0; i < 25; i++) {
        needlePower = NeedleMotion.Step(needlePower, 1, .020);
        needleSwr = NeedleMotion.Step(needleSwr, 0, .020);
      }
      Assert(needlePower == 1 && needleSwr == 0, "Aghi si assestano esattamente senza coda infinita", r);
      // From 0.8 toward 0.1 the value drops. Retargeting to 0.9 must move it up at once, with no
      // lag from the previous direction.
      double reversal = NeedleMotion.Step(.8, .1, .020);
      Assert(reversal < .8 && NeedleMotion.Step(reversal, .9, .020) > reversal, "Inversione segue subito il nuovo bersaglio", r);
      Assert(NeedleMotion.Step(.95, 0, .200) < .02, "Ritorno rapido a riposo mantenuto", r);
      // The fourth argument true selects the WATTS/PEP response. It rises more slowly (under 0.25
      // after 20 ms, over 0.60 after 80 ms) and decays to 5% of its start in 200 ms.
      double wattsMotion = NeedleMotion.Step(0, 1, .020, true);
      Assert(wattsMotion < .25 && NeedleMotion.Step(0, 1, .080, true) > .60, "Lancetta WATTS: salita progressiva fra frame", r);
      double pep = NeedleMotion.Step(1, 0, .050, true);
      Assert(pep > .30 && Math.Abs(NeedleMotion.Step(1, 0, .200, true) - .05) < .00001, "PEP: ritorno progressivo al 95 percento in 200 ms", r);
      // StepDigitalBar decays ordinary bars to 5% in 400 ms. With true, the PEP bar decays in 240
      // ms, as checked further down.
      Assert(Math.Abs(NeedleMotion.StepDigitalBar(1, 0, .400, false) - .05) < .00001, "Barre digitali: decay al 95 percento in 400 ms", r);
      // 120 ticks of 20 ms, 2.4 s in all, must end at exactly 0.
      double peakTail = 1;
      for(int tick = 0; tick < 120; tick++) {
        peakTail = NeedleMotion.Step(peakTail, 0, .020, true);
      }
      Assert(peakTail == 0, "PEP: coda terminata entro 2400 ms senza blocco", r);
      // One 60 ms step must match two 30 ms steps, so the PEP decay does not depend on frame
      // timing.
      double oneStep = NeedleMotion.Step(.8, 0, .060, true), twoSteps = NeedleMotion.Step(NeedleMotion.Step(.8, 0, .030, true), 0, .030, true);
      Assert(Math.Abs(oneStep - twoSteps) < .00001, "PEP: decay indipendente dalla cadenza dei frame", r);
      // rf builds a transmit frame with B 9.27, C 1.2, D 8.93 and a chosen N (AVG). The following
      // steps pin down when the display decides transmission has ended.
      var need = new DisplayState();
      var rf = new Func<double, Reading>(avg => new Reading(new[] { 10, 9.27, 1.2, 8.93, 0, 0, 0, 0, 0, 0, 1, avg }));
      need.Update(rf(9.2), true, 25, t);
      need.Update(rf(0), true, 25, t.AddMilliseconds(100));
      need.Update(rf(0), true, 25, t.AddMilliseconds(250));
      // A 150 ms gap in N keeps the PEP number.
      Assert(!need.Idle && need.Power(rf(0)) == 9.27, "Pausa AVG di 150 ms conserva PEP", r);
      need.Update(rf(9.2), true, 25, t.AddMilliseconds(260));
      // Any positive N, here 9.2 and later even 0.01, cancels a pending release.
      Assert(!need.Idle, "Ripresa AVG annulla attesa di rilascio", r);
      var release = rf(0);
      need.Update(release, true, 25, t.AddMilliseconds(300));
      // The same Reading instance is passed twice, at 300 ms and 900 ms. It must count as one
      // frozen frame, not as a lasting zero.
      need.Update(release, true, 25, t.AddMilliseconds(900));
      Assert(!need.Idle, "Un solo frame congelato non simula fine TX", r);
      // A new instance with N = 0 at 950 ms tips the state to idle. Power drops to 0 and Swr to 1,
      // while BarPower still reports D for the meters.
      release = rf(0);
      need.Update(release, true, 25, t.AddMilliseconds(950));
      Assert(need.Idle && need.Power(release) == 0 && need.Swr(release) == 1 && need.BarPower(release) == 8.93, "Campo N a zero azzera il PeP numerico e conserva D per gli strumenti", r);
      // Going idle changes only what DisplayState reports; the Reading's own fields stay as
      // received.
      Assert(release.Pep == 9.27 && release.Swr == 1.2 && release.Values[3] == 8.93, "Rilascio grafico conserva integralmente i dati USB", r);
      // HOLD copies B into the held box while Power stays live, which is still 0 here.
      need.StartHold(release, true, t);
      Assert(need.HoldValue == 9.27 && need.Power(release) == 0, "HOLD conserva solo il riquadro e lascia live la potenza", r);
      need.ReleaseHold();
      need.Secondary = 1;
      // With no power, the dBm secondary value must be NaN rather than the log of zero.
      Assert(double.IsNaN(need.SecondaryValue(release)), "dBm senza potenza diventa non disponibile", r);
      // N = 0.01 at 1000 ms is enough to restore PEP.
      need.Update(rf(.01), true, 25, t.AddMilliseconds(1000));
      Assert(!need.Idle && need.Power(release) == 9.27, "Anche AVG positiva molto bassa ripristina PEP", r);
      // The second argument false marks the data as stale, and that must cancel the idle
      // inference.
      need.Update(release, false, 25, t.AddMilliseconds(1100));
      Assert(!need.Idle, "Dati scaduti annullano inferenza di riposo", r);
      // Replay di una cattura USB reale: la regola si applica solo all'intestazione
      // N=0 preceduta da decadimento e con AVG positiva nei frame successivi.
      string releasePath = System.IO.Path.Combine(root, "verifiche", "rilascio_fixture.csv");
      // The replay runs only when the CSV exists. Rows have five columns: time in ms, then B, C, D
      // and N.
      if(System.IO.File.Exists(releasePath)) {
        var replay = new DisplayState();
        int idle = 0, replayed = 0; bool releasedYet = false;
        foreach(string row in System.IO.File.ReadAllLines(releasePath)) {
          // Rows with another field count, such as a header written differently, are skipped.
          var fields = row.Split(',');
          if(fields.Length != 5) {
            continue;
          }
          // Values are parsed with the invariant culture, so a decimal point is read the same way
          // on any system locale.
          var values = Array.ConvertAll(fields, (string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
          // The frame has A 10, M 1 and the other legacy fields at 0, so only the captured columns
          // vary.
          var frame = new Reading(new double[] { 10, values[1], values[2], values[3], 0, 0, 0, 0, 0, 0, 1, values[4] });
          replay.Update(frame, true, 25, t.AddMilliseconds(values[0]));
          replayed += 1;
          if(values[4] > 0 && values[1] > 1) {
            releasedYet = true;
          }
          // releasedYet turns true at the first frame with positive N and B above 1 W. After that,
          // frames with N = 0, B above 1 and Power 0 count as idle.
          if(releasedYet && values[4] == 0 && values[1] > 1 && replay.Power(frame) == 0) {
            idle += 1;
          }
          // Every frame with positive N must show full PEP, whether or not a release has been
          // seen.
          if(values[4] > 0) {
            AssertReplayActive(replay, frame);
          }
        }
        // The replay must cover more than 900 rows and find more than 20 idle frames.
        Assert(replayed > 900 && idle > 20, "Replay rilascio USB reale: PEP trattenuta rimossa solo con AVG zero persistente", r);
      }
      // No Update call is made here; Power and BarPower are read from a fresh state. In the
      // default PEP mode the number shows B for both frames, and the bars follow D even when N is
      // 0.
      var ssbMode = new DisplayState();
      var ssbPower = new Reading(new double[] { 10, 92.14, 1.16, 90.78, 0, 0, 0, 0, 0, 0, 1, 34.86 });
      // This frame is the same as the one above except that D is 6.91 and N is 0.
      var ssbDummy = new Reading(new double[] { 10, 92.14, 1.16, 6.91, 0, 0, 0, 0, 0, 0, 1, 0 });
      Assert(ssbMode.Power(ssbPower) == ssbMode.Power(ssbDummy) && ssbMode.BarPower(ssbPower) == 90.78 && ssbMode.BarPower(ssbDummy) == 6.91, "LSB: PeP B fermo, strumenti seguono D anche con N a zero", r);
      // Average switches the number and the bar to N. The needle value AnalogPower follows D but
      // is zeroed when N is 0, while BarPower keeps D.
      ssbMode.Average = true;
      Assert(ssbMode.Power(ssbPower) == 34.86 && ssbMode.BarValue(ssbPower) == 34.86 && ssbMode.Power(ssbDummy) == 0 && ssbMode.BarValue(ssbDummy) == 0, "LSB: numero e barra AVG seguono N", r);
      Assert(ssbMode.AnalogPower(ssbDummy) == 0 && ssbMode.AnalogPower(ssbPower) == 90.78 && ssbMode.BarPower(ssbDummy) == 6.91, "Ago: sopprime D con N zero, senza modificare le barre digitali", r);
      // A sample with D 3.49 but B and N at 0 is a spike at rest. BarPower must report 0 and AUTO
      // must stay on its lowest range, 5 W, while SmeterPower on the Reading keeps 3.49.
      var idleSample = new Reading(new double[] { 20, 0, 1, 3.49, 0, 0, 0, 0, 0, 0, 1, 0 });
      ssbMode.Update(idleSample, true, 0, t);
      Assert(idleSample.SmeterPower == 3.49 && ssbMode.BarPower(idleSample) == 0 && ssbMode.Scale.Current == 5, "Riposo: picco D con B e N nulli escluso dagli strumenti e da AUTO", r);
      Assert(Math.Abs(NeedleMotion.StepDigitalBar(1, 0, .240, true) - .05) < .00001, "Barra PeP: decay al 95 percento in 240 ms", r);
      // TxSeconds adds the time between valid transmit samples: two samples 3 s apart give 3. Peak
      // keeps B.
      var txTime = new DisplayState();
      var txPower = new Reading(new double[] { 10, 11.7, 1.2, 11.2, 0, 0, 0, 0, 0, 0, 1, 11.1 });
      txTime.Update(txPower, true, 0, t);
      txTime.Update(txPower, true, 0, t.AddSeconds(3));
      Assert(txTime.TxSeconds == 3 && txTime.Peak == 11.7, "Tempo TX e picco PC su campioni coerenti", r);
      // A brief RF dip does not end the session: the idle release frame at 1.1 s and the zero
      // frame at 2.1 s are followed by RF again, so TX TIME reads 2.4 at 2.4 s.
      var txSession = new DisplayState();
      txSession.Update(txPower, true, 0, t);
      txSession.Update(txPower, true, 0, t.AddSeconds(1));
      // release is the idle Reading from the checks above.
      txSession.Update(release, true, 0, t.AddMilliseconds(1100));
      txSession.Update(txPower, true, 0, t.AddSeconds(2));
      var txIdle = new Reading(new double[] { 20, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0 });
      // txIdle has B, D and N all at 0, a plain receive frame.
      txSession.Update(txIdle, true, 0, t.AddMilliseconds(2100));
      txSession.Update(txPower, true, 0, t.AddMilliseconds(2400));
      Assert(txSession.TxSeconds == 2.4, "TX TIME continua dopo un breve calo RF", r);
      txSession.Update(txIdle, true, 0, t.AddMilliseconds(2500));
      txSession.Update(txIdle, true, 0, t.AddMilliseconds(3300));
      Assert(txSession.TxSeconds == 2.4, "TX TIME conservato in RX dopo il rilascio", r);
      // The time stays at 2.4 through 3.3 s and resets by 5.5 s, about 3 s after the last RF at
      // 2.4 s. The next transmission starts again from 0.
      txSession.Update(txIdle, true, 0, t.AddMilliseconds(5500));
      Assert(txSession.TxSeconds == 0, "TX TIME azzerato circa tre secondi dopo la fine RF", r);
      txSession.Update(txPower, true, 0, t.AddSeconds(6));
      Assert(txSession.TxSeconds == 0, "TX TIME riparte da zero alla TX successiva", r);
      // A stale sample 17 s later must not add to TxSeconds.
      txTime.Update(txPower, false, 0, t.AddSeconds(20));
      Assert(txTime.TxSeconds == 3, "Dati scaduti non incrementano il tempo TX", r);
      // A clone taken before a manual 10 W update with 11.7 W input. Overflow affects only
      // drawing, so both the Reading and its Values array must stay as they were.
      double[] before = (double[])txPower.Values.Clone();
      powerScale.Update(txPower.Pep, 10, t);
      Assert(txPower.Pep == 11.7 && txPower.Values[3] == before[3], "Overflow solo grafico: letture originali conservate", r);
      // Optional replay of a raw capture file, parsed in one Feed call. It must give at least 1400
      // frames and no rejections.
      string releaseCapture = System.IO.Path.Combine(root, "verifiche", "tx_frequenza_20261101_222721_raw.txt");
      if(System.IO.File.Exists(releaseCapture)) {
        var releaseReplay = new FrameParser();
        releaseReplay.Feed(System.IO.File.ReadAllText(releaseCapture));
        Assert(releaseReplay.Frames >= 1400 && releaseReplay.Rejected == 0, "Replay cattura USB reale completa senza scarti", r);
      }
      // CycleSecondary rotates SWR, dBm, REF and back to SWR. dBm of 11.7 W is 10·log10(11700 mW)
      // ≈ 40.68.
      var digitalMode = new DisplayState();
      Assert(digitalMode.SecondaryTitle == "SWR" && digitalMode.SecondaryValue(txPower) == 1.2, "MODE inizia da SWR", r);
      digitalMode.CycleSecondary();
      Assert(digitalMode.SecondaryTitle == "dBm" && Math.Abs(digitalMode.SecondaryValue(txPower) - 10 * Math.Log10(11700)) < .001, "MODE passa a dBm", r);
      digitalMode.CycleSecondary();
      Assert(digitalMode.SecondaryTitle == "REF" && Math.Abs(digitalMode.SecondaryValue(txPower) - txPower.Ref) < .00001, "MODE passa a REF calcolata", r);
      digitalMode.CycleSecondary();
      Assert(digitalMode.SecondaryTitle == "SWR" && txPower.Pep == 11.7, "MODE torna a SWR senza alterare i dati", r);

      // CycleMode advances the bar and the secondary value together: AVG/SWR, PEP/dBm, REF/REF,
      // then back. In PEP mode the bar shows D (8), not B (10).
      var barMode = new DisplayState();
      var avgPower = new Reading(new double[] { 10, 10, 2, 8, 0, 0, 0, 0, 0, 0, 1, 5 });
      Assert(barMode.BarTitle == "AVG" && barMode.BarValue(avgPower) == 5 && barMode.SecondaryTitle == "SWR", "MODE: iniziale AVG e SWR", r);
      barMode.CycleMode();
      Assert(barMode.BarTitle == "PEP" && barMode.BarValue(avgPower) == 8 && barMode.SecondaryTitle == "dBm", "MODE: un clic avanza barra e numero a PEP/dBm", r);
      barMode.CycleMode();
      Assert(barMode.BarTitle == "REF" && barMode.BarValue(avgPower) == avgPower.Ref && barMode.SecondaryTitle == "REF", "MODE: secondo clic REF/REF", r);
      barMode.CycleMode();
      Assert(barMode.BarMode == 0 && barMode.Secondary == 0 && avgPower.Pep == 10, "MODE: terzo clic ritorna AVG/SWR senza alterare dati", r);

      // Hold checks. By default an automatic peak is kept with the LED off and expires 5 s after
      // the last RF sample. StartHold latches a permanent value that later higher readings and
      // further clicks do not replace. ReleaseHold and Reset clear it.
      var higher = new Reading(new[] { 10, 30, 1.2, 30, 0, 0, 0, 0, 0, 0, 1, 25 });
      var hold = new DisplayState();
      hold.Update(txPower, true, 50, t);
      Assert(!hold.Hold && hold.Peak == txPower.Pep, "Default HOLD automatico con LED spento e picco disponibile", r);
      // 4999 ms after the sample the peak survives; at exactly 5 s it clears.
      hold.TickHold(t.AddMilliseconds(4999));
      Assert(hold.Peak == txPower.Pep, "Picco automatico conservato prima di 5s", r);
      hold.TickHold(t.AddSeconds(5));
      Assert(hold.Peak == 0 && !hold.Hold, "Picco automatico azzerato a 5s senza RF", r);
      hold.Update(txPower, true, 50, t.AddSeconds(6));
      // A cloned Reading at 7 s counts as a new sample, not as the same frozen instance.
      hold.Update(new Reading((double[])txPower.Values.Clone()), true, 50, t.AddSeconds(7));
      hold.StartHold(txPower, true, t.AddSeconds(7));
      // 30 W arriving after the latch leaves HoldValue at 11.7 while Power shows 30 live.
      hold.Update(higher, true, 50, t.AddSeconds(8));
      Assert(hold.HoldLatched && hold.HoldValue == txPower.Pep && hold.Power(higher) == 30, "HOLD permanente blocca riquadro ma lascia primaria live", r);
      // Two minutes later the automatic peak has expired but the latched value stays.
      hold.TickHold(t.AddMinutes(2));
      Assert(hold.Peak == 0 && hold.HoldValue == txPower.Pep && hold.Hold, "Permanente conserva valore oltre la scadenza automatica", r);
      hold.StartHold(higher, true, t.AddMinutes(2));
      Assert(hold.HoldValue == txPower.Pep, "Nuovo clic non sostituisce il valore permanente", r);
      hold.ReleaseHold();
      Assert(!hold.Hold && hold.HoldValue == 0, "Rilascio torna al picco automatico gia scaduto", r);
      // Thirteen samples one second apart, from 0 to 12 s. Each one restarts the 5 s window, so
      // the peak survives until 17 s.
      var peakPresence = new DisplayState();
      for(int i = 0; i <= 12; i++) {
        peakPresence.Update(new Reading((double[])txPower.Values.Clone()), true, 50, t.AddSeconds(i));
      }
      Assert(peakPresence.Peak == txPower.Pep && !peakPresence.Hold, "Trasmissione continua non azzera il picco ogni 5s", r);
      peakPresence.TickHold(t.AddSeconds(16.999));
      Assert(peakPresence.Peak == txPower.Pep, "Cinque secondi contati dall'ultimo campione RF", r);
      peakPresence.TickHold(t.AddSeconds(17));
      Assert(peakPresence.Peak == 0, "Picco scade 5s dopo fine RF", r);
      hold.Reset();
      Assert(!hold.Hold && hold.Peak == 0, "Disconnessione cancella permanente e picco automatico", r);
      // The dialog receives the preferences, the port list and null. TryAccept(connect) validates
      // the fields and returns false on bad input.
      var settingsModel = new Preferences { UsbPort = "COM16", LanHost = "192.168.0.7", LanPort = 7120 };
      using(var dialog = new SettingsDialog(settingsModel, new[] { "COM16", "COM7" }, null)) {
        dialog.Ports.Text = "COM0";
        // COM0 and a full URL in place of a host are both refused.
        Assert(!dialog.TryAccept(false), "Configurazione respinge COM non valida", r);
        dialog.Ports.Text = "com16";
        dialog.Host.Text = "http://192.168.0.7:7120";
        Assert(!dialog.TryAccept(false), "Configurazione respinge URL al posto del solo host", r);
        dialog.Host.Text = " fx778.lan ";
        dialog.TcpPort.Value = 7022;
        // com16 is normalized to COM16, the host is trimmed, and the TCP port is kept as entered.
        Assert(dialog.TryAccept(false) && dialog.SelectedPort == "COM16" && dialog.SelectedHost == "fx778.lan" && dialog.SelectedTcpPort == 7022, "Configurazione valida normalizzata, porta TCP conservata", r);
        // The preferences object must stay untouched until the settings are applied.
        Assert(settingsModel.LanHost == "192.168.0.7" && settingsModel.LanPort == 7120, "Dialogo non modifica preferenze o dispositivo prima di Salva", r);
      }
      // La configurazione salvata si avvia automaticamente, ma un errore USB non blocca l'interfaccia.
      string autoRoot = System.IO.Path.Combine(root, "verifiche", "startup_test");
      // Scratch root for the startup checks. Its impostazioni.xml is rewritten several times
      // below, and each MainForm created afterwards reads the latest version.
      System.IO.Directory.CreateDirectory(System.IO.Path.Combine(autoRoot, "config"));
      // COM65000 is a port expected to be absent, so the automatic connect must fail without
      // freezing the window.
      new Preferences { UsbPort = "COM65000", Width = 729 }.Save(System.IO.Path.Combine(autoRoot, "config", "impostazioni.xml"));
      // Autoconnect is true, so showing the form must start the saved link by itself. The loop
      // pumps messages for up to 3 s until the link's Work task completes.
      using(var auto = new MainForm(autoRoot, true)) {
        auto.Show();
        DateTime deadline = DateTime.UtcNow.AddSeconds(3);
        while(DateTime.UtcNow < deadline && (auto.Current == null || !auto.Current.Work.IsCompleted)) {
          Application.DoEvents(); System.Threading.Thread.Sleep(10);
        }
        Assert(auto.Current != null && auto.Current.Name == "USB COM65000", "Avvio finestra collega automaticamente la porta salvata", r);
        // Work finishes without Opened, which means the error was absorbed inside the link.
        Assert(auto.Current.Work.IsCompleted && !auto.Current.Opened, "Porta assente: errore gestito senza bloccare la finestra", r);
        // Current becomes null only after pending messages run, hence the short pumping loop.
        auto.Disconnect();
        for(int i = 0; i < 10; i++) {
          Application.DoEvents();
          System.Threading.Thread.Sleep(10);
        }
        Assert(auto.Current == null, "OFF rispetta la disconnessione dopo avvio automatico", r);
        auto.Close();
      }
      // Loopback server on a free port that serves three sessions in turn: the saved-LAN start,
      // the right-click return to LAN, and SETUP's save and connect.
      var startupServer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      startupServer.Start();
      int startupPort = ((System.Net.IPEndPoint)startupServer.LocalEndpoint).Port;
      System.Threading.Tasks.Task startupServerTask = System.Threading.Tasks.Task.Run(delegate() {
        for(int attempt = 0; attempt < 3; attempt++) {
          using(System.Net.Sockets.TcpClient client = startupServer.AcceptTcpClient()) {
            // For each session it reads one request chunk of up to 64 bytes, sends one fixture
            // frame, then keeps reading until the client closes the connection.
            System.Net.Sockets.NetworkStream desktop = client.GetStream(); client.ReceiveTimeout = 3000;
            byte[] request = new byte[64]; desktop.Read(request, 0, request.Length);
            byte[] live = System.Text.Encoding.ASCII.GetBytes(Fixture); desktop.Write(live, 0, live.Length);
            do { } while(desktop.Read(request, 0, request.Length) > 0);
          }
        }
      });
      // Switches the saved transport to LAN on the test port, keeping the absent USB port as the
      // other choice.
      new Preferences { LastUsb = false, LanHost = "127.0.0.1", LanPort = startupPort, UsbPort = "COM65000", Width = 729 }.Save(System.IO.Path.Combine(autoRoot, "config", "impostazioni.xml"));
      using(var lanStart = new MainForm(autoRoot, true)) {
        lanStart.Show();
        DateTime lanStartDeadline = DateTime.UtcNow.AddSeconds(4);
        // Waits up to 4 s for the first decoded frame, which proves the saved LAN started without
        // any keyboard or USB step.
        while(DateTime.UtcNow < lanStartDeadline && (lanStart.Current == null || lanStart.Current.Latest == null)) {
          Application.DoEvents(); System.Threading.Thread.Sleep(5);
        }
        Assert(lanStart.Current != null && lanStart.Current.Name == "LAN 127.0.0.1:" + startupPort && lanStart.Current.Latest != null, "Avvio LAN salvata riceve dati senza Alt+L o USB", r);
        // The transport button names the other transport: USB ON while on LAN and LAN ON while on
        // USB.
        Assert(lanStart.TransportChoice.Text == "USB ON", "In LAN il tasto indica USB ON", r);
        // A left click chooses USB, saves LastUsb and connects even though the port is absent.
        lanStart.ChooseTransport(MouseButtons.Left);
        DateTime preparedDeadline = DateTime.UtcNow.AddSeconds(3);
        while(DateTime.UtcNow < preparedDeadline && !lanStart.Current.Work.IsCompleted) {
          Application.DoEvents();
          System.Threading.Thread.Sleep(5);
        }
        Assert(lanStart.Prefs.LastUsb && lanStart.Current.Name == "USB COM65000" && lanStart.TransportChoice.Text == "LAN ON", "USB scelto: tasto indica LAN ON, anche con porta assente", r);
        // A right click goes back to LAN and the server's second session supplies data.
        lanStart.ChooseTransport(MouseButtons.Right);
        DateTime lanStartDeadline2 = DateTime.UtcNow.AddSeconds(4);
        while(DateTime.UtcNow < lanStartDeadline2 && lanStart.Current.Latest == null) {
          Application.DoEvents();
          System.Threading.Thread.Sleep(5);
        }
        Assert(!lanStart.Prefs.LastUsb && lanStart.Current.Latest != null && lanStart.TransportChoice.Text == "USB ON", "Click destro ritorna alla LAN, riceve dati e mostra USB ON", r);
        lanStart.Disconnect();
        lanStart.Close();
      }
      // SETUP on a form without autoconnect. USB and LAN are exclusive choices. TryAccept(true)
      // requires a host when LAN is chosen. TryAccept(false) saves without a COM port and without
      // connecting. ApplySettings connects only when ConnectRequested is set.
      using(MainForm setupTestForm = new MainForm(autoRoot, false)) using(SettingsDialog dialog = new SettingsDialog(setupTestForm.Prefs, new string[0], null)) {
        setupTestForm.OfflinePreview = true;
        dialog.UseUsb.Checked = true;
        Assert(dialog.SelectedUsb && !dialog.UseLan.Checked, "SETUP: scelta USB esclude LAN", r);
        dialog.UseLan.Checked = true;
        dialog.Host.Text = "";
        Assert(!dialog.TryAccept(true), "SETUP LAN richiede host", r);
        dialog.Host.Text = "127.0.0.1";
        dialog.TcpPort.Value = startupPort;
        dialog.Ports.Text = "";
        Assert(dialog.TryAccept(false) && !dialog.ConnectRequested && !dialog.SelectedUsb, "SETUP: Salva LAN non richiede COM e non avvia connessione", r);
        setupTestForm.ApplySettings(dialog);
        // Save alone must persist LAN as the transport, seen through a fresh Load, while Current
        // stays null.
        Assert(setupTestForm.Current == null && !Preferences.Load(System.IO.Path.Combine(autoRoot, "config", "impostazioni.xml")).LastUsb, "SETUP: solo Salva conserva trasporto senza connettere", r);
        Assert(dialog.TryAccept(true) && dialog.ConnectRequested, "SETUP: Salva e connetti esplicito", r);
        // This second ApplySettings connects and takes the server's third session.
        setupTestForm.ApplySettings(dialog);
        DateTime setupDeadline = DateTime.UtcNow.AddSeconds(4);
        while(DateTime.UtcNow < setupDeadline && setupTestForm.Current.Latest == null) {
          Application.DoEvents();
          System.Threading.Thread.Sleep(5);
        }
        Assert(setupTestForm.Current.Latest != null && setupTestForm.Current.Name.StartsWith("LAN "), "SETUP: Salva e connetti riceve dati nel trasporto scelto", r);
        setupTestForm.Disconnect();
      }
      // The server task ends after its third session. If a session threw, Wait rethrows it here
      // and the self-test stops.
      Assert(startupServerTask.Wait(3000), "Sessioni LAN avvio e SETUP chiuse regolarmente", r);
      // Uses pathRoot, which holds the English choice from the first-run check. Selecting index 0
      // in the private language combo must switch the form to Italian at once, which shows in the
      // tooltip text.
      using(MainForm languageForm = new MainForm(pathRoot, false)) using(SettingsDialog dialog = new SettingsDialog(languageForm.Prefs, new string[0], null)) {
        languageForm.OfflinePreview = true;
        // The language list is the dialog's own: Italiano first, English second.
        ((ComboBox)typeof(SettingsDialog).GetField("language", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).SelectedIndex = 0;
        bool languageAccepted = dialog.TryAccept(false);
        languageForm.ApplySettings(dialog);
        Assert(languageAccepted && languageForm.Prefs.Language == "it" && languageForm.Current == null && languageForm.TransportChoice.ToolTipText.StartsWith("Clic sinistro"), "SETUP: lingua scelta applicata subito alla finestra", r);
      }
      // The listener is stopped only now, after all three sessions have been served.
      startupServer.Stop();
      // Autoconnect is false, so even with a saved LAN configuration, Show must not open a link.
      using(MainForm noAutoconnect = new MainForm(autoRoot, false)) {
        noAutoconnect.Show(); Application.DoEvents();
        Assert(noAutoconnect.Current == null, "Anteprime e controlli offline non aprono la seriale", r);
        noAutoconnect.Close();
      }
      // View 0 saved on disk is not restored at start. The form opens on view 1, and view 0 is
      // reached with Ctrl+Z.
      new Preferences { View = 0, LanHost = "192.168.10.179", LastUsb = false }.Save(System.IO.Path.Combine(autoRoot, "config", "impostazioni.xml"));
      using(MainForm startupView = new MainForm(autoRoot, false)) {
        startupView.OfflinePreview = true; startupView.Show();
        Assert(startupView.Prefs.View == 1 && startupView.Digital.Visible, "Vista originale salvata torna al digitale, pannello digitale visibile", r);
        const BindingFlags privatePanel = BindingFlags.Instance | BindingFlags.NonPublic;
        // OnKeyDown is protected, so it is invoked on the form by reflection with Ctrl+Z.
        typeof(Control).GetMethod("OnKeyDown", privatePanel).Invoke(startupView, new object[] { new KeyEventArgs(Keys.Z | Keys.Control) });
        Assert(startupView.Prefs.View == 0 && startupView.Meter.Visible, "Ctrl+Z richiama vista originale conservata", r);
        // SwitchFront leaves view 0 for the digital view.
        startupView.SwitchFront();
        Assert(startupView.Prefs.View == 1 && startupView.Digital.Visible, "Cambio vista torna al digitale dalla vista originale", r);
        // The bar view has no keys: a horizontal swipe over it, as on the front panels, leaves it.
        startupView.SetView(0, false);
        // A left drag from (100, 200) to (300, 210) on the bar view, 200 px across and 10 px down,
        // counts as a horizontal swipe.
        typeof(Control).GetMethod("OnMouseDown", privatePanel).Invoke(startupView.Meter, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 100, 200, 0) });
        typeof(Control).GetMethod("OnMouseUp", privatePanel).Invoke(startupView.Meter, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 300, 210, 0) });
        Assert(startupView.Prefs.View == 1 && startupView.Digital.Visible, "Vista originale: trascinamento orizzontale torna al digitale", r);
        startupView.Close();
      }
      // Analog animation driven by the form's own timer. The needle starts at 0 and a real sample
      // is delivered. After 65 ms it must sit between 0 and its target; after 650 ms it must rest
      // exactly on the target with the timer stopped.
      using(MainForm animationView = new MainForm(autoRoot, false)) {
        animationView.Show();
        animationView.SetView(2, false);
        animationView.SetScale(25);
        animationView.Preview(new Reading(new double[] { 10, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0 }));
        Application.DoEvents();
        // The reading is fed with OfflinePreview cleared and restored right after, so only that
        // one call runs with the flag off.
        animationView.OfflinePreview = false;
        animationView.Analog.RefreshReading(txPower, true);
        animationView.OfflinePreview = true;
        const BindingFlags analogFlags = BindingFlags.Instance | BindingFlags.NonPublic;
        // Private FrontPanel fields read by reflection: needlePower is the drawn needle position
        // and animation is the Windows Forms timer that moves it.
        var powerField = typeof(FrontPanel).GetField("needlePower", analogFlags);
        var animationField = typeof(FrontPanel).GetField("animation", analogFlags);
        double intermediate = (double)powerField.GetValue(animationView.Analog);
        System.Diagnostics.Stopwatch analogTiming = System.Diagnostics.Stopwatch.StartNew();
        while(analogTiming.ElapsedMilliseconds < 65) {
          Application.DoEvents(); System.Threading.Thread.Sleep(2);
        }
        double afterShortUsbGap = (double)powerField.GetValue(animationView.Analog);
        // The target is PowerPosition of D (SmeterPower) on the 25 W range.
        double analogTarget = AnalogScale.PowerPosition(txPower.SmeterPower, 25);
        Assert(intermediate == 0 && afterShortUsbGap > 0 && afterShortUsbGap < analogTarget, "Finestra reale: ago si muove tra due campioni USB", r);
        while(analogTiming.ElapsedMilliseconds < 650) {
          Application.DoEvents(); System.Threading.Thread.Sleep(2);
        }
        Assert((double)powerField.GetValue(animationView.Analog) == analogTarget && !((System.Windows.Forms.Timer)animationField.GetValue(animationView.Analog)).Enabled, "Finestra reale: ago assestato e timer fermo", r);
        animationView.OfflinePreview = false;
        animationView.Analog.RefreshReading(new Reading(new double[] { 10, 20, 1.5, 20, 0, 0, 0, 0, 0, 0, 1, 20 }), true);
        animationView.OfflinePreview = true;
        // The needle is captured after a 20 W frame; then AUTO is forced to 5 W and a zero frame
        // delivered. The needle must keep its position with the timer still running, and 120 ms
        // later be lower but above 0, so a range change does not cut the PEP decay short.
        double beforeScaleChange = (double)powerField.GetValue(animationView.Analog);
        animationView.Display.Scale.Current = 5;
        animationView.OfflinePreview = false;
        animationView.Analog.RefreshReading(new Reading(new double[] { 10, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0 }), true);
        animationView.OfflinePreview = true;
        Assert((double)powerField.GetValue(animationView.Analog) == beforeScaleChange && ((System.Windows.Forms.Timer)animationField.GetValue(animationView.Analog)).Enabled, "PEP: cambio scala AUTO a zero non tronca il decay", r);
        var decayTiming = System.Diagnostics.Stopwatch.StartNew();
        while(decayTiming.ElapsedMilliseconds < 120) {
          Application.DoEvents(); System.Threading.Thread.Sleep(2);
        }
        double afterScaleDecay = (double)powerField.GetValue(animationView.Analog);
        Assert(afterScaleDecay > 0 && afterScaleDecay < beforeScaleChange, "PEP: ago scende progressivamente tra i frame dopo cambio scala", r);
        // Hiding the analog panel must stop its timer.
        animationView.SetView(1, false);
        Assert(!((System.Windows.Forms.Timer)animationField.GetValue(animationView.Analog)).Enabled, "Cambio vista interrompe animazione nascosta", r);
        animationView.Close();
      }
      // The same checks on the digital panel, where needlePower is the primary bar and secondBar
      // the secondary one.
      using(MainForm digitalAnimationView = new MainForm(autoRoot, false)) {
        digitalAnimationView.OfflinePreview = true;
        digitalAnimationView.Show();
        digitalAnimationView.SetView(1, false);
        digitalAnimationView.SetScale(25);
        digitalAnimationView.Preview(txPower);
        Application.DoEvents();
        const BindingFlags digitalFlags = BindingFlags.Instance | BindingFlags.NonPublic;
        var primary = typeof(FrontPanel).GetField("needlePower", digitalFlags);
        var secondary = typeof(FrontPanel).GetField("secondBar", digitalFlags);
        var timer = typeof(FrontPanel).GetField("animation", digitalFlags);
        double initialPrimary = (double)primary.GetValue(digitalAnimationView.Digital);
        double initialBar = (double)secondary.GetValue(digitalAnimationView.Digital);
        Reading releasedRf = new Reading(new double[] { 10, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0 });
        // The range is forced down to 5 W before the zero frame, as in the analog check.
        digitalAnimationView.Display.Scale.Current = 5;
        digitalAnimationView.OfflinePreview = false;
        digitalAnimationView.Digital.RefreshReading(releasedRf, true);
        digitalAnimationView.OfflinePreview = true;
        Assert((double)primary.GetValue(digitalAnimationView.Digital) == initialPrimary && (double)secondary.GetValue(digitalAnimationView.Digital) == initialBar, "Digitale: il decay continua durante il cambio scala a zero", r);
        // The numbers drop to 0 at once; only the drawn bars decay, and the source Reading is
        // untouched.
        Assert(digitalAnimationView.Display.Power(releasedRf) == 0 && digitalAnimationView.Display.BarValue(releasedRf) == 0 && txPower.Pep == 11.7, "Digitale: numeri e dati grezzi non seguono le code grafiche", r);
        var timing = System.Diagnostics.Stopwatch.StartNew();
        while(timing.ElapsedMilliseconds < 150) {
          Application.DoEvents(); System.Threading.Thread.Sleep(2);
        }
        Assert((double)primary.GetValue(digitalAnimationView.Digital) > 0 && (double)primary.GetValue(digitalAnimationView.Digital) < initialPrimary && (double)secondary.GetValue(digitalAnimationView.Digital) > 0 && (double)secondary.GetValue(digitalAnimationView.Digital) < initialBar && ((System.Windows.Forms.Timer)timer.GetValue(digitalAnimationView.Digital)).Enabled, "Digitale: entrambe le barre scendono progressivamente", r);
        // Switching BarMode to 2 (REF) must zero the secondary trace while leaving the primary
        // decay where it was.
        digitalAnimationView.Display.BarMode = 2;
        double afterFreeze = (double)primary.GetValue(digitalAnimationView.Digital);
        digitalAnimationView.OfflinePreview = false;
        digitalAnimationView.Digital.RefreshReading(releasedRf, true);
        digitalAnimationView.OfflinePreview = true;
        Assert((double)secondary.GetValue(digitalAnimationView.Digital) == 0 && (double)primary.GetValue(digitalAnimationView.Digital) == afterFreeze, "Digitale: cambio AVG/PEP/REF resetta solo la traccia selezionata", r);
        // Waits up to 4.5 s from the start of timing for the timer to stop on its own; the primary
        // must then be exactly 0.
        while(timing.ElapsedMilliseconds < 4_500 && ((System.Windows.Forms.Timer)timer.GetValue(digitalAnimationView.Digital)).Enabled) {
          Application.DoEvents();
          System.Threading.Thread.Sleep(2);
        }
        Assert((double)primary.GetValue(digitalAnimationView.Digital) == 0 && !((System.Windows.Forms.Timer)timer.GetValue(digitalAnimationView.Digital)).Enabled, "Digitale: assestamento spegne il timer senza coda infinita", r);
        digitalAnimationView.OfflinePreview = false;
        // A new sample restarts the animation, so hiding the view must be what stops the timer.
        digitalAnimationView.Digital.RefreshReading(txPower, true);
        digitalAnimationView.OfflinePreview = true;
        digitalAnimationView.SetView(2, false);
        Assert(!((System.Windows.Forms.Timer)timer.GetValue(digitalAnimationView.Digital)).Enabled, "Digitale: timer fermo quando la vista e nascosta", r);
        digitalAnimationView.Close();
      }
      // Needle checks on every range. The needle is read right after Preview, with no message
      // pumping, so Preview must place it directly.
      using(MainForm analogDirection = new MainForm(autoRoot, false)) {
        analogDirection.OfflinePreview = true; analogDirection.Show();
        analogDirection.SetView(2, false);
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        var power = typeof(FrontPanel).GetField("needlePower", flags);
        var swr = typeof(FrontPanel).GetField("needleSwr", flags);
        bool directionMatches = true;
        // Power ratios 0, 0.05, 0.15, 0.3, 0.5, 0.75 and 1 must land on ticks 0, 0.16, 0.34, 0.5,
        // 0.66, 0.84 and 1. SWR 3 must land on 0.5.
        double[] ratios = new double[] { 0, .05, .15, .3, .5, .75, 1 };
        double[] expectedTicks = new double[] { 0, .16, .34, .5, .66, .84, 1 };
        foreach(int range in PowerScale.Ranges) {
          analogDirection.SetScale(range);
          for(int i = 0; i < ratios.Length; i++) {
            double incomingPower = range * ratios[i];
            // B and D carry the test power and N gets 80% of it, so the AVG figure differs from
            // the needle source.
            double[] readingValues = new double[] { 10, 0, 3, 0, 0, 0, 0, 0, 0, 0, 1, 0 };
            readingValues[1] = incomingPower;
            readingValues[3] = incomingPower;
            readingValues[11] = incomingPower * .8;
            Reading reading = new Reading(readingValues);
            analogDirection.Preview(reading);
            directionMatches &= Math.Abs((double)power.GetValue(analogDirection.Analog) - expectedTicks[i]) < .000000001 && (double)swr.GetValue(analogDirection.Analog) == .5 && analogDirection.Display.Power(reading) == incomingPower && reading.Pep == incomingPower;
          }
        }
        Assert(directionMatches, "Vista reale: potenza ricevuta coincide con ogni tacca su tutti i nove fondoscala", r);
        analogDirection.SetScale(200);
        analogDirection.Display.Average = true;
        // In Average mode on 200 W the needle follows D: 60/200 = 0.3 gives 0.5. The number shows
        // N (45), and B stays 100.
        Reading averagePower = new Reading(new double[] { 10, 100, 2, 60, 0, 0, 0, 0, 0, 0, 1, 45 });
        analogDirection.Preview(averagePower);
        Assert((double)power.GetValue(analogDirection.Analog) == .5 && analogDirection.Display.Power(averagePower) == 45 && averagePower.Pep == 100, "Vista AVG: lancetta indica D 60 W, numero AVG N 45 W, B 100 W", r);
        analogDirection.Close();
      }
      using(MainForm digitalAvg = new MainForm(autoRoot, false)) {
        digitalAvg.OfflinePreview = true; digitalAvg.Show();
        digitalAvg.SetView(1, false);
        digitalAvg.Preview(txPower);
        Application.DoEvents();
        // Buttons are found by their caption. If a caption changes, the variable stays null and
        // the following call throws.
        FrontButton mode = null;
        foreach(Control c in digitalAvg.Digital.Controls) {
          if(c.Text == "MODE") {
            mode = (FrontButton)c;
          }
        }
        mode.PerformClick();
        Assert(digitalAvg.Display.BarMode == 0 && digitalAvg.Display.Secondary == 1, "MODE digitale cambia solo il valore giallo", r);
        // A right-button MouseUp on MODE goes through the protected handler and must change
        // neither the view nor the selections.
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mode, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 8, 8, 0) });
        Assert(digitalAvg.Prefs.View == 1 && digitalAvg.Display.BarMode == 0 && digitalAvg.Display.Secondary == 1, "MODE digitale destro conserva vista e misure", r);
        digitalAvg.SetView(2, false);
        // targetSecondary is the right-hand needle's target on the analog panel; it must stay on
        // SWR whatever the top value shows.
        var swrTarget = typeof(FrontPanel).GetField("targetSecondary", BindingFlags.Instance | BindingFlags.NonPublic);
        digitalAvg.Preview(txPower);
        double expectedSwr = AnalogScale.SwrPosition(txPower.Swr);
        Assert(Math.Abs((double)swrTarget.GetValue(digitalAvg.Analog) - expectedSwr) < .000001, "Analogico destro resta SWR con dBm in alto", r);
        // CycleMode moves Secondary from dBm to REF; the needle target must not follow.
        digitalAvg.CycleMode();
        digitalAvg.Preview(txPower);
        Assert(digitalAvg.Display.SecondaryTitle == "REF" && Math.Abs((double)swrTarget.GetValue(digitalAvg.Analog) - expectedSwr) < .000001, "Analogico destro resta SWR con REF in alto", r);
        FrontButton analogSecondary = null;
        foreach(Control c in digitalAvg.Analog.Controls) {
          if(c.Text == "MODE") {
            analogSecondary = (FrontButton)c;
          }
        }
        // On the analog panel a right click on MODE returns to the digital view and keeps
        // Secondary at 2 from the earlier changes.
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(analogSecondary, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 8, 8, 0) });
        Assert(digitalAvg.Prefs.View == 1 && digitalAvg.Display.Secondary == 2, "MODE destro analogico ritorna digitale conservando selezioni", r);
        digitalAvg.Close();
      }
      using(MainForm buttonState = new MainForm(autoRoot, false)) {
        buttonState.OfflinePreview = true;
        buttonState.Show(); buttonState.SetView(1, false); buttonState.Preview(txPower);
        Application.DoEvents();
        // Digital panel buttons, looked up by caption. SMETER changes only the bar mode and VISTA
        // switches the view.
        FrontButton smeter = null, view = null, holdButton = null;
        foreach(Control c in buttonState.Digital.Controls) {
          if(c.Text == "SMETER") {
            smeter = (FrontButton)c;
          }
          if(c.Text == "VISTA") {
            view = (FrontButton)c;
          }
          if(c.Text == "HOLD") {
            holdButton = (FrontButton)c;
          }
        }
        smeter.PerformClick();
        Assert(buttonState.Display.BarMode == 1 && buttonState.Display.Secondary == 0 && buttonState.Prefs.View == 1, "SMETER digitale cambia solo barra e mantiene nome/vista", r);
        view.PerformClick();
        Assert(buttonState.Prefs.View == 2 && buttonState.Display.BarMode == 1, "Icona sopra HOLD cambia vista senza cambiare misure", r);
        FrontButton analogSmeter = null, analogView = null;
        foreach(Control c in buttonState.Analog.Controls) {
          if(c.Text == "SMETER") {
            analogSmeter = (FrontButton)c;
          }
          if(c.Text == "VISTA") {
            analogView = (FrontButton)c;
          }
        }
        // The analog panel has no SMETER button; its VISTA button carries the view icon instead.
        Assert(analogSmeter == null && analogView != null && analogView.IconName == "view", "Analogico: cambio vista al posto di SMETER", r);
        FrontButton mode = null;
        foreach(Control c in buttonState.Analog.Controls) {
          if(c.Text == "MODE") {
            mode = (FrontButton)c;
          }
        }
        mode.PerformClick();
        // After the earlier changes, one MODE click on the analog panel moves Secondary to 1 and
        // BarMode to 2.
        Assert(buttonState.Display.Secondary == 1 && buttonState.Display.BarMode == 2, "Analogico MODE conserva ciclo del numero e della barra", r);
        analogView.PerformClick();
        Assert(buttonState.Prefs.View == 1, "Icona vista analogica torna al digitale", r);
        const BindingFlags panelFlags = BindingFlags.Instance | BindingFlags.NonPublic;
        // OnMouseDown and OnMouseUp are protected, so HOLD clicks are simulated by reflection with
        // explicit click counts.
        MethodInfo down = typeof(Control).GetMethod("OnMouseDown", panelFlags), up = typeof(Control).GetMethod("OnMouseUp", panelFlags);
        down.Invoke(holdButton, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 8, 8, 0) });
        up.Invoke(holdButton, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 8, 8, 0) });
        // A single left click latches hold right away and lights the LED red; releasing the button
        // must not unlatch it.
        Assert(buttonState.Display.Hold && buttonState.Display.HoldLatched, "HOLD mouse singolo attiva permanente senza rilascio su MouseUp", r);
        Assert(holdButton.Lit && holdButton.LedColor == System.Drawing.Color.Red, "LED HOLD subito rosso al singolo clic", r);
        buttonState.Preview(higher);
        // A click count of 2 is a double click. It keeps the held value while the main number
        // stays live at 30.
        down.Invoke(holdButton, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 8, 8, 0) });
        up.Invoke(holdButton, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 8, 8, 0) });
        Assert(buttonState.Display.HoldLatched && buttonState.Display.HoldValue == txPower.Pep && buttonState.Display.Power(higher) == 30, "HOLD doppio mantiene riquadro e lascia principale live", r);
        Assert(holdButton.Lit && holdButton.LedColor == System.Drawing.Color.Red, "LED HOLD permanente rosso", r);
        // A right click releases hold without capturing the current reading again.
        down.Invoke(holdButton, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 8, 8, 0) });
        up.Invoke(holdButton, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 8, 8, 0) });
        Assert(!buttonState.Display.Hold && buttonState.Display.Power(higher) == 30, "HOLD mouse destro rilascia senza ricatturare", r);
        Assert(!holdButton.Lit, "LED HOLD spento dopo rilascio destro", r);
        buttonState.Preview(higher);
        // A valid automatic peak alone leaves the LED dark.
        Assert(!holdButton.Lit && !buttonState.Display.Hold, "LED HOLD spento in automatico anche con picco valido", r);
        buttonState.Close();
      }
      // Una LAN locale chiusa a freddo deve ripartire sulla stessa porta, senza usare/salvare USB.
      var reconnectServer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      reconnectServer.Start();
      int reconnectPort = ((System.Net.IPEndPoint)reconnectServer.LocalEndpoint).Port;
      System.Threading.Tasks.Task reconnectTask = System.Threading.Tasks.Task.Run(delegate() {
        for(int sessionNumber = 0; sessionNumber < 2; sessionNumber++) {
          using(System.Net.Sockets.TcpClient client = reconnectServer.AcceptTcpClient()) {
            System.Net.Sockets.NetworkStream desktop = client.GetStream();
            desktop.ReadTimeout = 4000;
            byte[] request = new byte[10];
            int got = 0;
            // Reads until all ten bytes arrive or the client closes; a short read fails the
            // handshake check below.
            while(got < request.Length) {
              int count = desktop.Read(request, got, request.Length - got);
              if(count == 0) {
                break;
              }
              got += count;
            }
            if(got != request.Length || System.Text.Encoding.ASCII.GetString(request) != "<<<<<<<<<<") {
              throw new Exception("Riconnessione: handshake errato");
            }
            byte[] response = System.Text.Encoding.ASCII.GetBytes(Fixture);
            desktop.Write(response, 0, response.Length);
            try {
              do { } while(desktop.ReadByte() >= 0);
            } catch(System.IO.IOException) {
              // Il test locale chiude il socket del vecchio Link.
            }
          }
        }
      });
      try {
        // The first Connect(false) opens LAN on the test port. The front button tagged OFF then
        // disconnects, and a second click must create a new Link to the same host and port without
        // saving USB.
        using(MainForm recover = new MainForm(autoRoot, false)) {
          recover.OfflinePreview = true;
          recover.Show();
          recover.SetView(1, false);
          recover.Prefs.LanHost = "127.0.0.1";
          recover.Prefs.LanPort = reconnectPort;
          recover.Connect(false);
          DateTime recoverDeadline = DateTime.UtcNow.AddSeconds(4);
          while(recover.Current.Latest == null && DateTime.UtcNow < recoverDeadline) {
            Application.DoEvents(); System.Threading.Thread.Sleep(10);
          }
          Assert(recover.Current.Opened && recover.Current.Latest != null && !recover.Prefs.LastUsb, "Connessione reversibile: LAN locale aperta con dati", r);
          FrontButton connection = null;
          foreach(Control control in recover.Digital.Controls) {
            // The power button is identified by its Tag, since its Text is empty while connected.
            if((string)control.Tag == "OFF") {
              connection = (FrontButton)control;
            }
          }
          // Previewing the live reading refreshes the button state before it is inspected.
          recover.Preview(recover.Current.Latest);
          Assert(connection.IconName == "power" && connection.Text == "" && connection.PowerOn, "Connessione attiva: solo simbolo rosso senza ON/OFF", r);
          Link firstLink = recover.Current;
          connection.PerformClick();
          Assert(recover.Current == null && connection.AccessibleName == "Riconnetti", "Tasto frontale disconnette e offre riconnessione", r);
          Assert(!connection.PowerOn && connection.IconName == "power", "Connessione chiusa: stesso simbolo su grigio", r);
          connection.PerformClick();
          DateTime renewDeadline = DateTime.UtcNow.AddSeconds(4);
          while(recover.Current.Latest == null && DateTime.UtcNow < renewDeadline) {
            Application.DoEvents(); System.Threading.Thread.Sleep(10);
          }
          // ReferenceEquals makes sure a new Link was created rather than the old one reused, and
          // the saved settings must still say LAN.
          Assert(!ReferenceEquals(recover.Current, firstLink) && recover.Current.Opened && recover.Current.Latest != null && recover.Current.Name == "LAN 127.0.0.1:" + reconnectPort && !Preferences.Load(System.IO.Path.Combine(autoRoot, "config", "impostazioni.xml")).LastUsb, "Secondo clic riconnette stessa LAN/porta senza passare a USB", r);
          recover.Disconnect();
          recover.Close();
          // Both server sessions must have ended within 4 s of the disconnect.
          Assert(reconnectTask.Wait(4000), "Due sessioni TCP locale concluse regolarmente", r);
        }
      } finally {
        // The listener is stopped even if a check above threw.
        reconnectServer.Stop();
      }
      // Failed USB attempt. Once the Link's Work finishes without opening, ConnectionRunning must
      // be false.
      using(MainForm failUsb = new MainForm(autoRoot, false)) {
        failUsb.OfflinePreview = true; failUsb.Show();
        failUsb.Prefs.UsbPort = "COM65000"; failUsb.Connect(true);
        DateTime usbFailDeadline = DateTime.UtcNow.AddSeconds(3);
        while(!failUsb.Current.Work.IsCompleted && DateTime.UtcNow < usbFailDeadline) {
          Application.DoEvents(); System.Threading.Thread.Sleep(10);
        }
        Link failedLink = failUsb.Current;
        Assert(failedLink.Work.IsCompleted && !failUsb.ConnectionRunning, "Tentativo USB fallito risulta riconnettibile", r);
        // ToggleConnection must start a fresh Link on the same port instead of treating the failed
        // one as running.
        failUsb.ToggleConnection();
        Assert(!ReferenceEquals(failUsb.Current, failedLink) && failUsb.Current.Name == "USB COM65000" && failUsb.Prefs.LastUsb, "Nuovo clic dopo errore riprova la stessa USB", r);
        failUsb.Disconnect();
        failUsb.Close();
      }
      // Comandi al wattmetro su una LAN locale: CH1/2 e antenne arrivano come lettera ripetuta
      // quattro volte; con RF presente il comando antenna non parte.
      var commandServer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      commandServer.Start();
      try {
        using(MainForm commands = new MainForm(autoRoot, false)) {
          commands.OfflinePreview = true; commands.Show(); commands.SetView(1, false);
          commands.Prefs.LanHost = "127.0.0.1";
          commands.Prefs.LanPort = ((System.Net.IPEndPoint)commandServer.LocalEndpoint).Port;
          commands.Connect(false);
          using(System.Net.Sockets.TcpClient meter = commandServer.AcceptTcpClient()) {
            System.Net.Sockets.NetworkStream wire = meter.GetStream();
            wire.ReadTimeout = 3000;
            // Reads exactly count characters, or what arrived before the client closed.
            Func<int, string> receive = count => {
              byte[] buffer = new byte[count]; int got = 0;
              while(got < count) {
                int n = wire.Read(buffer, got, count - got);
                if(n == 0) {
                  break;
                }
                got += n;
              }
              return System.Text.Encoding.ASCII.GetString(buffer, 0, got);
            };
            // Sends one frame and pumps messages until the link holds it as its latest reading.
            Func<string, Reading> deliver = frame => {
              Reading before = commands.Current.Latest; byte[] bytes = System.Text.Encoding.ASCII.GetBytes(frame);
              wire.Write(bytes, 0, bytes.Length);
              DateTime until = DateTime.UtcNow.AddSeconds(4);
              while(ReferenceEquals(commands.Current.Latest, before) && DateTime.UtcNow < until) {
                Application.DoEvents(); System.Threading.Thread.Sleep(5);
              }
              return commands.Current.Latest;
            };
            // Consumes the ten-character handshake before any command is read.
            receive(10);
            // The plain fixture has B at 0, so no RF is present and antenna commands are allowed.
            commands.Preview(deliver(Fixture));
            FrontButton channel = null;
            foreach(Control c in commands.Digital.Controls) {
              if(c.Text == "CH1/2") {
                channel = (FrontButton)c;
              }
            }
            // The CH1/2 button sends s four times.
            channel.PerformClick();
            Assert(receive(4) == "ssss", "CH1/2 frontale invia il cambio canale ripetuto quattro volte", r);
            commands.Command('j', true);
            Assert(receive(4) == "jjjj", "Comando antenna arriva al wattmetro ripetuto quattro volte", r);
            // With PEP at 5 W the antenna command is dropped, so the next characters on the wire
            // are those of the channel command sent after it.
            deliver(Fixture.Replace("B 0.00V", "B 5.00V"));
            // 'q' passed with true must be dropped because B now reads 5; 'o' passed with false
            // still goes out.
            commands.Command('q', true);
            commands.Command('o', false);
            Assert(receive(4) == "oooo", "RF presente: nessun comando antenna inviato", r);
            commands.Disconnect();
          }
          commands.Close();
        }
      } finally {
        // The listener is stopped even if a check above threw.
        commandServer.Stop();
      }
      // Interfaccia comando: fixture hardware reale, conferma posizioni e interblocchi.
      switchReading = new Reading(new double[] { 10, 0, 1, 0, 0, 0, 0, 110, 111, 0, 1, 0 });
      // Static state read by the SwitchDialog callbacks: ReadingData returns switchReading, IsOpen
      // returns switchOpen, and the request callback counts calls and keeps the last code. This
      // lets the test change the input between calls.
      switchOpen = true; requestCount = 0; lastRequest = -1;
      string[] names = new[] { "DIPOLO", "VERTICALE", "LOOP", "DUMMY", "RADIO 1", "RADIO 2", "RADIO 3", "RADIO 4" };
      using(SwitchDialog dialog = new SwitchDialog(names, ReadingData, IsOpen, requestCode => { requestCount++; lastRequest = requestCode; })) {
        // Fields H and I (indices 7 and 8) carry the position codes. 110 and 111 must confirm
        // positions 2 and 4, and an unknown code such as 99 must give 0.
        dialog.ApplyReading(switchReading, true, DateTime.UtcNow);
        Assert(dialog.CanSwitch && dialog.PositionA == 2 && dialog.PositionB == 4, "Switch: posizioni confermate indipendenti A/B", r);
        // Request sends the command, but the shown position stays at 2 until a reading confirms
        // the change.
        dialog.Request(2);
        Assert(requestCount == 1 && lastRequest == 2 && dialog.PositionA == 2, "Switch: comando senza falsa conferma della selezione", r);
        // With B at 5 W, Request must refuse and disable switching.
        switchReading = new Reading(new double[] { 10, 5, 1.2, 5, 0,0,0, 110, 111, 0, 1, 0 });
        dialog.Request(3);
        Assert(requestCount == 1 && !dialog.CanSwitch, "Switch: RF presente blocca il comando al clic", r);
        switchReading = new Reading(new double[] { 10, 0, 1, 0, 0,0,0, 110, 111, 0, 1, 0 });
        // A closed link must block requests and clear the shown positions.
        switchOpen = false;
        dialog.Request(4);
        Assert(requestCount == 1 && dialog.PositionA == 0, "Switch: disconnessione blocca e cancella riscontro", r);
        switchOpen = true;
        // A timestamp four seconds ahead must make this reading count as expired.
        dialog.ApplyReading(switchReading, true, DateTime.UtcNow.AddSeconds(4));
        Assert(!dialog.CanSwitch && dialog.PositionB == 0, "Switch: dati scaduti non mostrano selezione valida", r);
        dialog.ApplyReading(new Reading(new double[] { 10, 0, 1, 0, 0,0,0, 99, 99, 0, 1, 0 }), true, DateTime.UtcNow);
        Assert(dialog.PositionA == 0 && dialog.PositionB == 0, "Switch: codice sconosciuto non inventa una posizione", r);
        // H 0 and I 11 with no RF enable requests again, and the count reaches 2.
        switchReading = new Reading(new double[] { 10, 0, 1, 0, 0,0,0, 0, 11, 0, 1, 0 });
        dialog.Request(7);
        Assert(requestCount == 2 && lastRequest == 7, "Switch: ripresa dati validi riabilita comando", r);
      }
      // Constrain takes the rectangle, an edge code, the ratio, the minimum size, the work area
      // and one more size. Edges use the Windows WM_SIZING codes 1 to 8.
      bool masterRatio = true;
      System.Drawing.Rectangle workArea = new System.Drawing.Rectangle(0, 0, 1920, 1080);
      // For every edge the result must keep width = 1.6 × height within 1 px, fit the 1920×1080
      // work area and respect the 745×535 minimum.
      for(int edge = 1; edge <= 8; edge++) {
        System.Drawing.Rectangle resized = AspectSizing.Constrain(new System.Drawing.Rectangle(100, 100, 1050, 700), edge, 1.6, new System.Drawing.Size(745, 535), workArea, new System.Drawing.Size(1000, 625));
        masterRatio &= Math.Abs(resized.Width - resized.Height * 1.6) <= 1 && workArea.Contains(resized) && resized.Width >= 745 && resized.Height >= 535;
      }
      Assert(masterRatio, "Ridimensionamento mantiene rapporto su tutti gli 8 bordi/angoli", r);
      // An oversized 3000×2500 rectangle at (−50, −50), dragged at the bottom-right corner, must
      // shrink into the work area and keep the ratio.
      var visibleRatio = AspectSizing.Constrain(new System.Drawing.Rectangle(-50, -50, 3000, 2500), 8, 1.6, new System.Drawing.Size(745, 535), workArea, new System.Drawing.Size(1000, 625));
      Assert(workArea.Contains(visibleRatio) && Math.Abs(visibleRatio.Width - visibleRatio.Height * 1.6) <= 1, "Ridimensionamento proporzionale resta nello schermo", r);
      // A 100×50 rectangle dragged on the right edge must grow to at least the minimum size.
      var minimumRatio = AspectSizing.Constrain(new System.Drawing.Rectangle(100, 100, 100, 50), 2, 1.6, new System.Drawing.Size(745, 535), workArea, new System.Drawing.Size(1000, 625));
      Assert(minimumRatio.Width >= 745 && minimumRatio.Height >= 535, "Ridimensionamento rispetta dimensioni minime compatibili", r);
      // Dragging the left edge keeps the right one; dragging the top-left corner keeps the bottom-right one.
      System.Drawing.Rectangle leftDrag = AspectSizing.Constrain(new System.Drawing.Rectangle(100, 100, 1050, 700), 1, 1.6, new System.Drawing.Size(745, 535), workArea, new System.Drawing.Size(1000, 625));
      System.Drawing.Rectangle cornerDrag = AspectSizing.Constrain(new System.Drawing.Rectangle(300, 300, 1050, 700), 4, 1.6, new System.Drawing.Size(745, 535), workArea, new System.Drawing.Size(1000, 625));
      // The anchored edges come from the starting rectangles: 100 + 1050 = 1150 for the left drag,
      // and 300 + 1050 = 1350 and 300 + 700 = 1000 for the top-left corner.
      Assert(leftDrag.Right == 1150 && leftDrag.Top == 100 && cornerDrag.Right == 1350 && cornerDrag.Bottom == 1000, "Ridimensionamento tiene fermo il bordo opposto a quello trascinato", r);
      using(MainForm masterRatioForm = new MainForm(autoRoot, false)) {
        masterRatioForm.OfflinePreview = true;
        masterRatioForm.Show(); Application.DoEvents();
        // The form's own current ratio becomes the expected one, and the proposed rectangle is 120
        // px wider.
        double expectedRatio = (double)masterRatioForm.Width / masterRatioForm.Height;
        System.Drawing.Rectangle proposed = masterRatioForm.Bounds; proposed.Width += 120;
        // 16 bytes hold the Windows RECT of four 32-bit edges that WndProc is expected to rewrite
        // in place.
        IntPtr rectPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
        try {
          System.Runtime.InteropServices.Marshal.StructureToPtr(new WindowRect(proposed), rectPointer, false);
          // 0x0214 is WM_SIZING and wParam 2 is the right edge. The message is passed straight to
          // the protected WndProc, then the RECT is read back.
          Message message = Message.Create(masterRatioForm.Handle, 0x0214, new IntPtr(2), rectPointer);
          typeof(MainForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(masterRatioForm, new object[] { message });
          WindowRect resizedRect = (WindowRect)System.Runtime.InteropServices.Marshal.PtrToStructure(rectPointer, typeof(WindowRect));
          Assert(Math.Abs(resizedRect.Rectangle.Width - resizedRect.Rectangle.Height * expectedRatio) <= 1, "Messaggio WM_SIZING reale applica il vincolo proporzionale", r);
        } finally {
          // The unmanaged buffer is freed even if the assertion throws.
          System.Runtime.InteropServices.Marshal.FreeHGlobal(rectPointer);
        }
        // The HELP menu text uses Segoe UI like the menu bar, while its drop-down uses the system
        // menu font. Its items must cover every help topic.
        Assert(masterRatioForm.HelpMenu.Text == "HELP" && masterRatioForm.HelpMenu.Font.FontFamily.Name == "Segoe UI" && masterRatioForm.HelpMenu.DropDown.Font.FontFamily.Name == System.Drawing.SystemFonts.MenuFont.FontFamily.Name && CountHelpTopics(masterRatioForm.HelpMenu) == HelpContent.Topics.Count, "HELP dopo INFO scala con la barra e conserva l indice completo", r);
        masterRatioForm.Close();
      }
      // Five Italian topics in a fixed order. The English list must match in count, name its
      // sections and include the transmit warning.
      Assert(HelpContent.Topics.Count == 5 && HelpContent.Topics[0].Title == "Setup" && HelpContent.Topics[1].Title == "Comandi dei tasti" && HelpContent.Topics[2].Title == "Finestre e indicatori" && HelpContent.Topics[3].Title == "Documenti" && HelpContent.Topics[4].Title == "FAQ", "Guida offline con sezione documenti", r);
      Assert(HelpContent.GetTopics("en").Count == 5 && HelpContent.GetTopics("en")[1].Title == "Button controls" && HelpContent.GetTopics("en")[2].Body.Contains("Never switch SWA or SWB while transmitting.") && HelpContent.GetTopics("en")[3].Title == "Documents", "Guida inglese completa e documenti", r);
      using(HelpDialog helpDialog = new HelpDialog("Comandi dei tasti")) {
        helpDialog.Show();
        Application.DoEvents();
        // The body must use the system message-box font and describe the 5 s peak and the red LED.
        Assert(helpDialog.Body.Font.Equals(System.Drawing.SystemFonts.MessageBoxFont) && helpDialog.Body.Text.Contains("5 secondi") && helpDialog.Body.Text.Contains("LED rosso"), "Finestra HELP nativa mostra nuova logica e font sistema", r);
        helpDialog.Close();
      }
      // infoData feeds InfoData, the callback given to InfoDialog below. With a null link the
      // snapshot describes a disconnected state.
      infoData = InfoSnapshot.Capture(null, new Preferences(), new DisplayState());
      Preferences englishInfo = new Preferences { Language = "en" };
      InfoSnapshot englishSnapshot = InfoSnapshot.Capture(null, englishInfo, new DisplayState());
      Assert(englishSnapshot.Connection == "Disconnected" && englishSnapshot.Status == "No connection" && englishSnapshot.Report().Contains("RAW DATA") && !englishSnapshot.Report().Contains("DATI GREZZI"), "INFO e diagnostica inglesi", r);
      // GetStatus translates the stored Italian status on each call, so a language change needs no
      // restart. A USB error keeps its hex code in either language.
      using(Link localizedStatus = new Link("USB test")) {
        localizedStatus.Status = "USB aperta - attendo dati";
        Assert(localizedStatus.GetStatus("en") == "USB open - waiting for data" && localizedStatus.GetStatus("it") == "USB aperta - attendo dati", "Stato trasporto segue la lingua senza riavvio", r);
        localizedStatus.Status = "USB: 0x80004005";
        Assert(localizedStatus.GetStatus("en") == "USB connection failed: 0x80004005" && localizedStatus.GetStatus("it") == "Connessione USB non riuscita: 0x80004005", "Errore USB localizzato senza testo di sistema misto", r);
      }
      // Diagnostics start off and saving is disabled. Ticking the box enables SaveReport, whose
      // file must contain the raw-data section, REF* and the disconnected state.
      using(InfoDialog content = new InfoDialog(autoRoot, InfoData)) {
        content.Show(); Application.DoEvents();
        Assert(!content.diagnosticMode.Checked && !content.saveButton.Enabled, "INFO: diagnostica disabilitata per impostazione iniziale", r);
        content.diagnosticMode.Checked = true;
        Assert(content.saveButton.Enabled, "INFO: salvataggio disponibile solo dopo attivazione esplicita", r);
        string reportPath = content.SaveReport();
        string report = System.IO.File.ReadAllText(reportPath);
        Assert(report.Contains("DATI GREZZI") && report.Contains("REF*") && report.Contains("Disconnesso"), "INFO salva rapporto completo senza aprire collegamenti", r);
        content.Close();
      }
      // ActivityPulse.Update(count, connected, time) lights when the count rises and goes dark
      // after 180 ms even while data is still valid. Without a new count it stays dark, and a
      // disconnect turns it off at once.
      ActivityPulse flow = new ActivityPulse();
      flow.Update(0, false, t);
      Assert(!flow.Lit, "ACT spento senza collegamento", r);
      flow.Update(1, true, t);
      Assert(flow.Lit, "ACT acceso all arrivo del pacchetto", r);
      flow.Update(1, true, t.AddMilliseconds(180));
      Assert(!flow.Lit, "ACT si spegne anche con dati ancora validi", r);
      flow.Update(1, true, t.AddMilliseconds(500));
      Assert(!flow.Lit, "ACT non lampeggia in assenza di nuovi pacchetti", r);
      flow.Update(2, true, t.AddMilliseconds(550));
      Assert(flow.Lit, "ACT riparte al nuovo pacchetto", r);
      // Steady traffic (counts 2, 4, 6 at 200 ms spacing) alternates lit and dark, so the flashing
      // stays visible.
      flow.Update(4, true, t.AddMilliseconds(750));
      Assert(!flow.Lit, "Flusso continuo mantiene una pausa visibile", r);
      flow.Update(6, true, t.AddMilliseconds(950));
      Assert(flow.Lit, "Flusso continuo produce nuovi impulsi", r);
      flow.Update(6, false, t.AddMilliseconds(960));
      Assert(!flow.Lit, "ACT spento immediatamente alla disconnessione", r);
      // A second preferences round trip, written to its own file under verifiche with other range
      // and theme values.
      var cfg = new Preferences { UsbPort = "COM16", LanHost = "127.0.0.1", LanPort = 7120, Theme = 10, View = 2, ManualScale = 500 };
      string cfgPath = System.IO.Path.Combine(root, "verifiche", "config_test.xml");
      cfg.Save(cfgPath);
      var loadedCfg = Preferences.Load(cfgPath);
      Assert(loadedCfg.LanPort == 7120 && loadedCfg.Theme == 10 && loadedCfg.UsbPort == "COM16" && loadedCfg.View == 2 && loadedCfg.ManualScale == 500, "Salvataggio e lettura configurazione", r);
      // Stored in a static field because ServerLogic, running as a separate task, reads it.
      listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      listener.Start();
      int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
      var serverTask = System.Threading.Tasks.Task.Run(ServerLogic);
      using(var l = new Link("test locale")) {
        // The link runs without a form, so this loop polls Latest for up to 5 s without pumping
        // messages.
        l.StartLan("127.0.0.1", port);
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while(l.Latest == null && DateTime.UtcNow < deadline) {
          System.Threading.Thread.Sleep(20);
        }
        Assert(l.Latest != null && l.Frames == 1, "TCP locale: handshake e frame frammentato", r);
        Assert(serverTask.Wait(4000), "Server TCP di prova completato", r);
        // After ServerLogic closes its socket, the link's Work task must end and Opened must be
        // false.
        Assert(l.Work.Wait(4000) && !l.Opened, "Chiusura remota TCP rilevata", r);
      }
      listener.Stop();
      // This listener accepts but never sends, so the link sits waiting in a read.
      var stopListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      stopListener.Start();
      var stopLink = new Link("test stop");
      stopLink.StartLan("127.0.0.1", ((System.Net.IPEndPoint)stopListener.LocalEndpoint).Port);
      var accepted = stopListener.AcceptTcpClientAsync();
      Assert(accepted.Wait(4000), "Collegamento test di arresto", r);
      using(var remote = accepted.Result) {
        // Disposing the link 100 ms later must end Work within 4 s.
        System.Threading.Thread.Sleep(100);
        stopLink.Dispose();
        Assert(stopLink.Work.Wait(4000), "Stop durante lettura TCP in attesa", r);
      }
      stopListener.Stop();
      r.AppendLine("SelfTest offline: nessuna TX o prova LAN fisica.");
      return r.ToString();
    }

    /// <summary>
    /// State shared with the SwitchDialog callbacks in SelfTest; it is set before the dialog is
    /// built.
    /// </summary>
    static Reading switchReading;
    static bool switchOpen;
    static int requestCount, lastRequest;
    /// <summary>
    /// Snapshot returned by InfoData for the InfoDialog check.
    /// </summary>
    static InfoSnapshot infoData;
    static System.Net.Sockets.TcpListener listener;
    static Reading ReadingData() { return switchReading; }
    static bool IsOpen() { return switchOpen; }
    static InfoSnapshot InfoData() { return infoData; }

    /// <summary>
    /// Serves one client on listener. It reads exactly ten bytes, or fewer if the client closes,
    /// and throws unless they are ten '&lt;' characters. It then sends the fixture one byte per
    /// millisecond, so the link must rebuild a fragmented frame. It waits 300 ms before closing so
    /// the frame can be read before the remote close.
    /// </summary>
    static void ServerLogic() {
      using(var client = listener.AcceptTcpClient()) {
        var s = client.GetStream();
        s.ReadTimeout = 3000;
        var cmd = new byte[10];
        int n = 0;
        while(n < 10) {
          int r = s.Read(cmd, n, 10 - n);
          if(r == 0) {
            break;
          }
          n += r;
        }
        if(System.Text.Encoding.ASCII.GetString(cmd, 0, n) != "<<<<<<<<<<") {
          throw new Exception("Handshake LAN errato");
        }
        foreach(byte b in System.Text.Encoding.ASCII.GetBytes(Fixture)) {
          s.WriteByte(b);
          System.Threading.Thread.Sleep(1);
        }
        System.Threading.Thread.Sleep(300);
      }
    }
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for clipboard,
    /// drag-and-drop and common dialogs. Main returns the process exit code.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) {
      // BaseDirectory ends with a separator; trimming it makes GetFileName return the last folder
      // name instead of an empty string.
      string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
      // When the executable runs from a folder named outputs, the data root is that folder's
      // parent.
      if(System.IO.Path.GetFileName(root).Equals("outputs", StringComparison.OrdinalIgnoreCase)) root = System.IO.Directory.GetParent(root).FullName;
      // Only a start with no arguments counts as a user session. It alone takes the mutex, may
      // move to the per-user data root, and gets an error dialog on failure.
      bool applicationStart = args.Length == 0;
      if(applicationStart) {
        // Un solo avvio applicativo per sessione Windows; SelfTest, probe e render restano liberi.
        applicationMutex = new System.Threading.Mutex(true, @"Local\ZalsaLia.Application", out bool created);
        // When the installed marker is present, the root moves to a folder under local application
        // data; a portable copy keeps the executable folder.
        root = ApplicationPaths.DataRoot(root, System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
        // Another instance already owns the mutex. The user is told in the saved language, Italian
        // if the settings cannot be read, and the process exits with 0.
        if(!created) {
          string language = "it";
          try { language = Preferences.Load(System.IO.Path.Combine(root, "config", "impostazioni.xml")).Language; } catch {}
          MessageBox.Show(language == "en" ? "LorriLia FX778 Remote is already running." : "LorriLia FX778 Remote e gia aperto.", "LorriLia FX778", MessageBoxButtons.OK, MessageBoxIcon.Information);
          applicationMutex.Dispose();
          return 0;
        }
      }
      try {
        // Every mode writes its output or errore.txt into verifiche, so the folder is created
        // first.
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "verifiche"));
        if(args.Length > 0) {
          // For argument modes only, an unhandled exception on the UI thread is written to
          // errore.txt and the process exits with code 1 instead of showing the standard dialog.
          Application.ThreadException += (sender, e) => { System.IO.File.WriteAllText(System.IO.Path.Combine(root, "verifiche", "errore.txt"), e.Exception.ToString()); Environment.Exit(1); };
        }
        // Visual styles and the text rendering default have to be set before any window is
        // created, so both calls come before every mode that builds a form.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The UTF-8 report is written only when every check passed; a failing check throws into
        // the catch below.
        if(args.Length > 0 && args[0] == "--self-test") {
          System.IO.File.WriteAllText(System.IO.Path.Combine(root, "verifiche", "selftest.txt"), SelfTest(root), System.Text.Encoding.UTF8);
          return 0;
        }
        // --probe-usb takes an optional port, COM16 by default. It opens the port, waits 5 s, and
        // writes counters, status, the first field values and the raw text to usb_reale.txt. It
        // returns 0 when a frame arrived and 2 otherwise.
        if(args.Length > 0 && args[0] == "--probe-usb") {
          string port = args.Length > 1 ? args[1] : "COM16";
          using(var link = new Link(port)) {
            link.StartUsb(port);
            System.Threading.Thread.Sleep(5000);
            var first = link.Latest;
            // The round-trip "o" format gives the probe a full timestamp with its offset. The
            // serial settings in this header are fixed text.
            string status = System.DateTimeOffset.Now.ToString("o") + "\r\nUSB " + port + " 115200 8N1\r\nFrames=" + link.Frames + " Bytes=" + link.Bytes + " Rejected=" + link.Rejected + "\r\nStatus=" + link.Status + "\r\n";
            if(first != null) {
              // The invariant culture keeps a decimal point whatever the system locale.
              status += "PEP=" + first.Pep.ToString(System.Globalization.CultureInfo.InvariantCulture) + " SWR=" + first.Swr.ToString(System.Globalization.CultureInfo.InvariantCulture) + " AVG=" + first.Avg.ToString(System.Globalization.CultureInfo.InvariantCulture) + " CH=" + first.Channel + "\r\n";
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "verifiche", "usb_reale.txt"), status + "\r\n" + link.Raw, System.Text.Encoding.UTF8);
            return first != null && link.Frames > 0 ? 0 : 2;
          }
        }
        // Autoconnect is on for a normal start and for the autoconnect check. Because of the
        // short-circuit, args[0] is read only when arguments exist.
        using(MainForm form = new MainForm(root, applicationStart || args[0] == "--test-autoconnect")) {
          // Shows the form and waits up to 6 s for at least 20 frames on the saved link. It writes
          // the result text and a screenshot and returns 0 when live, 2 otherwise.
          if(args.Length > 0 && args[0] == "--test-autoconnect") {
            form.Show();
            DateTime deadline = DateTime.UtcNow.AddSeconds(6);
            while(DateTime.UtcNow < deadline && (form.Current == null || form.Current.Latest == null || form.Current.Frames < 20)) {
              Application.DoEvents(); System.Threading.Thread.Sleep(20);
            }
            Application.DoEvents();
            bool ok = form.Current != null && form.Current.Opened && form.Current.Latest != null && form.Current.Frames >= 20;
            string auto = "Autoconnect via evento apertura, nessuna chiamata manuale Connect.\r\nLIVE=" + ok + "\r\n" + (form.Current == null ? "Nessun collegamento" : form.Current.Name + " Frames=" + form.Current.Frames + " Bytes=" + form.Current.Bytes + " Rejected=" + form.Current.Rejected + " Status=" + form.Current.Status);
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "verifiche", "autoconnect_live_1_62.txt"), auto);
            form.Render(System.IO.Path.Combine(root, "verifiche", "autoconnect_live_1_62.png"));
            return ok ? 0 : 2;
          }
          // Renders both views at two widths with a fixed sample and a forced peak of 11.8, then
          // once more with a latched hold. The height is width × 0.6 + 92: 1400 gives 932 and 850
          // gives 602.
          if(args.Length > 0 && args[0] == "--render-hold-131") {
            form.OfflinePreview = true; form.Show(); form.SetScale(25);
            Reading rf = new Reading(new double[] { 10, 11.2, 1.4, 11.4, 0,0,0,0,0,0, 1, 10.9 });
            form.Preview(rf);
            form.Display.Peak = 11.8;
            foreach(int width in new[] { 1400, 850 }) {
              form.ClientSize = new System.Drawing.Size(width, (int)(width * 0.6) + 92);
              foreach(int view in new[] { 1, 2 }) {
                form.SetView(view, false);
                form.Render(System.IO.Path.Combine(root, "verifiche", "v133_hold_" + view + "_" + width + ".png"));
              }
            }
            form.Display.StartHold(rf, true, DateTime.UtcNow);
            form.SetView(2, false);
            form.Render(System.IO.Path.Combine(root, "verifiche", "v133_hold_fix.png"));
            return 0;
          }
          // For each range it renders a frame with B and D at 0.3 of full scale, the arc midpoint,
          // and N at 0.25. A Link marked Opened without being started makes the panels look
          // connected.
          if(args.Length > 0 && args[0] == "--render-scales") {
            form.OfflinePreview = true; form.Show();
            form.Current = new Link("LAN anteprima");
            form.Current.Opened = true;
            foreach(int scale in PowerScale.Ranges) {
              form.ClientSize = new System.Drawing.Size(1400, 932);
              form.SetView(2, false); form.SetScale(scale);
              double[] scaleValues = new double[] { 10, 0, 3, 0, 0, 0, 0, 110, 111, 0, 1, 0 };
              scaleValues[1] = scale * .3;
              scaleValues[3] = scale * .3;
              scaleValues[11] = scale * .25;
              form.Preview(new Reading(scaleValues));
              Application.DoEvents();
              form.Render(System.IO.Path.Combine(root, "verifiche", "v133_scala_" + scale + ".png"));
            }
            // Verifica esplicita dei labels diversi in modalità compatta.
            form.ClientSize = new System.Drawing.Size(850, 602);
            form.SetScale(2000);
            form.Preview(new Reading(new double[] { 10, 100, 1.5, 100, 0,0,0,110,111,0,1,90 }));
            Application.DoEvents();
            form.Render(System.IO.Path.Combine(root, "verifiche", "v133_analogico_compatto.png"));
            form.SetView(1, false);
            form.Display.ReleaseHold();
            form.Display.Peak = 100;
            form.Render(System.IO.Path.Combine(root, "verifiche", "v133_digitale_compatto.png"));
            form.ClientSize = new System.Drawing.Size(1400, 932);
            Application.DoEvents();
            form.Render(System.IO.Path.Combine(root, "verifiche", "v133_digitale.png"));
            // The display-only link is disposed and cleared so no connected state remains after
            // rendering.
            form.Current.Dispose(); form.Current = null;
            return 0;
          }
          // Renders every combination of transport, view and width with one AVG sample. A new Link
          // for each image puts the transport name into the status.
          if(args.Length > 0 && args[0] == "--render-brand") {
            // Anteprime offline dei due trasporti: nessun socket/USB aperto.
            form.OfflinePreview = true; form.Show();
            form.SetScale(100);
            Reading avgBrand = new Reading(new double[] { 10, 20, 1.2, 20, 0, 0, 0, 110, 111, 0, 1, 18 });
            foreach(string transport in new[] { "USB", "LAN" }) foreach(int view in new[] { 1, 2 }) foreach(int width in new[] { 1400, 850 }) {
              form.Current = new Link(transport + " anteprima"); form.Current.Opened = true;
              form.ClientSize = new System.Drawing.Size(width, (int)(width * 0.6) + 92);
              form.SetView(view, false);
              form.Preview(avgBrand);
              Application.DoEvents();
              form.Render(System.IO.Path.Combine(root, "verifiche", "v122_" + transport + "_" + view + "_" + width + ".png"));
              form.Current.Dispose(); form.Current = null;
            }
            return 0;
          }
          // Renders the digital view at two widths, a latched hold over a lower reading, an
          // expired automatic hold, the INFO and HELP dialogs, both views disconnected, and SETUP
          // at two sizes.
          if(args.Length > 0 && args[0] == "--render-final") {
            form.OfflinePreview = true; form.Show();
            form.SetScale(100);
            Reading finalSample = new Reading(new double[] { 10, 70, 1.3, 65, 0,0,0,110,111,0,1,55 });
            foreach(int width in new[] { 1400, 850 }) {
              form.ClientSize = new System.Drawing.Size(width, (int)(width * 0.6) + 92);
              form.SetView(1, false);
              form.Preview(finalSample);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v117_digitale_" + width + ".png"));
            }
            form.ClientSize = new System.Drawing.Size(1400, 932);
            form.Display.StartHold(finalSample, true, DateTime.UtcNow);
            form.Preview(new Reading(new double[] { 10, 20, 1.2, 20, 0,0,0,110,111,0,1,18 }));
            form.Render(System.IO.Path.Combine(root, "verifiche", "v117_hold_permanente.png"));
            form.Display.ReleaseHold();
            // TickHold six seconds ahead pushes the automatic peak past its 5 s expiry.
            form.Display.TickHold(DateTime.UtcNow.AddSeconds(6));
            form.Preview(new Reading(new double[] { 10, 0, 1, 0, 0,0,0,110,111,0,1,0 }));
            form.Render(System.IO.Path.Combine(root, "verifiche", "v117_hold_scaduto.png"));
            using(InfoDialog content = new InfoDialog(root, () => InfoSnapshot.Capture(null, form.Prefs, form.Display))) {
              content.Show(); Application.DoEvents();
              content.Render(System.IO.Path.Combine(root, "verifiche", "v117_INFO.png"));
              content.Close();
            }
            using(HelpDialog content = new HelpDialog("Comandi dei tasti")) {
              content.Show(); Application.DoEvents();
              content.Render(System.IO.Path.Combine(root, "verifiche", "v117_HELP.png"));
              content.Close();
            }
            foreach(int view in new[] { 1, 2 }) {
              form.SetView(view, false);
              form.Preview(null);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v117_disconnesso_" + view + ".png"));
            }
            Preferences sampleSettings = new Preferences { LastUsb = false, LanHost = "192.168.10.190", LanPort = 7120 };
            using(SettingsDialog screen = new SettingsDialog(sampleSettings, new[] { "COM16" }, null)) {
              screen.Show(); Application.DoEvents();
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v117_SETUP.png"));
              screen.ClientSize = new System.Drawing.Size(800, 560); Application.DoEvents();
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v117_SETUP_compatto.png"));
              screen.Close();
            }
            return 0;
          }
          // Three states for each view: no hold, automatic hold (StartHold with false) and latched
          // hold (true). The power button tagged OFF is lit for the last two.
          if(args.Length > 0 && args[0] == "--render-states") {
            // Matrice visuale MainForm: vista, pulsante ON/OFF e stato grafico.
            form.OfflinePreview = true; form.Show();
            form.SetScale(25);
            // The sample comes from parsing an edited fixture rather than filling Values directly,
            // so the parser's decoding is part of the picture.
            FrameParser statesParser = new FrameParser();
            statesParser.Feed(Fixture.Replace("B 0.00V", "B 11.76V").Replace("C 1.00V", "C 1.20V").Replace("N 0.00V", "N 11.10V"));
            foreach(int view in new[] { 1, 2 }) {
              form.SetView(view, false);
              for(int state = 0; state < 3; state++) {
                form.Display.ReleaseHold();
                if(state > 0) {
                  form.Display.StartHold(statesParser.Latest, state == 2, DateTime.UtcNow);
                }
                form.Preview(statesParser.Latest);
                FrontPanel panel = view == 1 ? form.Digital : form.Analog;
                foreach(Control c in panel.Controls)
                  if(c is FrontButton && (string)c.Tag == "OFF")
                    ((FrontButton)c).PowerOn = state > 0;
                form.Render(System.IO.Path.Combine(root, "verifiche", "v115_stati_" + view + "_" + state + ".png"));
              }
            }
            return 0;
          }
          if(args.Length > 0 && args[0] == "--render-settings") {
            // Render fisso del pannello centrale senza aprire seriale né socket.
            using(SettingsDialog screen = new SettingsDialog(form.Prefs, new[] { "COM16", "COM7" }, null)) {
              screen.Show(); Application.DoEvents();
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v113_configurazione.png"));
              screen.ClientSize = new System.Drawing.Size(800, 560); Application.DoEvents();
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v113_configurazione_compatta.png"));
              screen.Close();
            }
            return 0;
          }
          // Callbacks that return null and false and ignore requests keep the dialog disconnected
          // until ApplyReading supplies readings: idle, with RF, and at a compact size.
          if(args.Length > 0 && args[0] == "--render-switch") {
            string[] names = new[] { "DIPOLO", "VERTICALE", "LOOP", "DUMMY LOAD", "YAESU", "KENWOOD", "ICOM", "RISERVA" };
            using(SwitchDialog screen = new SwitchDialog(names, () => null, () => false, _ => {})) {
              screen.Show(); Application.DoEvents();
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v108_switch_disconnesso.png"));
              Reading connected = new Reading(new double[] { 10, 0, 1, 0, 0,0,0, 110, 111, 0, 1, 0 });
              screen.ApplyReading(connected, true, DateTime.UtcNow);
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v108_switch_connesso.png"));
              Reading rf = new Reading(new double[] { 10, 12, 1.2, 12, 0,0,0, 110, 111, 0, 1, 12 });
              screen.ApplyReading(rf, true, DateTime.UtcNow);
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v108_switch_RF.png"));
              screen.ClientSize = new System.Drawing.Size(780, 500);
              screen.ApplyReading(new Reading(new double[] { 10, 0, 1, 0, 0,0,0, 110, 111, 0, 1, 0 }), true, DateTime.UtcNow);
              screen.Render(System.IO.Path.Combine(root, "verifiche", "v108_switch_compatto.png"));
              screen.Close();
            }
            return 0;
          }
          // Renders the views disconnected, with high SWR, in AUTO, with ACT on and off, in each
          // MODE, on each range, on both channels, and digital at compact sizes.
          if(args.Length > 0 && args[0] == "--render-views") {
            form.OfflinePreview = true;
            form.Show(); Application.DoEvents();
            foreach(int view in new[]{0,1,2}) {
            form.SetView(view, false);
            form.Preview(null); Application.DoEvents();
            form.Render(System.IO.Path.Combine(root, "verifiche", "v101_disconnesso_" + view + ".png"));
            }
            FrameParser rfParser = new FrameParser();
            rfParser.Feed(Fixture.Replace("B 0.00V", "B 11.76V").Replace("C 1.00V", "C 1.20V").Replace("D 0.03V", "D 11.20V").Replace("N 0.00V", "N 11.10V"));
            FrameParser overSwr = new FrameParser();
            overSwr.Feed(Fixture.Replace("C 1.00V", "C 2.50V"));
            foreach(int view in new[]{0,1}) {
              form.SetView(view, false);
              form.Preview(overSwr.Latest);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v105_SWR_" + view + ".png"));
            }
            // SetScale(0) selects AUTO. The 18 repeated previews feed the scale and needles the
            // same sample many times before each image.
            form.SetScale(0);
            foreach(int view in new[]{0,1,2}) {
              form.SetView(view, false);
              for(int i=0;i<18;i++) form.Preview(rfParser.Latest);
              Application.DoEvents();
              form.Render(System.IO.Path.Combine(root, "verifiche", "v101_auto_" + view + ".png"));
            }
            // Indicatore ACT acceso e spento nelle tre viste.
            foreach(int view in new[]{0,1,2}) {
              form.SetView(view, false);
              // Reset, then Update with count 1, lights ACT; the same count one second later turns
              // it off.
              form.Activity.Reset();
              form.Activity.Update(1, true, DateTime.UtcNow);
              form.Preview(rfParser.Latest);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v104_ACT_ON_" + view + ".png"));
              form.Activity.Update(1, true, DateTime.UtcNow.AddSeconds(1));
              form.Preview(rfParser.Latest);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v104_ACT_OFF_" + view + ".png"));
            }
            form.SetView(2, false);
            for(int mode=0;mode<3;mode++) {
              form.Display.Secondary=mode;
              for(int i=0;i<18;i++) form.Preview(rfParser.Latest);
              Application.DoEvents();
              form.Render(System.IO.Path.Combine(root, "verifiche", "v103_analogica_MODE_" + mode + ".png"));
            }
            form.Display.Secondary=0;
            form.SetView(2, false);
            foreach(int scale in PowerScale.Ranges) {
              form.SetScale(scale);
              for(int i=0;i<18;i++) form.Preview(rfParser.Latest);
              Application.DoEvents();
              form.Render(System.IO.Path.Combine(root, "verifiche", "v101_analogica_" + scale + "W.png"));
            }
            form.SetView(2, false);
            // The M field is set to 1 and to 10, and each image is named after the channel as
            // decoded.
            foreach(int channel in new[] { 1, 10 }) {
              FrameParser identified = new FrameParser();
              identified.Feed(Fixture.Replace("M 1V", "M " + channel + "V"));
              form.Preview(identified.Latest);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v110_CH_" + identified.Latest.Channel + ".png"));
            }
            form.Preview(null);
            form.Render(System.IO.Path.Combine(root, "verifiche", "v110_CH_disconnesso.png"));
            form.SetView(1, false);
            form.SetScale(25);
            FrameParser muted = new FrameParser();
            muted.Feed(Fixture.Replace("M 1V", "M 10V").Replace("H 0V", "H 110V").Replace("I 0V", "I 111V").Replace("B 0.00V", "B 11.76V").Replace("C 1.00V", "C 1.20V").Replace("N 0.00V", "N 11.10V"));
            form.Preview(muted.Latest);
            form.Render(System.IO.Path.Combine(root, "verifiche", "v111_digitale.png"));
            form.ClientSize = new System.Drawing.Size(850, 600);
            form.Preview(muted.Latest);
            form.Render(System.IO.Path.Combine(root, "verifiche", "v111_digitale_compatto.png"));
            form.Preview(null);
            form.Render(System.IO.Path.Combine(root, "verifiche", "v111_digitale_disconnesso.png"));
            form.ClientSize = new System.Drawing.Size(1400, 940);
            form.SetScale(25);
            for(int mode = 0; mode < 3; mode++) {
              form.Display.BarMode = mode; form.Display.Secondary = mode;
              form.SetView(1, false); form.Preview(muted.Latest);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v112_digitale_MODE_" + mode + ".png"));
              form.SetView(2, false); form.Preview(muted.Latest);
              form.Render(System.IO.Path.Combine(root, "verifiche", "v112_analogica_MODE_" + mode + ".png"));
            }
            form.SetView(1, false); form.Display.BarMode = 0; form.Display.Secondary = 0;
            form.ClientSize = new System.Drawing.Size(850, 600);
            form.Preview(muted.Latest);
            form.Render(System.IO.Path.Combine(root, "verifiche", "v112_digitale_compatto.png"));
            form.Preview(null);
            form.Render(System.IO.Path.Combine(root, "verifiche", "v112_digitale_disconnesso.png"));
            return 0;
          }
          // Connects over USB from the saved settings and waits up to 6 s for 20 frames, then
          // writes a screenshot and counters. The serial settings in the text are fixed.
          if(args.Length > 0 && args[0] == "--render-usb") {
            form.Show();
            form.Connect(true);
            DateTime deadline = DateTime.UtcNow.AddSeconds(6);
            while(DateTime.UtcNow < deadline && (form.Current.Latest == null || form.Current.Frames < 20)) {
              Application.DoEvents(); System.Threading.Thread.Sleep(20);
            }
            Application.DoEvents();
            System.Threading.Thread.Sleep(120);
            Application.DoEvents();
            bool ok = form.Current != null && form.Current.Latest != null && form.Current.Frames >= 20;
            form.Render(System.IO.Path.Combine(root, "verifiche", "interfaccia_usb_reale.png"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "verifiche", "interfaccia_usb_reale.txt"), "COM16 115200 8N1\r\nFrames=" + form.Current.Frames + " Bytes=" + form.Current.Bytes + " Rejected=" + form.Current.Rejected + "\r\nLIVE=" + ok);
            return ok ? 0 : 2;
          }
          // Checks that the menu bar and the status bar scale with the width. Base heights are
          // measured at 729 px. At each width both bars must have equal height and stay within 5
          // px of base × width / 729.
          if(args.Length > 0 && args[0] == "--render-chrome-178") {
            // Prova V17.8: menù, corpo e barra stato scalano insieme a 729/1000/1400.
            form.OfflinePreview = true;
            form.Show(); Application.DoEvents();
            System.Text.StringBuilder metrics = new System.Text.StringBuilder();
            int baseMenu = 0, baseStatus = 0;
            foreach(int width in new[] { 729, 1000, 1400 }) {
              form.ClientSize = new System.Drawing.Size(width, form.ClientSize.Height);
              Application.DoEvents();
              ToolStrip menu = null; Label status = null;
              // The bars are found by type: the ToolStrip is the menu and the bottom-docked Label
              // is the status bar.
              foreach(Control control in form.Controls) {
                if(control is ToolStrip) {
                  menu = (ToolStrip)control;
                } else if(control is Label && control.Dock == DockStyle.Bottom) {
                  status = (Label)control;
                }
              }
              if(menu == null || status == null) {
                throw new Exception("Bars not found");
              }
              if(baseMenu == 0) { baseMenu = menu.Height; baseStatus = status.Height; }
              int expectedMenu = (int)Math.Round(baseMenu * width / 729f), expectedStatus = (int)Math.Round(baseStatus * width / 729f);
              if(menu.Height != status.Height || Math.Abs(menu.Height - expectedMenu) > 5 || Math.Abs(status.Height - expectedStatus) > 5) {
                throw new Exception("Bar scaling mismatch at " + width + " client=" + form.ClientSize.Width + " menu=" + (menu == null ? -1 : menu.Height) + "/" + expectedMenu + " auto=" + (menu != null && menu.AutoSize) + " layout=" + (menu == null ? "-" : menu.LayoutStyle.ToString()) + " preferred=" + (menu == null ? "-" : menu.PreferredSize.ToString()) + " status=" + (status == null ? -1 : status.Height) + "/" + expectedStatus);
              }
              // The height is set to the body, width × 436 / 729, plus both bars; at 1000 px that
              // gives a 598 px body.
              form.ClientSize = new System.Drawing.Size(width, (int)Math.Round(width * 436f / 729f) + menu.Height + status.Height);
              Application.DoEvents();
              metrics.AppendLine(width + " menu=" + menu.Height + " status=" + status.Height + " font=" + menu.Font.SizeInPoints.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
              foreach(int view in new[] { 0, 1, 2 }) {
                form.SetView(view, false);
                form.Preview(null); Application.DoEvents();
                form.Render(System.IO.Path.Combine(root, "verifiche", "chrome_178_" + width + "_" + view + ".png"));
              }
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "verifiche", "chrome_178.txt"), metrics.ToString(), System.Text.Encoding.UTF8);
            return 0;
          }
          // Renders a disconnected screenshot, calls Settings(true), then draws the fixture under
          // themes 0, 2 and 10.
          if(args.Length > 0 && args[0] == "--render") {
            form.OfflinePreview = true;
            form.Show();
            Application.DoEvents();
            form.Render(System.IO.Path.Combine(root, "verifiche", "anteprima_disconnesso.png"));
            form.Settings(true);
            // Anteprima offline dei temi, senza aprire seriale né LAN.
            FrameParser offline = new FrameParser();
            offline.Feed(Fixture);
            foreach(int theme in new[] { 0, 2, 10 }) {
              form.Prefs.Theme = theme;
              form.Preview(offline.Latest);
              form.Render(System.IO.Path.Combine(root, "verifiche", "anteprima_offline_tema_" + theme + ".png"));
            }
            return 0;
          }
          // Any other argument, or none at all, runs the window normally; autoconnect is on only
          // for the argument-less start.
          Application.Run(form);
          return 0;
        }
      } catch(Exception error) {
        // Writing errore.txt is best effort; if it fails too, the error is dropped.
        try { System.IO.File.WriteAllText(System.IO.Path.Combine(root, "verifiche", "errore.txt"), error.ToString()); } catch {}
        // Only a normal start shows a dialog. It gives the HRESULT as 0x and eight hex digits, in
        // the saved language or Italian by default.
        if(args.Length == 0) {
          string language = "it";
          try { language = Preferences.Load(System.IO.Path.Combine(root, "config", "impostazioni.xml")).Language; } catch {}
          MessageBox.Show((language == "en" ? "Application error: " : "Errore dell'applicazione: ") + "0x" + error.HResult.ToString("X8"), "LorriLia FX778", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Any failure caught here ends with exit code 1.
        return 1;
      }
    }
  }
}
