/*
 * Draws a wattmeter front panel on an 800x480 design grid, scaled and centred inside the control,
 * either as two analog needle gauges or as digital bars and tiles. The constructor creates the
 * panel's buttons in design units and wires each to an action on the owning form; LayoutButtons
 * maps them to pixels on every resize. RefreshReading takes each new reading, stores it, sets
 * target positions for needles, bars and the peak marker, decides whether they jump or animate,
 * and updates button lights. A 20 ms timer then eases the shown positions toward the targets,
 * repaints only the dial area and stops itself once nothing is left to move. OnPaint draws
 * everything in design units through one translate and scale transform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;
namespace ZalsaLia {
public sealed class FrontPanel : Panel {
/// <summary>
/// Loaded once for the type from an embedded resource; LoadModelWordmark copies it into a
/// standalone Bitmap so the resource stream can be closed.
/// </summary>
static readonly Bitmap ModelWordmark = LoadModelWordmark();
/// <summary>
/// Bar widths in design units. The SWR width is exactly half the power width, and the first power
/// bar turns from cyan to orange-red at that point, which is also where the coloured zone line
/// starts.
/// </summary>
internal const float PowerBarWidth = 445f, SwrBarWidth = 222.5f;

readonly MainForm owner;
readonly bool analog;
/// <summary>
/// Keeps each button's untranslated tip so RefreshLanguage can translate it again after a language
/// change.
/// </summary>
readonly List<FrontButton> buttons = new List<FrontButton>();
readonly Dictionary<FrontButton,string> buttonTips = new Dictionary<FrontButton,string>();
readonly ToolTip tips = new ToolTip();
/// <summary>
/// reading keeps the last value even when it is stale, so the overlay can tell "never received"
/// (null) from "not current" (fresh is false).
/// </summary>
Reading reading;
bool fresh;
/// <summary>
/// zoom, left and top map the design grid to pixels and are set by LayoutButtons; down is the
/// mouse-down point for the swipe gesture.
/// </summary>
float zoom = 1f, left, top; Point down;
/// <summary>
/// Shown positions that chase the targets below. In the digital view needlePower holds the first
/// bar's fraction of full scale; needleSwr is only drawn by the analog gauge.
/// </summary>
double needlePower, needleSwr;
double targetPower, targetSecondary;
/// <summary>
/// lastBarMode starts at -1 so the first RefreshReading always snaps the second bar instead of
/// animating it.
/// </summary>
int lastScale, lastBarMode = -1;
bool lastAverage;
double secondBar, targetSecondBar;
/// <summary>
/// peakMarker is the red tick on the PEP bar. It jumps up to a new peak, holds until peakUntil
/// (seconds on peakClock), then decays toward peakTarget.
/// </summary>
double peakMarker, peakTarget, peakUntil;
readonly Stopwatch peakClock = Stopwatch.StartNew();
readonly Timer animation;
readonly Stopwatch animationClock = new Stopwatch();

 public FrontPanel(MainForm form,bool needles)
 {
  owner=form; analog=needles;
  // This is the Windows Forms timer, so Tick runs on the UI thread and can change fields that
  // OnPaint reads without locking.
  animation=new Timer { Interval=20 };
  animation.Tick+=delegate {
    // Measured elapsed time is used instead of the nominal 20 ms so motion speed stays the same
    // when ticks arrive late; the clock restarts at once so the next tick measures from here.
    double seconds=animationClock.Elapsed.TotalSeconds;
    animationClock.Restart();
    if(analog)
    {
      // The power needle's step is told whether PEP mode is active (not averaging); the SWR needle
      // uses the step's default behaviour.
      needlePower=NeedleMotion.Step(needlePower,targetPower,seconds,!owner.Display.Average);
      needleSwr=NeedleMotion.Step(needleSwr,targetSecondary,seconds);
    }
    else
    {
      needlePower=NeedleMotion.StepDigitalBar(needlePower,targetPower,seconds,true);
      // The second bar gets the flag only while BarMode is 1; the first bar always gets it.
      secondBar=NeedleMotion.StepDigitalBar(secondBar,targetSecondBar,seconds,owner.Display.BarMode==1);
      double age=peakClock.Elapsed.TotalSeconds;
      // Decay starts only after the hold time. The factor exp(-t*ln20/1.2) shrinks the gap to one
      // twentieth every 1.2 s, so a 10 W gap is 0.5 W after 1.2 s; Math.Min makes the first
      // decaying tick count only the time past peakUntil.
      if(peakMarker>peakTarget && age>peakUntil)
        { peakMarker=peakTarget+(peakMarker-peakTarget)*Math.Exp(-Math.Min(seconds,age-peakUntil)*Math.Log(20)/1.2);
          // The exponential never reaches the target exactly, so the gap is closed below 0.01;
          // otherwise MotionPending would stay true and the timer would never stop.
          if(peakMarker-peakTarget<0.01) peakMarker=peakTarget; }
    }
    InvalidateDials();
    // Once every shown value equals its target, the timer and clock stop; RefreshReading or
    // becoming visible starts them again.
    if(!MotionPending) { animation.Stop(); animationClock.Stop(); }
  };
  // A hidden panel does not animate; becoming visible restarts only if something is still out of
  // place.
  VisibleChanged+=delegate {
    if(!Visible) { animation.Stop(); animationClock.Stop(); } else StartAnimation();
  };
  // Double buffering keeps the 20 ms partial repaints from flickering.
  Dock=DockStyle.Fill; BackColor=Color.FromArgb(8,24,49); DoubleBuffered=true;
  if(analog)
  {
    // Button rectangles are in design units; LayoutButtons scales them to the current size.
    Add("PeP",16,430,76,42,delegate{owner.SetAverage(false);},"PEP");
    Add("AVG",100,430,76,42,delegate{owner.SetAverage(true);},"AVG");
    Add("VISTA",184,430,92,42,delegate{owner.SwitchFront();},"Passa dalla vista analogica alla digitale").IconName="view";
    // The click action is empty: HOLD works through the HoldGesture set in Add, which passes the
    // mouse button and click count to the form.
    Add("HOLD",284,430,80,42,delegate{},"Sinistro: HOLD permanente. Destro: ritorna al picco automatico 5 secondi");
    Add("MODE",372,430,90,42,delegate{owner.CycleMode();},"Sinistro: barra e numero. Destro: digitale/analogico");
    Add("CH1/2",470,430,92,42,ToggleChannel,"Cambia sensore");
    Add("SWITCH",570,430,96,42,delegate{owner.Switches();},"Switch A / B");
    Add("OFF",674,430,110,42,delegate{owner.ToggleConnection();},"Disconnette o riconnette il pannello PC").Orange=true;
  }
  else
  {
    // Hardware buttons take their LED state from the reading in RefreshReading: channel for CH1/2,
    // switch positions for SWITCH.
    Add("CH1/2",588,171,86,36,ToggleChannel,"Cambia sensore").Hardware=true;
    Add("SWITCH",588,245,86,36,delegate{owner.Switches();},"Switch A / B").Hardware=true;
    Add("SETUP",684,351,85,36,delegate{owner.Settings(false);},"Impostazioni del collegamento");
    Add("PeP",16,414,84,48,delegate{owner.SetAverage(false);},"PEP");
    Add("AVG",108,414,84,48,delegate{owner.SetAverage(true);},"AVG");
    Add("SMETER",200,414,84,48,delegate{owner.CycleSmeter(false);},"Cicla la seconda barra: AVG / PEP / REF");
    Add("HOLD",292,414,84,48,delegate{},"Sinistro: HOLD permanente. Destro: ritorna al picco automatico 5 secondi");
    Add("MODE",384,414,176,48,delegate{owner.CycleSecondary();},"Cicla solo il valore giallo: SWR / dBm / REF");
    var off=Add("OFF",588,416,181,46,delegate{owner.ToggleConnection();},"Disconnette o riconnette il PC; non spegne il wattmetro");
    off.Orange=true; off.IconName="power";
    var data=Add("VISTA",292,331,84,62,delegate{owner.SwitchFront();},"Passa dalla vista digitale alla analogica e viceversa");
    data.IconName="view";
    // The Add action is empty; the extra Click handler below toggles the form's TopMost and
    // mirrors it in the LED.
    var pin=Add("TOP",588,351,85,36,delegate{},"Sempre in primo piano");
    pin.AccessibleName=owner.Prefs.Language=="en"?"Always on top":"Sempre in primo piano";
    pin.Click += delegate { owner.TopMost=!owner.TopMost; pin.Lit=owner.TopMost; pin.Invalidate(); };
  }
  Resize+=delegate { LayoutButtons(); };
  MouseDown+=(s,e)=>{ down=e.Location; };
  // A horizontal swipe toggles the view: over 70 px sideways with under 65 px vertical drift, in
  // screen pixels. Dragging from (100,200) to (200,230) gives dx 100 and dy 30, so it switches.
  MouseUp+=(s,e)=>{ if(Math.Abs(e.X-down.X)>70 && Math.Abs(e.Y-down.Y)<65) owner.SwitchFront(); };
 }
 internal void HandleModeMouse(MouseButtons button)
 {
  // Only a right button switches the view; the left click on MODE already runs CycleMode through
  // Click. Add wires this only for the analog MODE button.
  if(button==MouseButtons.Right) owner.SwitchFront();
 }
 /// <summary>
 /// Does nothing without fresh data; sends 's' when the current channel is 1 and 'o' for any other
 /// channel.
 /// </summary>
 void ToggleChannel() { if(fresh && reading!=null) owner.Command(reading.Channel==1?'s':'o',false); }
 FrontButton Add(string text,int x,int y,int w,int h,Action action,string tip)
 {
  // The design rectangle is kept on the button so LayoutButtons can rescale it on every resize.
  FrontButton b=new FrontButton(text,new RectangleF(x,y,w,h));
  b.Click+=delegate{action();};
  if(analog && text=="MODE") b.MouseUp += delegate(object sender,MouseEventArgs e) { HandleModeMouse(e.Button); };
  if(text=="HOLD") b.HoldGesture=delegate(MouseButtons button,int clicks){owner.HandleHold(button,clicks);};
  if(text=="OFF") { b.IconName="power"; b.Orange=true; }
  // Tag keeps the untranslated label as the stable key, since Text can become "VIEW" or be cleared
  // for OFF; later code matches VISTA, TOP and OFF by Tag.
  b.Tag=text;
  // Every button made here is Metal, so LayoutButtons gives all of them the larger font.
  b.Metal=true; b.Neutral=analog;
  buttons.Add(b); buttonTips[b]=tip; Controls.Add(b);
  // Label and tip are translated at creation; RefreshLanguage repeats this when the language
  // changes.
  tips.SetToolTip(b,LocalTip(tip)); b.Text=LocalLabel(text);
  return b;
 }
 /// <summary>
 /// Only VISTA has a translated label; all other labels read the same in both languages.
 /// </summary>
 string LocalLabel(string label) { return owner.Prefs.Language=="en" && label=="VISTA"?"VIEW":label; }
 /// <summary>
 /// Translation is keyed by the Italian text, and any tip not matched comes back unchanged, so a
 /// new tip needs a case here to appear in English.
 /// </summary>
 string LocalTip(string tip)
 {
  if(owner.Prefs.Language!="en") return tip;
  switch(tip)
  {
   case "Passa dalla vista analogica alla digitale":return "Switch from analog to digital view";
   case "Passa dalla vista digitale alla analogica e viceversa":return "Switch between digital and analog views";
   case "Sinistro: HOLD permanente. Destro: ritorna al picco automatico 5 secondi":return "Left: permanent HOLD. Right: return to the automatic 5-second peak";
   case "Sinistro: barra e numero. Destro: digitale/analogico":return "Left: bar and readout. Right: digital/analog view";
   case "Cambia sensore":return "Change sensor";
   case "Disconnette o riconnette il pannello PC":return "Disconnect or reconnect the PC panel";
   case "Disconnette o riconnette il PC; non spegne il wattmetro":return "Disconnect or reconnect the PC; the wattmeter stays on";
   case "Impostazioni del collegamento":return "Connection settings";
   case "Cicla la seconda barra: AVG / PEP / REF":return "Cycle the second bar: AVG / PEP / REF";
   case "Cicla solo il valore giallo: SWR / dBm / REF":return "Cycle the yellow readout only: SWR / dBm / REF";
   case "Sempre in primo piano":return "Always on top";
   default:return tip;
  }
 }
 public void RefreshLanguage()
 {
  foreach(FrontButton b in buttons)
  {
   string key=b.Tag as string;
   if(key==null) continue;
   b.Text=LocalLabel(key); tips.SetToolTip(b,LocalTip(buttonTips[b]));
   if(key=="TOP") b.AccessibleName=LocalTip("Sempre in primo piano");
  }
  Invalidate();
 }
 void LayoutButtons()
 {
  // zoom is the smaller of the width and height ratios, so the whole grid fits with its aspect
  // kept, and never below 0.1; the leftover space is split evenly. A 1000x480 panel gives zoom 1,
  // left 100, top 0.
  zoom=Math.Max(0.1f,Math.Min(Width/800f,Height/480f)); left=(Width-800*zoom)/2f; top=(Height-480*zoom)/2f;
  foreach(FrontButton b in buttons)
  {
   RectangleF d=b.Design;
   b.Bounds=Rectangle.Round(new RectangleF(left+d.X*zoom,top+d.Y*zoom,d.Width*zoom,d.Height*zoom));
   // Font is 17 design px for hardware or metal buttons, else 14, scaled and never under 8 px; at
   // zoom 0.4 a metal button gets 6.8, raised to 8.
   b.SetDesignFont(Math.Max(8,(b.Hardware || b.Metal ? 17 : 14)*zoom));
  }
  Invalidate();
 }
 bool MotionPending
 {
  // Analog: true while either needle is off its target. Digital: true while either bar is off
  // target or the peak marker is still above its target.
  get { return analog ? needlePower!=targetPower || needleSwr!=targetSecondary
             : needlePower!=targetPower || secondBar!=targetSecondBar || peakMarker>peakTarget; }
 }
 /// <summary>
 /// Starts only when visible, not held, not already running and with something to move; the clock
 /// restarts so the first tick does not count idle time.
 /// </summary>
 void StartAnimation() { if(Visible && !owner.MeasurementsHeld && !animation.Enabled && MotionPending) { animationClock.Restart(); animation.Start(); } }
 void InvalidateDials()
 {
  // Dial areas in design units (both gauges for analog, the bar column for digital), mapped to
  // pixels like LayoutButtons and rounded outward so partial pixels are repainted.
  RectangleF r=analog?new RectangleF(16,138,770,269):new RectangleF(0,132,480,100);
  Invalidate(Rectangle.Ceiling(new RectangleF(left+r.X*zoom,top+r.Y*zoom,r.Width*zoom,r.Height*zoom)));
 }
 public void RefreshReading(Reading value,bool valid)
 {
  reading=value; fresh=valid;
  // An invalid reading targets zero power and SWR 1; a NaN SWR is turned into 0.
  double power=valid?(analog?owner.Display.AnalogPower(value):owner.Display.BarPower(value)):0;
  double swr=valid?owner.Display.Swr(value):1; if(double.IsNaN(swr)) swr=0;
  int scale=owner.Display.Scale.Current;
  // Analog targets are dial positions from AnalogScale; digital targets are fractions of full
  // scale. The digital SWR target is Fraction(swr-1,4), so SWR 3 maps to Fraction(2,4).
  targetPower=analog?AnalogScale.PowerPosition(power,scale):PowerScale.Fraction(power,scale);
  targetSecondary=analog?AnalogScale.SwrPosition(swr):PowerScale.Fraction(swr-1,4);
  targetSecondBar=valid?PowerScale.Fraction(owner.Display.BarValue(value),scale):0;
  // Needles jump instead of animating when data is invalid, in offline preview or while the panel
  // is hidden.
  bool resetNeedles=!valid || owner.OfflinePreview || !Visible;
  bool rangeChanged=lastScale!=scale;
  // The power needle also jumps on a PEP/AVG change in analog, or on a scale change with a
  // non-zero target (or in analog averaging), so it does not sweep across a rescaled dial.
  if(resetNeedles || (analog && lastAverage!=owner.Display.Average) || (rangeChanged && (targetPower!=0 || (analog&&owner.Display.Average))))
   needlePower=targetPower;
  if(resetNeedles || rangeChanged) needleSwr=targetSecondary;
  if(resetNeedles || lastBarMode!=owner.Display.BarMode || (rangeChanged && targetSecondBar!=0)) secondBar=targetSecondBar;
  if(!analog)
  {
   // A new peak above the marker moves it up at once and holds it 0.15 s before the timer lets it
   // decay.
   peakTarget=valid?owner.Display.BarPower(value):0;
   if(resetNeedles) peakMarker=peakTarget;
   else if(peakTarget>0 && peakTarget>peakMarker) { peakMarker=peakTarget; peakUntil=peakClock.Elapsed.TotalSeconds+.15; }
  }
  if(analog && resetNeedles) { animation.Stop(); animationClock.Stop(); }
  // Stopping here and then calling StartAnimation means a running animation restarts with a fresh
  // clock, while held measurements keep the timer stopped.
  if(owner.MeasurementsHeld || !MotionPending) { animation.Stop(); animationClock.Stop(); }
  // Saved only after the comparisons above, so the next call can detect average, bar-mode and
  // scale changes.
  lastAverage=owner.Display.Average; lastBarMode=owner.Display.BarMode; lastScale=scale;
  StartAnimation();
  foreach(FrontButton b in buttons)
  {
   // OFF shows only its icon; PowerOn follows whether the current connection is open, and the
   // accessible name names the action a click will take.
   if((string)b.Tag=="OFF") { b.Text=""; b.PowerOn=owner.Current!=null && owner.Current.Opened;
     b.AccessibleName=owner.Prefs.Language=="en"
       ? (owner.ConnectionRunning?"Disconnect":"Reconnect")
       : (owner.ConnectionRunning?"Disconnetti":"Riconnetti"); }
   // Matched on Text, which for PeP, AVG and HOLD is the same in both languages; the rules below
   // override this for their buttons.
   b.Lit=(b.Text=="PeP" && !owner.Display.Average) || (b.Text=="AVG" && owner.Display.Average) || (b.Text=="HOLD" && owner.Display.Hold);
   if(b.Text=="HOLD") b.LedColor=Color.Red;
   if(b.Text=="MODE") b.Lit=valid;
   if(b.Text=="SMETER") b.Lit=analog ? owner.Display.Secondary!=0 : owner.Display.BarMode!=0;
   // VISTA is matched by Tag because its Text may be "VIEW".
   if((string)b.Tag=="VISTA") b.Lit=true;
   if((string)b.Tag=="TOP") b.Lit=owner.TopMost;
   // Hardware buttons: CH1/2 lights when the channel is above 0, SWITCH when either switch
   // position (Values[7] or Values[8]) is non-zero; valid is tested first, so value is not read
   // when invalid.
   if(b.Hardware) b.Lit=valid && (b.Text=="CH1/2" ? value.Channel>0 : (DisplayState.SwitchPosition(value.Values[7])>0 || DisplayState.SwitchPosition(value.Values[8])>0));
   // Disabled without valid data, matching the guard in ToggleChannel.
   if(b.Text=="CH1/2" || b.Text=="SWITCH") b.Enabled=valid;
   b.Invalidate();
  }
  Invalidate();
 }
 internal static void Fill(Graphics g,Color c,float x,float y,float w,float h){using(SolidBrush b=new SolidBrush(c))g.FillRectangle(b,x,y,w,h);}
 static void Txt(Graphics g,string t,float x,float y,float size,Color c,bool bold)
 {
  using(Font f=new Font("Arial",size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel))
  using(SolidBrush b=new SolidBrush(c)) g.DrawString(t,f,b,x,y,StringFormat.GenericTypographic);
 }
 static void CenteredLabel(Graphics g,string text,float center,float y)
 {
  using(Font f=new Font("Arial",12,FontStyle.Bold,GraphicsUnit.Pixel))
  using(SolidBrush b=new SolidBrush(Color.White))
  using(StringFormat format=new StringFormat(StringFormat.GenericTypographic))
  { format.Alignment=StringAlignment.Center; g.DrawString(text,f,b,new PointF(center,y),format); }
 }
 /// <summary>
 /// Invariant culture keeps a dot as the decimal mark; NaN or infinity prints "0". N(3.14159,2)
 /// gives "3.14".
 /// </summary>
 internal static string N(double v,int d){return !double.IsNaN(v)&&!double.IsInfinity(v)?v.ToString("F"+d,CultureInfo.InvariantCulture):"0";}
 /// <summary>
 /// The yellow readout's text. With no value each mode shows its own idle text: "1.00" for mode 0,
 /// "0.0" for mode 1, "0.00" otherwise; the bar view shows the same.
 /// </summary>
 internal static string SecondaryText(DisplayState display,double value)
 { return double.IsNaN(value)?(display.Secondary==1?"0.0":(display.Secondary==0?"1.00":"0.00")):N(value,display.Secondary==1?1:2); }
 static void Box(Graphics g,float x,float y,float w,float h)
 { RectangleF r=new RectangleF(x,y,w,h); BluePanel(g,r); using(Pen p=new Pen(Color.FromArgb(75,165,207),2))g.DrawRectangle(p,x,y,w,h); }
 /// <summary>
 /// Digit height defaults to three quarters of the box, so a 60-unit box gets 45-unit digits.
 /// </summary>
 static void Number(Graphics g,string text,RectangleF bounds,Color color,float maxHeight=0)
 { InstrumentDigits.Draw(g,text,bounds,color,false,maxHeight>0 ? maxHeight : bounds.Height*.75f); }
 static void CenteredNumber(Graphics g,string text,RectangleF bounds,float size,Color color)
 { InstrumentDigits.Draw(g,text,bounds,color,true,size); }
 void Indicator(Graphics g,string label,int x,bool lit)
 { Txt(g,label,x,10,11,Color.LightCyan,true); FrontLed.Draw(g,new RectangleF(x,26,23,5),lit,Color.FromArgb(32,255,75)); }
 void Header(Graphics g)
 {
  Box(g,0,0,800,106);
  Indicator(g,owner.Prefs.Language=="en"?"DATA":"DATI",12,fresh);
  Indicator(g,"ACT",51,fresh && owner.Activity.Lit);
  // Interface label comes from the current connection's name ("LAN " prefix means LAN, else USB),
  // or from the last-used preference with no connection; it lights only when fresh and the
  // connection is open.
  Indicator(g,owner.Current!=null?(owner.Current.Name.StartsWith("LAN ",StringComparison.Ordinal)?"LAN":"USB"):(owner.Prefs.LastUsb?"USB":"LAN"),90,fresh&&owner.Current!=null&&owner.Current.Opened);
  Txt(g,owner.Display.Average?"WATT  AVG":"WATT  PEP",146,14,18,Color.White,true);
  Number(g,(fresh?N(owner.Display.Power(reading),2):"0.00")+"W",new RectangleF(118,40,300,60),Color.White);
  RectangleF secondary=new RectangleF(analog?430:462,40,analog?145:151,60);
  string secondaryTitle=owner.Display.SecondaryTitle;
  float secondaryLabelLeft=468;
  // For SWR the title's left edge is set so the width of "SW" ends at the point OneTopBarCenter
  // returns for the readout box; other titles start at 468.
  if(secondaryTitle=="SWR")
   using(Font labelFont=new Font("Arial",19,FontStyle.Bold,GraphicsUnit.Pixel))
    secondaryLabelLeft=InstrumentDigits.OneTopBarCenter(secondary,45)-g.MeasureString("SW",labelFont,1000,StringFormat.GenericTypographic).Width;
  Txt(g,secondaryTitle,secondaryLabelLeft,14,19,Color.Yellow,true);
  double secondaryValue=fresh?owner.Display.SecondaryValue(reading):double.NaN;
  Number(g,SecondaryText(owner.Display,secondaryValue),secondary,Color.Yellow);
  using(Font brand=new Font("Arial",30,FontStyle.Regular,GraphicsUnit.Pixel))
  using(Font small=new Font("Arial",11,FontStyle.Regular,GraphicsUnit.Pixel))
  using(SolidBrush white=new SolidBrush(Color.White))
  using(SolidBrush blue=new SolidBrush(Color.LightCyan))
  {
   // Both widths are measured so the smaller line can be fitted under the larger brand text.
   float brandWidth=g.MeasureString("Lorrilia",brand,1000,StringFormat.GenericTypographic).Width; float siteWidth=g.MeasureString("lorrilia.com",small,1000,StringFormat.GenericTypographic).Width;
   g.DrawString("Lorrilia",brand,white,639,12,StringFormat.GenericTypographic);
   float stripesWidth=36,gap=6,siteMaximum=brandWidth-stripesWidth-gap;
   GraphicsState scale=g.Save();
   g.TranslateTransform(639,42);
   // Shrinks the small line horizontally only when it is wider than the brand text less the
   // stripes and gap; Math.Min(1,…) keeps it from being stretched.
   g.ScaleTransform(Math.Min(1,siteMaximum/siteWidth),1);
   g.DrawString("lorrilia.com",small,blue,0,0,StringFormat.GenericTypographic);
   g.Restore(scale);
   // Three 11-unit stripes 1.5 apart fill the 36-unit space ending at the brand text's right edge,
   // vertically centred on the small line.
   float left=639+brandWidth-stripesWidth,y=42+small.GetHeight(g)/2-2;
   Fill(g,Color.FromArgb(0,210,70),left,y,11,4); Fill(g,Color.White,left+12.5f,y,11,4); Fill(g,Color.Red,left+25,y,11,4);
  }
  if(analog)
  {
   ChannelFrame(g,12,64,fresh?reading.Channel:0);
   // Values[7] and Values[8] are turned into switch positions A and B; stale data shows 0.
   SmallSwitch(g,656,64,"SWA",fresh?DisplayState.SwitchPosition(reading.Values[7]):0);
   SmallSwitch(g,725,64,"SWB",fresh?DisplayState.SwitchPosition(reading.Values[8]):0);
  }
  using(Pen p=new Pen(Color.LightCyan,2))g.DrawLine(p,0,106,800,106);
 }
 static void ChannelFrame(Graphics g,int x,int y,int channel)
 { BluePanel(g,new RectangleF(x,y,61,30)); WhiteFrame(g,x,y,61,30); CenteredNumber(g,channel==0?"0":("CH"+channel),new RectangleF(x,y,61,30),13.5f,Color.White); }
 static void SmallSwitch(Graphics g,int x,int y,string name,int position)
 { BluePanel(g,new RectangleF(x,y,61,30)); WhiteFrame(g,x,y,61,30); Txt(g,name,x+3,y+1,10,Color.White,true); CenteredNumber(g,position==0?"0":position.ToString(),new RectangleF(x+8,y+9,61,17),17,Color.Yellow); }
 /// <summary>
 /// Draws value against max across width. On the first power bar, with max 100 and value 75, n is
 /// 333.75: cyan to 222.5, orange-red from there to 333.75.
 /// </summary>
 void Bar(Graphics g,int y,double value,int height,Color color,string label,double max,float width=PowerBarWidth,bool first=false)
 { Fill(g,Color.FromArgb(52,57,63),0,y,width,height); float n=(float)(PowerScale.Fraction(value,max)*width);
   bool power=label!="SWR"; if(power && first) { Fill(g,Color.Cyan,0,y,Math.Min(n,SwrBarWidth),height); if(n>SwrBarWidth) Fill(g,Color.OrangeRed,SwrBarWidth,y,n-SwrBarWidth,height); }
   else if(n>0) { Fill(g,Color.White,0,y,n,height); }
   // The peak tick sits one unit past the greater of the bar end and the marker, clamped to
   // width-3 so the 3-unit tick stays inside the bar.
   if(label=="PEP" && peakMarker>0) { float m=(float)(PowerScale.Fraction(peakMarker,max)*width); Fill(g,Color.FromArgb(255,50,38),Math.Min(width-3,Math.Max(n,m)+1),y+1,3,height-2); }
   using(Pen tick=new Pen(Color.FromArgb(156,170,181),1))g.DrawLine(tick,0,y-4,width,y-4);
   if(power)
   {
    // Marks the upper half of the range, orange-red on the first bar and yellow on the second.
    using(Pen zone=new Pen(first?Color.OrangeRed:Color.Yellow,2)) g.DrawLine(zone,SwrBarWidth,y-4,width,y-4);
    FrontLed.Draw(g,new RectangleF(4+width,y-3,25,5),fresh,Color.FromArgb(32,255,75));
   }
   Txt(g,label,4+width,y+5,12,Color.White,true);
   // 81 scale ticks; every tenth is 5 units tall, the rest 2.
   for(int i=0;i<=80;i++)Fill(g,Color.FromArgb(199,223,232),i*width/80,y+height+5,1,i%10==0?5:2);
 }
 static Bitmap LoadModelWordmark()
 {
  // The image is copied into a new Bitmap because GDI+ needs the stream of an image made from a
  // stream to stay open, and this stream is closed on return.
  using(System.IO.Stream stream=typeof(FrontPanel).Assembly.GetManifestResourceStream("fx778_wordmark"))
  using(Image source=Image.FromStream(stream))
   return new Bitmap(source);
 }
 static void DrawModelText(Graphics g,string text,RectangleF bounds,Color color)
 {
  using(GraphicsPath path=new GraphicsPath())
  using(Matrix fit=new Matrix())
  using(SolidBrush brush=new SolidBrush(color))
  {
   // The text is built as a path at size 48 and then stretched to fill bounds exactly in both
   // directions, ignoring its aspect ratio.
   path.AddString(text,FontFamily.GenericSansSerif,(int)(FontStyle.Bold|FontStyle.Italic),48,PointF.Empty,StringFormat.GenericTypographic);
   RectangleF textBounds=path.GetBounds();
   // Matrix calls prepend by default, so they apply in reverse: move the text's bounds to the
   // origin, scale to the target size, then move to bounds.
   fit.Translate(bounds.X,bounds.Y);
   fit.Scale(bounds.Width/textBounds.Width,bounds.Height/textBounds.Height);
   fit.Translate(-textBounds.X,-textBounds.Y);
   path.Transform(fit);
   g.FillPath(brush,path);
  }
 }
 void Digital(Graphics g)
 {
  // Stale data shows zero reflected power and SWR 1.
  double reference=fresh?reading.Ref:0,swr=fresh?owner.Display.Swr(reading):1;
  int scale=owner.Display.Scale.Current;
  DrawModelText(g,"uPControlled",new RectangleF(686,113,96,11),Color.White);
  g.DrawImage(ModelWordmark,new RectangleF(603,127,179,28));
  // needlePower and secondBar are fractions of full scale; multiplying by scale gives watts back
  // for Bar, which divides by scale again.
  Bar(g,137,needlePower*scale,21,Color.OrangeRed,"PEP",scale,PowerBarWidth,true);
  Bar(g,199,secondBar*scale,21,owner.Display.BarMode==2?Color.Yellow:Color.White,owner.Display.BarTitle,scale);
  // The SWR bar shows swr-1 over a range of 3, so it spans SWR 1 to 4; a mark at 2.5 sits at
  // 0.5*222.5 = 111.25.
  Bar(g,255,Math.Max(0,swr-1),10,Color.White,"SWR",3,SwrBarWidth);
  double[] marks={1,1.5,2,2.5,3,4};
  foreach(double mark in marks)
  {
   float x=(float)((mark-1)/3*SwrBarWidth);
   Fill(g,Color.White,x,270,1,6);
   string text=mark.ToString("F1",CultureInfo.InvariantCulture);
   // The mark for 1 is drawn left-aligned at 0 so it is not clipped at the panel edge; the others
   // are centred on their tick.
   if(mark==1) Txt(g,text,0,278,10,Color.Gainsboro,false); else Centered(g,text,new RectangleF(x-13,277,26,15),10,Color.Gainsboro);
  }
  Txt(g,(owner.Prefs.Language=="en"?"SCALE ":"SCALA ")+scale+" W",18,119,10,Color.LightCyan,true);
  HardwarePanel(g,480,158,82,61); Centered(g,"CHANNEL",new RectangleF(480,158,82,19),11,Color.White);
  WhiteFrame(g,488,179,66,33); CenteredNumber(g,fresh&&reading.Channel>0?("CH"+reading.Channel):"0",new RectangleF(488,179,66,33),14.2f,Color.White);
  HardwarePanel(g,570,158,230,61); EdgeLines(g,174,6,5);
  DigitalSwitchFrame(g,687,171,"SWA",fresh?DisplayState.SwitchPosition(reading.Values[7]):0);
  HardwarePanel(g,480,232,82,61); Fill(g,Color.Cyan,484,235,42,8); Txt(g,"REF",530,234,9,Color.White,true);
  Txt(g,"WATT",484,246,11,Color.White,true);
  CenteredNumber(g,fresh?N(reference,1):"0.0",new RectangleF(480,259,82,30),22.5f,Color.White);
  HardwarePanel(g,570,232,230,61); EdgeLines(g,248,6,5);
  DigitalSwitchFrame(g,687,245,"SWB",fresh?DisplayState.SwitchPosition(reading.Values[8]):0);
  HardwarePanel(g,16,319,84,74); Fill(g,Color.OrangeRed,18,320,80,7); Txt(g,"TX TIME",20,332,11,Color.White,true);
  Number(g,fresh?((int)owner.Display.TxSeconds).ToString():"0",new RectangleF(21,353,48,35),Color.White);
  Txt(g,"sec",72,377,10,Color.White,true);
  HardwarePanel(g,108,319,177,74); Fill(g,Color.Yellow,110,320,173,7); Txt(g,"PWR dBm",113,332,11,Color.White,true);
  Txt(g,"BAND",208,332,11,Color.White,true);
  // dBm is 10·log10(PEP watts × 1000), so 100 W gives 50.00 dBm; zero or stale power shows "0.00".
  double dbm=fresh && owner.Display.Pep(reading)>0 ? 10*Math.Log10(owner.Display.Pep(reading)*1000) : double.NaN;
   Number(g,double.IsNaN(dbm)?"0.00":N(dbm,2),new RectangleF(113,353,82,35),Color.White);
   Number(g,(fresh?owner.Display.BandMeters:0).ToString(CultureInfo.InvariantCulture),new RectangleF(207,353,52,35),Color.White);
   Txt(g,"mt",263,377,10,Color.White,true);
   Fill(g,Color.White,292,320,84,7);
   HoldTile(g,new RectangleF(384,319,176,74));
   HardwarePanel(g,570,319,230,143); EdgeLines(g,382,9,8); CenteredLabel(g,"POWER",728.5f,326); FrontLed.Draw(g,new RectangleF(716,342,25,5),fresh,Color.Cyan);
   using(Pen p=new Pen(Color.White,2)) g.DrawLine(p,588,405,769,405);
  }
 void HoldTile(Graphics g,RectangleF bounds)
 {
  GraphicsState state=g.Save();
  // The tile is drawn in its own fixed 180x74 layout at (380,319), and this transform maps that
  // layout onto bounds; with bounds (285,360,90,37) the scale is 0.5 and design x 380 lands at
  // 285.
  g.TranslateTransform(bounds.X-380*bounds.Width/180,bounds.Y-319*bounds.Height/74);
  g.ScaleTransform(bounds.Width/180,bounds.Height/74);
  HardwarePanel(g,380,319,180,74);
  Fill(g,Color.Cyan,384,320,64,7);
  Txt(g,owner.Display.Hold?"HOLD FIX":"PeP HOLD",454,320,11,Color.White,true);
  FrontLed.Draw(g,new RectangleF(analog?530:522,322,14,5),owner.Display.Hold,Color.Red);
  if(!analog)
   using(Pen arrow=new Pen(Color.White,1.8f))
   { g.DrawLine(arrow,551,345,551,325);
     g.DrawLines(arrow,new[]{new PointF(546,330),new PointF(551,325),new PointF(556,330)}); }
  Txt(g,"WATT",449,337,11,Color.White,true);
  // While hold is active the fixed HoldValue is shown, otherwise the running Peak; digit height is
  // capped at 32.
  Number(g,fresh?N(owner.Display.Hold?owner.Display.HoldValue:owner.Display.Peak,2):"0",
   new RectangleF(389,352,157,37),Color.White,32);
  g.Restore(state);
 }
 static void BluePanel(Graphics g,RectangleF bounds)
 { using(LinearGradientBrush brush=new LinearGradientBrush(bounds,Color.FromArgb(13,94,145),Color.FromArgb(14,43,83),90))g.FillRectangle(brush,bounds); }
 static void HardwarePanel(Graphics g,int x,int y,int w,int h) { BluePanel(g,new RectangleF(x,y,w,h)); }
 static void EdgeLines(Graphics g,int y,int count,int spacing)
 { for(int i=0;i<count;i++)Fill(g,Color.FromArgb(121,188,221),788,y+i*spacing,12,1.5f); }
 static void WhiteFrame(Graphics g,int x,int y,int w,int h)
 { using(GraphicsPath path=MeterPanel.Round(new RectangleF(x,y,w,h),3)) using(Pen p=new Pen(Color.White,2))g.DrawPath(p,path); }
 static void Centered(Graphics g,string text,RectangleF bounds,float size,Color color)
 {
  using(Font font=new Font("Arial",size,FontStyle.Bold,GraphicsUnit.Pixel))
  using(SolidBrush brush=new SolidBrush(color))
  using(StringFormat format=new StringFormat { Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,
   FormatFlags=StringFormatFlags.NoWrap }) g.DrawString(text,font,brush,bounds,format);
 }
 static void DigitalSwitchFrame(Graphics g,int x,int y,string name,int position)
 { WhiteFrame(g,x,y,82,36); Txt(g,name,x+3,y+1,11,Color.White,true); CenteredNumber(g,position==0?"0":position.ToString(),new RectangleF(x,y,82,36),26.9f,Color.Yellow); }
 static void Tile(Graphics g,int x,int y,int w,string label,string value,string unit)
 {
  Box(g,x,y,w,81); Fill(g,Color.Orange,x+2,y+2,w-4,4);
  Txt(g,label,x+7,y+12,12,Color.White,true); Number(g,value,new RectangleF(x+8,y+34,w-16,34),Color.White);
  if(unit.Length>0)Txt(g,unit,x+w-29,y+64,10,Color.White,false);
 }
 static PointF Polar(float cx,float cy,float radius,double angle)
 { double a=angle*Math.PI/180; return new PointF(cx+(float)Math.Cos(a)*radius,cy+(float)Math.Sin(a)*radius); }
 void Gauge(Graphics g,RectangleF r,bool power)
 {
  // The needle hub sits centred horizontally, 15 units above the gauge's bottom.
  int fs=owner.Display.Scale.Current; PointF c=new PointF(r.X+r.Width/2,r.Bottom-15);
  using(GraphicsPath p=MeterPanel.Round(r,5))
  using(LinearGradientBrush b=new LinearGradientBrush(r,Color.FromArgb(17,103,156),Color.FromArgb(9,38,72),90))
  using(Pen border=new Pen(Color.FromArgb(120,188,222),2.5f)) { g.FillPath(b,p); g.DrawPath(border,p); }
  using(GraphicsPath inner=MeterPanel.Round(RectangleF.Inflate(r,-4,-4),3))
  using(Pen p=new Pen(Color.FromArgb(27,103,148),1)) g.DrawPath(p,inner);
  // lit is where the red zone starts: 30% of full scale on the power gauge, SWR 3 on the SWR
  // gauge.
  double lit=power?AnalogScale.PowerPosition(fs*.30,fs):AnalogScale.SwrPosition(3);
  PointF[] outer=new PointF[101], tickPoints=new PointF[101];
  // 101 points along the scale: offset 0 for the outer arc, 23 for the inner tick band.
  for(int i=0;i<=100;i++) { outer[i]=AnalogScale.ArcPoint(r,i/100d,0); tickPoints[i]=AnalogScale.ArcPoint(r,i/100d,23); }
  using(Pen arc=new Pen(Color.LightCyan,2)) g.DrawLines(arc,outer);
  // The red zone runs from lit to the end of the arc in 51 points.
  PointF[] active=new PointF[51]; for(int i=0;i<active.Length;++i) active[i]=AnalogScale.ArcPoint(r,lit+(1-lit)*i/(active.Length-1),0);
  using(Pen glow=new Pen(Color.FromArgb(65,255,90,0),7)) g.DrawLines(glow,active);
  using(Pen red=new Pen(Color.OrangeRed,3)) g.DrawLines(red,active);
  using(Pen teal=new Pen(Color.FromArgb(0,196,246),5)) g.DrawLines(teal,tickPoints);
  double[] positions=power?AnalogScale.PowerPositions:AnalogScale.SwrPositions;
  for(int i=0;i<=100;i++)
  {
   // Minor ticks every 1%, skipping any within 0.003 of a labelled position, whose larger tick is
   // drawn in the label loop; every fifth is longer.
   double position=i/100d; bool exact=false; foreach(double major in positions) if(Math.Abs(major-position)<.003) exact=true;
   if(exact) continue;
   PointF outerPoint=AnalogScale.ArcPoint(r,position,0);
   using(Pen smallTick=new Pen(position>=lit?Color.OrangeRed:Color.LightCyan,i%5==0?1.4f:1))
    g.DrawLine(smallTick,outerPoint,AnalogScale.TickEnd(r,position,0,i%5==0?7:3));
  }
  // 41 inner ticks, every fifth brighter and longer.
  for(int i=0;i<=40;i++)
  {
   double position=i/40d;
   using(Pen innerTick=new Pen(Color.FromArgb(i%5==0?185:120,107,181,218),i%5==0?1.2f:.8f))
    g.DrawLine(innerTick,AnalogScale.TickEnd(r,position,23,-3),AnalogScale.TickEnd(r,position,23,i%5==0?-11:-7));
  }
  using(Pen centerTick=new Pen(Color.White,1.5f)) g.DrawLine(centerTick,AnalogScale.TickEnd(r,.5,0,-3),AnalogScale.TickEnd(r,.5,0,-17));
  double[] labels=power?AnalogScale.PowerPositions:AnalogScale.SwrPositions;
  for(int i=0;i<labels.Length;i++)
  {
   double position=labels[i]; PointF point=AnalogScale.ArcPoint(r,position,0);
   // Power labels are PowerRatios times full scale; SWR labels show "1" first and one decimal
   // after.
   string text=power?AnalogScale.PowerLabel(AnalogScale.PowerRatios[i]*fs):(i==0?"1":AnalogScale.SwrValues[i].ToString("0.0",CultureInfo.InvariantCulture));
   Color labelColor=position>lit?Color.Salmon:Color.LightCyan;
   using(Pen tick=new Pen(labelColor,1.6f)) g.DrawLine(tick,point,AnalogScale.TickEnd(r,position,0,10));
   Centered(g,text,new RectangleF(point.X-25,point.Y-31,50,19),12,labelColor);
  }
  if(power) Centered(g,"WATTS",new RectangleF(r.X,r.Y+r.Height*.46f,r.Width,24),17,Color.Gainsboro);
  using(Font label=new Font("Arial",power?30:32,FontStyle.Bold|FontStyle.Italic,GraphicsUnit.Pixel))
  using(SolidBrush labelBrush=new SolidBrush(power?Color.FromArgb(132,195,229):Color.Yellow))
  using(StringFormat labelFormat=new StringFormat { Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center })
   g.DrawString(power?"POWER":"SWR",label,labelBrush,new RectangleF(r.X,r.Y+r.Height*.58f,r.Width,42),labelFormat);
  // The needle is drawn only with fresh data; stale data leaves the dial empty under the overlay.
  if(fresh)
  {
   PointF tip=AnalogScale.ArcPoint(r,power?needlePower:needleSwr,2);
   using(Pen glow=new Pen(Color.FromArgb(65,255,93,0),7)){glow.StartCap=LineCap.Round;glow.EndCap=LineCap.Round;g.DrawLine(glow,c,tip);}
   using(Pen red=new Pen(Color.OrangeRed,3)){red.StartCap=LineCap.Round;red.EndCap=LineCap.Round;g.DrawLine(red,c,tip);}
   using(Pen yellow=new Pen(Color.Gold,1))g.DrawLine(yellow,c,tip);
   using(SolidBrush hub=new SolidBrush(Color.Orange))g.FillEllipse(hub,c.X-5,c.Y-5,10,10);
   using(Pen halo=new Pen(Color.Gold,1))g.DrawEllipse(halo,c.X-5,c.Y-5,10,10);
  }
  // The power gauge shows AUTO when ManualScale is 0, otherwise manual, followed by the full scale
  // in watts.
  Txt(g,power?(owner.Prefs.ManualScale==0?"AUTO  ":(owner.Prefs.Language=="en"?"MANUAL  ":"MANUALE  "))+fs+" W":"SWR 1 - 5",r.X+10,r.Bottom-19,10,Color.LightCyan,true);
 }
 protected override void OnPaint(PaintEventArgs e)
 {
  base.OnPaint(e); Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
  // After this transform all drawing uses design units, matching the button and invalidation
  // mapping.
  g.TranslateTransform(left,top); g.ScaleTransform(zoom,zoom);
  using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(0,0,800,480),Color.FromArgb(10,49,94),Color.FromArgb(5,17,37),70))g.FillRectangle(b,0,0,800,480);
  using(Pen p=new Pen(Color.FromArgb(24,48,87),2)){g.DrawLine(p,314,0,314,45);g.DrawLine(p,314,45,490,140);g.DrawLine(p,490,140,800,110);}
  Header(g);
  if(analog)
  {
   Gauge(g,new RectangleF(18,142,369,262),true);
   Gauge(g,new RectangleF(411,142,369,262),false);
   // In the analog view the hold tile appears only while hold is active, at half size.
   if(owner.Display.Hold) HoldTile(g,new RectangleF(285,360,90,37));
  }
  else { Digital(g); }
  using(Pen p=new Pen(Color.LightCyan,2)) if(analog) { g.DrawLine(p,16,418,666,418); g.DrawLine(p,674,418,784,418); } else g.DrawLine(p,16,405,560,405);
  // reading is null only until the first RefreshReading, which selects the disconnected text.
  if(!fresh) Overlay(g,reading==null,owner.Prefs.Language=="en");
 }
 /// <summary>
 /// Without fresh data an overlay shows DISCONNECTED if no reading has ever arrived, otherwise
 /// READINGS NOT CURRENT; the bar view draws the same one.
 /// </summary>
 internal static void Overlay(Graphics g,bool never,bool english)
  { string text=never?(english?"DISCONNECTED":"DISCONNESSO"):(english?"READINGS NOT CURRENT":"DATI NON AGGIORNATI");
    using(Font f=new Font("Arial",22,FontStyle.Bold,GraphicsUnit.Pixel))
    using(SolidBrush b=new SolidBrush(Color.White)) using(StringFormat sf=new StringFormat(StringFormat.GenericTypographic))
    { SizeF size=g.MeasureString(text,f,1000,sf); RectangleF r=new RectangleF(400-(size.Width+32)/2,240-(size.Height+20)/2,size.Width+32,size.Height+20);
      // Alpha 235 makes the backing nearly opaque so the text stays readable over the dials.
      Fill(g,Color.FromArgb(235,8,18,35),r.X,r.Y,r.Width,r.Height); sf.Alignment=StringAlignment.Center;sf.LineAlignment=StringAlignment.Center;
      g.DrawString(text,f,b,r,sf); } }
 /// <summary>
 /// The timer and tooltip are created by this panel and are disposed with it.
 /// </summary>
 protected override void Dispose(bool disposing)
 { if(disposing){ animation.Dispose(); tips.Dispose(); } base.Dispose(disposing); }
}}
