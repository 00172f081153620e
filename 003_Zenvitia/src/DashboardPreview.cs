/*
 * A WinForms control that draws a scaled preview of one monitor with its wallpaper, that monitor's
 * enabled widgets and the desktop icon boxes, and lets the user move widgets by mouse or arrow
 * keys. ScreenBox fits the monitor into the control, and PreviewBounds maps each widget's
 * monitor-space bounds into it. Dragging turns the cursor back into monitor pixels for
 * WidgetGeometry.Move, and every move raises Changed. Image, Monitor and Settings must all be set
 * before painting shows anything.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Linq; using System.Windows.Forms;
namespace Zenvitia {
internal class DashboardPreview:Control {
 public Image Image; public Screen Monitor; public DashboardSettings Settings; public Func<MetricsSnapshot> Snapshot; public Func<Rectangle[]> Icons; public event EventHandler Changed;
 SystemWidget dragged,selected; PointF offset;
 public DashboardPreview(){DoubleBuffered=true;BackColor=Color.FromArgb(15,16,19);TabStop=true;AccessibleName="Desktop-Vorschau: Systemanzeigen verschieben";}
 public void ClearSelection(){dragged=selected=null;Capture=false;Invalidate();}
 /// <summary>
 /// Working area relative to the monitor's top-left, e.g. bounds at (1920,0) and working area
 /// (1920,0,1920,1040) give (0,0,1920,1040).
 /// </summary>
 Rectangle Work {get{var a=Monitor.Bounds;var w=Monitor.WorkingArea;return new Rectangle(w.Left-a.Left,w.Top-a.Top,w.Width,w.Height);}}
 /// <summary>
 /// Uniform scale that fits the whole monitor, centred; a 400x300 control and a 1920x1080 monitor
 /// give s=0.2083 and a 400x225 box at y=37.5.
 /// </summary>
 RectangleF ScreenBox {get{if(Monitor==null)return RectangleF.Empty;var s=Math.Min((float)Width/Monitor.Bounds.Width,(float)Height/Monitor.Bounds.Height);return new RectangleF((Width-Monitor.Bounds.Width*s)/2,(Height-Monitor.Bounds.Height*s)/2,Monitor.Bounds.Width*s,Monitor.Bounds.Height*s);}}
 /// <summary>
 /// Shifts icon rectangles from virtual-screen coordinates to coordinates relative to this monitor.
 /// </summary>
 Rectangle[] LocalIcons(){return (Icons==null?new Rectangle[0]:Icons()).Select(r=>new Rectangle(r.X-Monitor.Bounds.X,r.Y-Monitor.Bounds.Y,r.Width,r.Height)).ToArray();}
 /// <summary>
 /// Uses the same scale as ScreenBox, so widgets and icons line up.
 /// </summary>
 RectangleF PreviewBounds(SystemWidget w){var f=ScreenBox;var r=Settings.AvoidIcons?WidgetGeometry.SafeBounds(WidgetGeometry.Bounds(w,Work,Settings.Scale),Work,LocalIcons()):WidgetGeometry.Bounds(w,Work,Settings.Scale);var p=f.Width/Monitor.Bounds.Width;return new RectangleF(f.X+r.X*p,f.Y+r.Y*p,r.Width*p,r.Height*p);}
 /// <summary>
 /// Max makes the wallpaper cover the box; the clip crops whatever overflows.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Image==null||Monitor==null||Settings==null)return;var f=ScreenBox;var g=e.Graphics;var st=g.Save();g.SetClip(f);double z=Math.Max(f.Width/Image.Width,f.Height/Image.Height);float iw=(float)(Image.Width*z),ih=(float)(Image.Height*z);g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(Image,f.X+(f.Width-iw)/2,f.Y+(f.Height-ih)/2,iw,ih);
 // Later widgets paint on top; OnMouseDown's LastOrDefault picks the same one. Label font is 40%
 // of box height, clamped to 8–12 px.
 foreach(var w in Settings.Widgets.Where(w=>w.Enabled&&w.Monitor==Monitor.DeviceName)){var r=PreviewBounds(w);if(r.IsEmpty)continue;using(var b=new SolidBrush(Color.FromArgb(225,23,25,31)))g.FillRectangle(b,r);using(var p=new Pen(w==selected?Color.White:Color.FromArgb(242,138,32)))g.DrawRectangle(p,r.X,r.Y,r.Width-1,r.Height-1);var kind=w.Kind=="cpu"?"CPU":w.Kind=="ram"?"RAM":DashboardSettings.Label(w.Kind);using(var font=new Font("Segoe UI",Math.Max(8,Math.Min(12,r.Height*.4f)),FontStyle.Bold,GraphicsUnit.Pixel))using(var sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter})g.DrawString(kind,font,Brushes.White,r,sf);}
 float s=f.Width/Monitor.Bounds.Width;foreach(var i in LocalIcons()){var r=new RectangleF(f.X+i.X*s,f.Y+i.Y*s,i.Width*s,i.Height*s);using(var b=new SolidBrush(Color.FromArgb(110,145,172,205)))g.FillRectangle(b,r);using(var p=new Pen(Color.FromArgb(190,184,206,234)))g.DrawRectangle(p,r.X,r.Y,r.Width,r.Height);}
 // Restore also removes the clip set above.
 if(!Settings.VisibleOn(Monitor.DeviceName)){using(var b=new SolidBrush(Color.FromArgb(205,20,22,27)))g.FillRectangle(b,f.X+10,f.Y+10,f.Width-20,42);g.DrawString("Rechts Anzeigen einschalten, dann die Boxen hier verschieben.",Font,Brushes.White,new RectangleF(f.X+20,f.Y+19,f.Width-40,30));}g.Restore(st);}
 /// <summary>
 /// Clicking empty space clears the selection; the offset keeps the grab point under the cursor.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button!=MouseButtons.Left||Settings==null||Monitor==null)return;Focus();selected=dragged=Settings.Widgets.LastOrDefault(w=>w.Enabled&&w.Monitor==Monitor.DeviceName&&PreviewBounds(w).Contains(e.Location));if(dragged!=null){var r=PreviewBounds(dragged);offset=new PointF(e.X-r.X,e.Y-r.Y);Capture=true;}Invalidate();}
 /// <summary>
 /// Dividing by s turns preview pixels back into monitor pixels; s is zero when the control has no
 /// width.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(dragged==null)return;var f=ScreenBox;double s=f.Width/Monitor.Bounds.Width;if(s<=0)return;WidgetGeometry.Move(dragged,Work,Settings.Scale,(e.X-offset.X-f.X)/s,(e.Y-offset.Y-f.Y)/s);Invalidate();if(Changed!=null)Changed(this,EventArgs.Empty);}
 protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);dragged=null;Capture=false;}
 /// <summary>
 /// Any loss of capture ends the drag, not just a mouse-up.
 /// </summary>
 protected override void OnMouseCaptureChanged(EventArgs e){base.OnMouseCaptureChanged(e);if(!Capture)dragged=null;}
 /// <summary>
 /// Without this, arrow keys would move focus instead of reaching OnKeyDown.
 /// </summary>
 protected override bool IsInputKey(Keys key){return key==Keys.Left||key==Keys.Right||key==Keys.Up||key==Keys.Down||base.IsInputKey(key);}
 /// <summary>
 /// Moves the fractional X/Y directly, 0.005 per press or 0.05 with Shift, clamped to 0..1; other
 /// keys return unhandled.
 /// </summary>
 protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(selected==null||!selected.Enabled)return;double step=e.Shift?0.05:0.005;if(e.KeyCode==Keys.Left)selected.X=Math.Max(0,selected.X-step);else if(e.KeyCode==Keys.Right)selected.X=Math.Min(1,selected.X+step);else if(e.KeyCode==Keys.Up)selected.Y=Math.Max(0,selected.Y-step);else if(e.KeyCode==Keys.Down)selected.Y=Math.Min(1,selected.Y+step);else return;e.Handled=true;Invalidate();if(Changed!=null)Changed(this,EventArgs.Empty);}
}}
