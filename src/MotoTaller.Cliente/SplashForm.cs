/*
 * Shows a borderless, always-on-top splash window with the workshop logo, a title block and an
 * animated progress bar. Callers push a target percentage and status text through SetProgress or
 * Complete, and these can come from any thread. A 28 ms timer then moves the shown percentage
 * toward that target in shrinking steps. Once it reaches 100 the timer stops and the form hides
 * itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MotoTaller.Cliente;
sealed class SplashForm : Form{
 /// <summary>
 /// Percentage currently drawn on the bar; only the timer tick changes it, and it never passes
 /// target.
 /// </summary>
 private int displayed;
 private readonly Panel track=new(){Height=9,BackColor=Color.FromArgb(220,225,230)};
 private readonly Panel fill=new(){Height=9,Width=0,BackColor=Color.FromArgb(32,104,170)};
 private readonly Label status=new(){ForeColor=Color.Black,Font=new Font("Segoe UI",10F)};
 private readonly Label percent=new(){ForeColor=Color.FromArgb(20,65,100),Font=new Font("Segoe UI Semibold",10F)};
 private readonly System.Windows.Forms.Timer animator=new(){Interval=28};
private readonly PictureBox picture=new(){SizeMode=PictureBoxSizeMode.Zoom,Dock=DockStyle.Fill,BackColor=Color.White};
 /// <summary>
 /// Percentage the bar is moving toward. It starts at 8 so the bar creeps forward before the first
 /// SetProgress call; SetProgress keeps it within 0–100.
 /// </summary>
 private int target=8;

public SplashForm(){FormBorderStyle=FormBorderStyle.None;Width=880;Height=640;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;ShowInTaskbar=false;TopMost=true;
// Uses the workshop logo file if it exists, otherwise the bundled image under assets/splash.
var path=System.IO.File.Exists(WorkshopLogo.PathName)?WorkshopLogo.PathName:System.IO.Path.Combine(AppContext.BaseDirectory,"assets","splash","zeta-logo.png");
if(System.IO.File.Exists(path))picture.Image=Image.FromFile(path);
var hero=new Panel{Dock=DockStyle.Fill,Padding=new Padding(0)};hero.Controls.Add(picture);
// If neither image exists, a large text label covers the empty picture box instead.
if(!System.IO.File.Exists(path)){var logo=new Label{Text="ZETA",Font=new Font("Segoe UI Semibold",112F),ForeColor=Color.Black,BackColor=Color.White,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter};hero.Controls.Add(logo);logo.BringToFront();}
var foot=new Panel{Dock=DockStyle.Bottom,Height=142,BackColor=Color.White,Padding=new Padding(38,14,38,25)};
var title=new Label{Text="CENTRO DE SERVICIO ZETA",ForeColor=Color.Black,Font=new Font("Segoe UI Semibold",19F),Dock=DockStyle.Top,Height=36};
var sub=new Label{Text="CONTROL DIGITAL  ·  SISTEMA DE GESTIÓN DEL TALLER",ForeColor=Color.FromArgb(55,65,75),Font=new Font("Segoe UI",8F),Dock=DockStyle.Top,Height=22};
var progress=new Panel{Dock=DockStyle.Bottom,Height=42};
status.Text="Preparando el sistema…";
status.SetBounds(0,1,650,25);
percent.Text="0%";
percent.TextAlign=ContentAlignment.MiddleRight;
percent.Anchor=AnchorStyles.Top|AnchorStyles.Right;
percent.SetBounds(730,1,70,25);
track.SetBounds(0,30,804,9);
track.Anchor=AnchorStyles.Left|AnchorStyles.Right;
fill.Dock=DockStyle.Left;
track.Controls.Add(fill);
progress.Controls.Add(track);
progress.Controls.Add(status);
progress.Controls.Add(percent);
foot.Controls.Add(progress);foot.Controls.Add(sub);foot.Controls.Add(title);
Controls.Add(hero);Controls.Add(foot);
// Each tick moves a twelfth of the remaining gap, but at least 1. From 0 toward 100: 0→8→15→22…,
// with steps shrinking to 1 near the end. Toward the initial 8 it moves 1 per tick. The fill width
// scales with the track's current width, so 50% of 804 px is 402. Hiding happens only when both
// displayed and target are 100.
animator.Tick+=delegate{if(displayed>=target){if(displayed==100){animator.Stop();Hide();}return;}displayed=Math.Min(target,displayed+Math.Max(1,(target-displayed)/12));fill.Width=(int)Math.Round(track.Width*displayed/100.0);percent.Text=$"{displayed}%";};
Shown+=delegate{animator.Start();};
}
/// <summary>
/// Calls from other threads are re-posted to the UI thread. Calls after disposal are dropped.
/// </summary>
public void SetProgress(int value,string message){if(IsDisposed)return;if(InvokeRequired){BeginInvoke(SetProgress,value,message);return;}target=Math.Clamp(value,0,100);status.Text=message;}
public void Complete()=>SetProgress(100,"Todo listo. Abriendo el taller…");
/// <summary>
/// The timer and the loaded image are released here because nothing else owns them.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){animator.Dispose();picture.Image?.Dispose();}base.Dispose(disposing);}
}
