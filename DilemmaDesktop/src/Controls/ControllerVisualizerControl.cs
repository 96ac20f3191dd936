/*
 * Draws a live game-pad picture that overlays two readings on a controller image: the physical
 * input as muted outlines and the output state as accent fills. SetState clamps and stores both
 * readings with the running flag, pad family and mode, then InvalidateVisual makes WPF call
 * OnRender. OnRender picks the image, fits it into a rounded panel and hands the fitted rectangle
 * to the layout for that pad family. Each layout places its highlights as fractions of that
 * rectangle through NormPoint and NormRect, so the marks follow the image at any size. Brushes
 * come from resources with fixed fallbacks, and faded variants are frozen copies.
 */
using System; using System.Globalization; using System.IO; using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging; using DilemmaDesktop.NativeRuntime.Controller;
namespace DilemmaDesktop.Controls;
public sealed class ControllerVisualizerControl : FrameworkElement
{
 /// <summary>
 /// Loaded once and shared by every instance; LoadImage freezes them, so WPF can use them on any
 /// thread.
 /// </summary>
 private static readonly BitmapSource PlayStationImage=LoadImage("controller_ps5_base.png"); private static readonly BitmapSource XboxImage=LoadImage("controller_xbox_base.png");
 /// <summary>
 /// Until the first SetState call, both readings are neutral, the control is not running and the
 /// pad shows as PlayStation.
 /// </summary>
 private bool _running,_isXbox; private ControllerState _physical=ControllerState.Neutral,_output=ControllerState.Neutral; private string _mode="constrained";
 /// <summary>
 /// Hit testing is off, so mouse input passes through to the elements beneath.
 /// </summary>
 public ControllerVisualizerControl(){MinHeight=252;SnapsToDevicePixels=true;IsHitTestVisible=false;}
 /// <summary>
 /// Any mode other than "legacy" in any letter case, including null, is stored as "constrained".
 /// Clamping here keeps the stick offsets inside the stick wells.
 /// </summary>
 public void SetState(in ControllerState physical,in ControllerState output,bool running,string mode,bool isXbox){_physical=physical.Clamp();_output=output.Clamp();_running=running;_isXbox=isXbox;_mode=string.Equals(mode,"legacy",StringComparison.OrdinalIgnoreCase)?"legacy":"constrained";InvalidateVisual();}
 /// <summary>
 /// Infinite width, as inside a horizontal StackPanel, is treated as 300. The width is at least
 /// 268, so an available 200 still yields 268, and the height is always 256.
 /// </summary>
 protected override Size MeasureOverride(Size availableSize){double w=double.IsInfinity(availableSize.Width)?300:availableSize.Width;return new Size(Math.Max(268,w),256);}
 protected override void OnRender(DrawingContext dc)
 {
 // Floors of 1 keep the geometry from being zero or negative before the first layout pass.
 base.OnRender(dc); double w=Math.Max(1,ActualWidth),h=Math.Max(1,ActualHeight);
 Brush text=ResourceBrush("TextBrush",Brushes.White),muted=ResourceBrush("MutedBrush",Brushes.Gray),border=ResourceBrush("BorderBrush",Brushes.DimGray),accent=ResourceBrush("AccentBrush",Brushes.Gold),panel=ResourceBrush("ShellSectionBrush",Brushes.Black),card=ResourceBrush("CardBrush",Brushes.Black);
 DrawText(dc,"LIVE CONTROLLER",new Point(2,0),9.2,muted,FontWeights.Bold);
 // The mode label is right-aligned 10 px from the edge but never starts left of x = 4.
 string mode=_mode=="legacy"?"LEGACY":"HUMANIZED"; FormattedText modeText=CreateText(mode,8.2,accent,FontWeights.Bold); dc.DrawText(modeText,new Point(Math.Max(4,w-modeText.Width-10),1));
 string detected=_isXbox?"AUTO-DETECTED: XBOX":"AUTO-DETECTED: PLAYSTATION"; DrawText(dc,detected,new Point(2,12),8.1,muted,FontWeights.SemiBold);
 // The panel begins at y = 27, below the two header text lines.
 double top=27; Rect viewport=new Rect(4,top,w-8,h-top-2); dc.DrawRoundedRectangle(WithOpacity(panel,.20),new Pen(WithOpacity(border,.55),.95),viewport,14,14);
 // The image area leaves a 26 px strip at the bottom of the panel, where DrawLegend draws at h -
 // 10.
 Rect imageArea=new Rect(viewport.Left+8,viewport.Top+6,viewport.Width-16,viewport.Height-32); var img=_isXbox?XboxImage:PlayStationImage; Rect dest=FitInside(img,imageArea); dc.DrawImage(img,dest);
 // The overlay is drawn after the image, inside the same fitted rectangle dest.
 if(_isXbox) DrawXboxState(dc,dest,accent,muted,border,card); else DrawPlayStationState(dc,dest,accent,muted,border,card);
 DrawLegend(dc,h,muted,accent);
 // When the control is not running, a notice box is centred over the pad, at least 15 px from the
 // left and at most w - 30 wide. For example, with w = 300 and 200 px of text, the box is 226 wide
 // at x = 37.
 if(!_running){FormattedText msg=CreateText("Start Dilemma to view live input/output",9,text,FontWeights.SemiBold);Rect box=new Rect(Math.Max(15,(w-msg.Width-26)/2),viewport.Top+viewport.Height*.48,Math.Min(w-30,msg.Width+26),30);dc.DrawRoundedRectangle(WithOpacity(card,.95),new Pen(border,1),box,9,9);dc.DrawText(msg,new Point(box.Left+(box.Width-msg.Width)/2,box.Top+7));}
 }
 /// <summary>
 /// Every coordinate is a fraction of the fitted image rectangle r, so (.5, .5) is its centre. L2
 /// and R2 bars sit near the top, above the shoulder buttons.
 /// </summary>
 private void DrawPlayStationState(DrawingContext dc,Rect r,Brush accent,Brush muted,Brush border,Brush card)
 {
 DrawTriggerState(dc,NormRect(r,.125,.055,.145,.08),_physical.L2,_output.L2,accent,muted,border); DrawTriggerState(dc,NormRect(r,.730,.055,.145,.08),_physical.R2,_output.R2,accent,muted,border);
 DrawButtonState(dc,NormPoint(r,.2180,.1860),r.Width*.067,r.Height*.033,PadButton.L1,accent,muted); DrawButtonState(dc,NormPoint(r,.7820,.1860),r.Width*.067,r.Height*.033,PadButton.R1,accent,muted);
 DrawButtonState(dc,NormPoint(r,.3070,.2910),r.Width*.023,r.Width*.023,PadButton.Share,accent,muted); DrawButtonState(dc,NormPoint(r,.6900,.2910),r.Width*.023,r.Width*.023,PadButton.Options,accent,muted);
 DrawRectButtonState(dc,NormRect(r,.342,.230,.315,.236),PadButton.Touchpad,accent,muted); DrawButtonState(dc,NormPoint(r,.500,.6030),r.Width*.024,r.Width*.024,PadButton.Guide,accent,muted);
 // The up and down arms are d wide and .72d tall; the left and right arms are the reverse.
 double d=r.Width*.023;
 DrawButtonState(dc,NormPoint(r,.2035,.3236),d,d*.72,PadButton.DpadUp,accent,muted); DrawButtonState(dc,NormPoint(r,.2714,.4175),d*.72,d,PadButton.DpadRight,accent,muted); DrawButtonState(dc,NormPoint(r,.2035,.5049),d,d*.72,PadButton.DpadDown,accent,muted); DrawButtonState(dc,NormPoint(r,.1357,.4175),d*.72,d,PadButton.DpadLeft,accent,muted);
 double f=r.Width*.027;
 DrawButtonState(dc,NormPoint(r,.7927,.3236),f,f,PadButton.Triangle,accent,muted); DrawButtonState(dc,NormPoint(r,.8593,.4175),f,f,PadButton.Circle,accent,muted); DrawButtonState(dc,NormPoint(r,.7927,.5081),f,f,PadButton.Cross,accent,muted); DrawButtonState(dc,NormPoint(r,.7224,.4175),f,f,PadButton.Square,accent,muted);
 DrawLiveStick(dc,NormPoint(r,.337,.592),r.Width*.056,_physical.LX,_physical.LY,_output.LX,_output.LY,_physical.IsPressed(PadButton.L3),_output.IsPressed(PadButton.L3),accent,muted,border,card);
 DrawLiveStick(dc,NormPoint(r,.653,.592),r.Width*.056,_physical.RX,_physical.RY,_output.RX,_output.RY,_physical.IsPressed(PadButton.R3),_output.IsPressed(PadButton.R3),accent,muted,border,card);
 }
 /// <summary>
 /// The same flags are placed at Xbox positions. Share and Options are the two centre buttons, the
 /// face-button flags keep their PlayStation names by position, and the d-pad is laid out around
 /// one centre point.
 /// </summary>
 private void DrawXboxState(DrawingContext dc,Rect r,Brush accent,Brush muted,Brush border,Brush card)
 {
 DrawTriggerState(dc,NormRect(r,.125,.030,.180,.032),_physical.L2,_output.L2,accent,muted,border); DrawTriggerState(dc,NormRect(r,.695,.030,.180,.032),_physical.R2,_output.R2,accent,muted,border);
 DrawButtonState(dc,NormPoint(r,.2180,.1050),r.Width*.075,r.Height*.026,PadButton.L1,accent,muted); DrawButtonState(dc,NormPoint(r,.7820,.1050),r.Width*.075,r.Height*.026,PadButton.R1,accent,muted);
 DrawButtonState(dc,NormPoint(r,.4330,.3100),r.Width*.021,r.Width*.021,PadButton.Share,accent,muted); DrawButtonState(dc,NormPoint(r,.5670,.3100),r.Width*.021,r.Width*.021,PadButton.Options,accent,muted); DrawButtonState(dc,NormPoint(r,.4990,.1590),r.Width*.034,r.Width*.034,PadButton.Guide,accent,muted);
 // The value r.Width * .055 is both the distance from the centre to each arm and the base of the
 // arm size.
 Point dpad=NormPoint(r,.379,.531); DrawDpadState(dc,dpad,r.Width*.055,accent,muted);
 double f=r.Width*.028;
 DrawButtonState(dc,NormPoint(r,.7440,.2350),f,f,PadButton.Triangle,accent,muted); DrawButtonState(dc,NormPoint(r,.8120,.3100),f,f,PadButton.Circle,accent,muted); DrawButtonState(dc,NormPoint(r,.7440,.4000),f,f,PadButton.Cross,accent,muted); DrawButtonState(dc,NormPoint(r,.6750,.3100),f,f,PadButton.Square,accent,muted);
 DrawLiveStick(dc,NormPoint(r,.261,.310),r.Width*.055,_physical.LX,_physical.LY,_output.LX,_output.LY,_physical.IsPressed(PadButton.L3),_output.IsPressed(PadButton.L3),accent,muted,border,card);
 DrawLiveStick(dc,NormPoint(r,.624,.524),r.Width*.055,_physical.RX,_physical.RY,_output.RX,_output.RY,_physical.IsPressed(PadButton.R3),_output.IsPressed(PadButton.R3),accent,muted,border,card);
 }
 /// <summary>
 /// Nothing is drawn unless one of the two readings has the button down. The physical ring is 12%
 /// larger than the output ellipse, so both stay visible when both are pressed.
 /// </summary>
 private void DrawButtonState(DrawingContext dc,Point center,double radiusX,double radiusY,PadButton button,Brush accent,Brush muted)
 {
 bool p=_physical.IsPressed(button),o=_output.IsPressed(button); if(!p&&!o)return; if(p) dc.DrawEllipse(null,new Pen(WithOpacity(muted,.95),1.5),center,radiusX*1.12,radiusY*1.12); if(o) dc.DrawEllipse(WithOpacity(accent,.28),new Pen(accent,1.8),center,radiusX,radiusY);
 }
 /// <summary>
 /// Same rule as DrawButtonState, but with rounded rectangles; the physical outline is inflated by
 /// 2.5 px so it surrounds the output fill.
 /// </summary>
 private void DrawRectButtonState(DrawingContext dc,Rect rect,PadButton button,Brush accent,Brush muted)
 {
 bool p=_physical.IsPressed(button),o=_output.IsPressed(button); if(!p&&!o)return; if(p) dc.DrawRoundedRectangle(null,new Pen(WithOpacity(muted,.95),1.4),Inflate(rect,2.5),7,7); if(o) dc.DrawRoundedRectangle(WithOpacity(accent,.20),new Pen(accent,1.7),rect,7,7);
 }
 private void DrawDpadState(DrawingContext dc,Point center,double offset,Brush accent,Brush muted)
 {
 // The 5.5 px floor keeps the arms visible on small renders; an offset of 10 gives 4.7, which is
 // raised to 5.5.
 double size=Math.Max(5.5,offset*.47);
 DrawButtonState(dc,new Point(center.X,center.Y-offset),size,size*.72,PadButton.DpadUp,accent,muted); DrawButtonState(dc,new Point(center.X+offset,center.Y),size*.72,size,PadButton.DpadRight,accent,muted); DrawButtonState(dc,new Point(center.X,center.Y+offset),size,size*.72,PadButton.DpadDown,accent,muted); DrawButtonState(dc,new Point(center.X-offset,center.Y),size*.72,size,PadButton.DpadLeft,accent,muted);
 }
 /// <summary>
 /// Both fill bars start at the left edge, and their width is the value times the bar width, so .5
 /// on a 100 px bar fills 50 px. The output bar is drawn second and covers the physical bar. Values
 /// at or below .001 count as released.
 /// </summary>
 private void DrawTriggerState(DrawingContext dc,Rect rect,float physicalValue,float outputValue,Brush accent,Brush muted,Brush border)
 {
 physicalValue=Math.Clamp(physicalValue,0f,1f); outputValue=Math.Clamp(outputValue,0f,1f); if(physicalValue<=.001f&&outputValue<=.001f)return;
 dc.DrawRoundedRectangle(WithOpacity(Brushes.Black,.15),new Pen(WithOpacity(border,.70),.8),rect,4,4);
 if(physicalValue>.001f){Rect inner=new Rect(rect.Left,rect.Top,rect.Width*physicalValue,rect.Height);dc.DrawRoundedRectangle(WithOpacity(muted,.24),new Pen(WithOpacity(muted,.75),.8),inner,4,4);}
 if(outputValue>.001f){Rect inner=new Rect(rect.Left,rect.Top,rect.Width*outputValue,rect.Height);dc.DrawRoundedRectangle(WithOpacity(accent,.42),new Pen(accent,1),inner,4,4);}
 }
 private void DrawLiveStick(DrawingContext dc,Point center,double radius,float physicalX,float physicalY,float outputX,float outputY,bool physicalPressed,bool outputPressed,Brush accent,Brush muted,Brush border,Brush card)
 {
 // Travel reaches 72% of the well radius. Y is subtracted because screen y grows downward while
 // stick Y is positive-up, so LY = 1 with radius 20 moves the mark 14.4 px up.
 double max=radius*.72; Point p=new Point(center.X+Math.Clamp(physicalX,-1f,1f)*max,center.Y-Math.Clamp(physicalY,-1f,1f)*max),o=new Point(center.X+Math.Clamp(outputX,-1f,1f)*max,center.Y-Math.Clamp(outputY,-1f,1f)*max);
 // Layers are the dark well, the output cap at 57% of the radius with an accent rim when the
 // output stick is clicked, a faint inner ring and an accent dot at the output point.
 dc.DrawEllipse(WithOpacity(Brushes.Black,.70),new Pen(WithOpacity(border,.82),1),center,radius,radius); dc.DrawEllipse(WithOpacity(card,.96),new Pen(outputPressed?accent:WithOpacity(border,.85),outputPressed?1.9:1),o,radius*.57,radius*.57); dc.DrawEllipse(null,new Pen(WithOpacity(Brushes.White,.08),.75),o,radius*.43,radius*.43); dc.DrawEllipse(accent,null,o,2.6,2.6);
 // The physical ring is drawn last so it stays on top of the cap. When the physical stick is
 // clicked, it grows from 4.1 to 5.2 and its outline gets thicker.
 dc.DrawEllipse(null,new Pen(physicalPressed?WithOpacity(muted,1):WithOpacity(muted,.88),physicalPressed?1.9:1.35),p,physicalPressed?5.2:4.1,physicalPressed?5.2:4.1);
 }
 /// <summary>
 /// The legend uses the same ring and dot styles as the stick marks, placed 10 px above the bottom
 /// edge.
 /// </summary>
 private void DrawLegend(DrawingContext dc,double height,Brush muted,Brush accent){double y=height-10;dc.DrawEllipse(null,new Pen(WithOpacity(muted,.85),1.35),new Point(11,y),3.3,3.3);DrawText(dc,"physical",new Point(17,y-6.2),7.5,muted,FontWeights.Normal);dc.DrawEllipse(accent,null,new Point(69,y),3.3,3.3);DrawText(dc,"output",new Point(75,y-6.2),7.5,muted,FontWeights.Normal);}
 /// <summary>
 /// The fit uses the full width first and shrinks to the height if too tall, then centres. A
 /// 1000x800 image in a 300x200 area gives h = 240, so it becomes 250x200 at a left offset of 25.
 /// </summary>
 private static Rect FitInside(BitmapSource image,Rect available){double aspect=image.PixelWidth/(double)Math.Max(1,image.PixelHeight);double w=available.Width;double h=w/aspect;if(h>available.Height){h=available.Height;w=h*aspect;}return new Rect(available.Left+(available.Width-w)/2,available.Top+(available.Height-h)/2,w,h);}
 private static Point NormPoint(Rect rect,double x,double y)=>new(rect.Left+rect.Width*x,rect.Top+rect.Height*y);
 private static Rect NormRect(Rect rect,double x,double y,double width,double height)=>new(rect.Left+rect.Width*x,rect.Top+rect.Height*y,rect.Width*width,rect.Height*height);
 private static Rect Inflate(Rect rect,double amount){rect.Inflate(amount,amount);return rect;}
 /// <summary>
 /// The pack URI reads from the application's Assets resources. OnLoad decodes at EndInit, so the
 /// bitmap can be frozen right away.
 /// </summary>
 private static BitmapSource LoadImage(string fileName){var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new Uri("pack://application:,,,/Assets/"+fileName,UriKind.Absolute);image.EndInit();image.Freeze();return image;}
 /// <summary>
 /// A missing key or a resource that is not a Brush falls back to the given brush.
 /// </summary>
 private Brush ResourceBrush(string key,Brush fallback)=>TryFindResource(key) as Brush ?? fallback;
 /// <summary>
 /// Works on a clone, so the shared resource brush keeps its own opacity; a brush that is not
 /// Freezable is returned unchanged, with no opacity applied.
 /// </summary>
 private static Brush WithOpacity(Brush source,double opacity){if(source is not Freezable fr)return source;Brush b=(Brush)fr.CloneCurrentValue();b.Opacity=Math.Clamp(opacity,0,1);b.Freeze();return b;}
 /// <summary>
 /// PixelsPerDip comes from the control's current DPI, so text is laid out for the monitor it is
 /// shown on.
 /// </summary>
 private FormattedText CreateText(string value,double size,Brush brush,FontWeight weight)=>new(value,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,weight,FontStretches.Normal),size,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip);
 private void DrawText(DrawingContext dc,string value,Point point,double size,Brush brush,FontWeight weight)=>dc.DrawText(CreateText(value,size,brush,weight),point);
}
