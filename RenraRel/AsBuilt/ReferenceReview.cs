/*
 * ReferencePlan is a WinForms control that draws a CheckJob's design points, survey points, walls
 * and optional design triangles on an east/north plan, with wheel zoom, right-drag pan and
 * left-click hit-testing. Picks are reported through its delegate fields. ReferenceReview hosts
 * one plan for a job. For level jobs with a surface mode it lets the user toggle triangles, which
 * records excluded faces and the reviewed flag on the job; otherwise it only shows the
 * assignments. WallEditor edits walls on a copy of the job, through a grid or by picking two
 * points on the plan, and Read parses and validates the grid into that copy. Bounds are recomputed
 * on every paint, so the plan follows changes to the job without extra calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using RenraRel.Survey;
using RenraRel.Terrain;
namespace RenraRel.AsBuilt
{public class ReferencePlan : Control
{ public CheckJob Job; public CheckResult Result; public List<DesignTriangle>Triangles; public bool Drawing,ReportView; public string SelectedPoint="",SelectedWall="";
 /// <summary>
 /// Raised from OnMouseDown. Each fires only when assigned, so leaving one null turns off that kind
 /// of selection and lets the click fall through to the next hit test.
 /// </summary>
 public Action<double,double>Pick; public Action<int>TrianglePicked; public Action<string>PointPicked,WallPicked;
 /// <summary>
 /// left, bottom, spanX and spanY are data bounds in world units set by BoundsForJob. panX and panY
 /// are pixel offsets, and zoom is a multiplier clamped to 0.2–100 by the wheel handler.
 /// </summary>
 double left,bottom,panX,panY,spanX=20,spanY=20,zoom=1; Point drag; bool dragging; readonly ToolTip tip=new ToolTip();
 /// <summary>
 /// Each wheel notch multiplies or divides zoom by 1.2. Selectable and TabStop let Focus() in
 /// OnMouseDown succeed, and WinForms delivers wheel messages to the focused control.
 /// </summary>
 public ReferencePlan(){DoubleBuffered=true;BackColor=AsBuiltPanel.Card;Dock=DockStyle.Fill;SetStyle(ControlStyles.Selectable,true);TabStop=true;MouseWheel+=delegate(object s,MouseEventArgs e){zoom=Math.Max(.2,Math.Min(100,zoom*(e.Delta>0?1.2:1/1.2)));Invalidate();};DoubleClick+=delegate{Fit();};}
 public void Fit(){zoom=1;panX=panY=0;Invalidate();}
 /// <summary>
 /// Pixels per world unit is the smaller of the two axis fits, after a 100 px horizontal and 90 px
 /// vertical margin (at least 10 px each), times zoom. Example: an 800×600 control with spans 40×20
 /// gives min(700/40, 510/20) = 17.5 at zoom 1. The 1e-9 floor keeps the inverse mapping from
 /// dividing by zero.
 /// </summary>
 double PlotScale{get{return Math.Max(1e-9,Math.Min(Math.Max(10,Width-100)/spanX,Math.Max(10,Height-90)/spanY))*zoom;}}
 /// <summary>
 /// Maps world to screen. The centre of the bounds lands on the control centre plus pan, and north
 /// is subtracted because screen Y grows downward. The inverse used in OnMouseDown and OnMouseMove
 /// must stay in step with this.
 /// </summary>
 PointF P(double e,double n){double s=PlotScale;return new PointF((float)(Width/2.0+(e-left-spanX/2.0)*s+panX),(float)(Height/2.0-(n-bottom-spanY/2.0)*s+panY));}
 /// <summary>
 /// Gathers every design, survey and wall endpoint. Spans are floored at 1, so a single point or a
 /// line along one axis still gives a finite scale. With no job or no points, a 20×20 box at the
 /// origin is used.
 /// </summary>
 void BoundsForJob(){var all=new List<double[]>();if(Job!=null){all.AddRange(Job.Design.Select(p=>new[]{p.E,p.N}));all.AddRange(Job.Survey.Select(p=>new[]{p.E,p.N}));foreach(var w in Job.Walls){all.Add(new[]{w.AE,w.AN});all.Add(new[]{w.BE,w.BN});}}
  if(all.Count==0){left=bottom=0;spanX=spanY=20;return;} left=all.Min(a=>a[0]);bottom=all.Min(a=>a[1]);spanX=Math.Max(1,all.Max(a=>a[0])-left);spanY=Math.Max(1,all.Max(a=>a[1])-bottom);}
 void T(Graphics g,string s,PointF p,Color color,int size=9){using(var b=new SolidBrush(color))using(var f=new Font("Segoe UI",size))g.DrawString(s,f,b,p);}
 /// <summary>
 /// Bounds are refreshed before the null check, so clearing Job resets them. The drawing order sets
 /// the layering: triangles, walls, assignment lines, design circles, survey crosses, then the text
 /// on top.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Graphics g=e.Graphics;g.Clear(BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;BoundsForJob();if(Job==null)return;
  // Excluded triangles are filled grey with salmon edges and get a × prefix. Labels are 1-based,
  // placed at the centroid and drawn only below 100 triangles. The index i is the same one that
  // TrianglePicked reports.
  if(Triangles!=null)for(int i=0;i<Triangles.Count;i++){var t=Triangles[i];var fc=t.Face;PointF[] pts={P(fc.A.X,fc.A.Y),P(fc.B.X,fc.B.Y),P(fc.C.X,fc.C.Y)};using(var b=new SolidBrush(t.Excluded?Color.FromArgb(65,77,84):Color.FromArgb(28,80,86)))g.FillPolygon(b,pts);using(var pen=new Pen(t.Excluded?Color.Salmon:Color.FromArgb(57,133,140),1))g.DrawPolygon(pen,pts);if(Triangles.Count<100)T(g,(t.Excluded?"× ":"")+"T"+(i+1),P((fc.A.X+fc.B.X+fc.C.X)/3.0,(fc.A.Y+fc.B.Y+fc.C.Y)/3.0),t.Excluded?Color.Salmon:AsBuiltPanel.Muted,9);}
  // The arrowhead is two 9 px strokes from the midpoint, 0.5 rad either side of the reversed A→B
  // direction, so it points toward B. Above 80 walls, only the selected wall is labelled.
  foreach(var w in Job.Walls){bool s=w.Id==SelectedWall;using(var p=new Pen(s?Color.Gold:AsBuiltPanel.Teal,s?4:2)){g.DrawLine(p,P(w.AE,w.AN),P(w.BE,w.BN));var a=P(w.AE,w.AN);var b=P(w.BE,w.BN);var m=new PointF((a.X+b.X)/2f,(a.Y+b.Y)/2f);double ang=Math.Atan2(b.Y-a.Y,b.X-a.X);g.DrawLine(p,m,new PointF(m.X-(float)Math.Cos(ang-.5)*9,m.Y-(float)Math.Sin(ang-.5)*9));g.DrawLine(p,m,new PointF(m.X-(float)Math.Cos(ang+.5)*9,m.Y-(float)Math.Sin(ang+.5)*9));if(Job.Walls.Count<80||s)T(g,w.Id,new PointF(m.X+5,m.Y+5),s?Color.Gold:AsBuiltPanel.Teal);}}
  // In pile mode, each design point is linked to the survey ID stored in Matches. With no stored
  // match it links to the survey point with the same ID, ignoring case. Design points with no
  // survey point found get no line.
  if(Job.Mode==CheckMode.Piles)foreach(var d in Job.Design){string id;if(!Job.Matches.TryGetValue(d.Id,out id))id=d.Id;var sp=Job.Survey.Find(p=>string.Equals(p.Id,id,StringComparison.OrdinalIgnoreCase));if(sp!=null)using(var pen=new Pen(Color.Gold){DashStyle=DashStyle.Dash})g.DrawLine(pen,P(d.E,d.N),P(sp.E,sp.N));}
  // In wall mode, a line is drawn from each assigned survey point to the spot Along metres from A.
  // That spot is found by scaling the A→B vector by seg/Length, e.g. A(0,0), B(10,0) and seg 4
  // give (4,0).
  if(Job.Mode==CheckMode.Walls)foreach(var sp in Job.Survey){string wid;if(!Job.WallMatches.TryGetValue(sp.Id,out wid))continue;var w=Job.Walls.Find(a=>a.Id==wid);if(w==null)continue;double seg=SiteChecks.Along(w,sp);using(var pen=new Pen(Color.FromArgb(140,Color.Gold)){DashStyle=DashStyle.Dash})g.DrawLine(pen,P(sp.E,sp.N),P(w.AE+seg*(w.BE-w.AE)/w.Length,w.AN+seg*(w.BN-w.AN)/w.Length));}
  foreach(var d in Job.Design){var p=P(d.E,d.N);using(var pen=new Pen(AsBuiltPanel.Teal,2))g.DrawEllipse(pen,p.X-4,p.Y-4,8,8);if(Job.Design.Count<60)T(g,d.Id,new PointF(p.X+6,p.Y-18),AsBuiltPanel.Teal);}
  // Colour comes from the first result row with the same SurveyId, compared case-sensitively: teal
  // for pass, salmon for fail, gold otherwise or when there is no row. The selected point gets a
  // thicker pen and a ring, and is always labelled.
  foreach(var m in Job.Survey){var p=P(m.E,m.N);var r=Result==null?null:Result.Rows.Find(a=>a.SurveyId==m.Id);Color c=r==null?Color.Gold:r.Status==CheckStatus.Pass?AsBuiltPanel.Teal:r.Status==CheckStatus.Fail?Color.Salmon:Color.Gold;bool s=m.Id==SelectedPoint;using(var pen=new Pen(c,s?3:2)){g.DrawLine(pen,p.X-4,p.Y-4,p.X+4,p.Y+4);g.DrawLine(pen,p.X-4,p.Y+4,p.X+4,p.Y-4);if(s)g.DrawEllipse(pen,p.X-9,p.Y-9,18,18);}if(Job.Survey.Count<60||s)T(g,m.Id,new PointF(p.X+6,p.Y+3),c);}
  T(g,"N ↑   ○ Design   × Survey   → Wall direction",new PointF(12,8),AsBuiltPanel.Ink,10);T(g,ReportView?"Plan view: design reference and surveyed points. Deviations are listed in the report table.":Drawing?"DRAW: click start A, then end B. Coordinates shown while moving.":"Wheel: zoom · right drag: pan · double-click: fit · click a survey point to inspect",new PointF(12,Height-24),AsBuiltPanel.Muted,9);}
 /// <summary>
 /// A left click is turned into world coordinates by inverting P. Priority order: a drawing pick,
 /// then the nearest survey point within 12 px, then the nearest wall within 10 px, then the first
 /// triangle containing the point.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e)
 { base.OnMouseDown(e);Focus();
  // Capture keeps move events arriving while the pointer is outside the control, until OnMouseUp
  // releases it.
  if(e.Button==MouseButtons.Right){drag=e.Location;dragging=true;Capture=true;}
  else if(e.Button==MouseButtons.Left&&Job!=null){double x=left+spanX/2.0+(e.X-Width/2.0-panX)/PlotScale,y=bottom+spanY/2.0-(e.Y-Height/2.0-panY)/PlotScale;if(Drawing&&Pick!=null)Pick(x,y);
 else{var hit=Job.Survey.Select(p=>new{Data=p,Dist=Distance(P(p.E,p.N),e.Location)}).OrderBy(p=>p.Dist).FirstOrDefault();if(hit!=null&&hit.Dist<12&&PointPicked!=null){SelectedPoint=hit.Data.Id;PointPicked(SelectedPoint);Invalidate();}
  else{var wh=Job.Walls.Select(w=>new{Data=w,Dist=LineDistance(e.Location,P(w.AE,w.AN),P(w.BE,w.BN))}).OrderBy(w=>w.Dist).FirstOrDefault();if(wh!=null&&wh.Dist<10&&WallPicked!=null){SelectedWall=wh.Data.Id;WallPicked(SelectedWall);Invalidate();}
   else if(Triangles!=null&&TrianglePicked!=null){int i=Triangles.FindIndex(t=>SiteChecks.Inside(t.Face,x,y));if(i>=0)TrianglePicked(i);}}}}}
 /// <summary>
 /// Distance in screen pixels, so the hit tolerances stay the same at any zoom.
 /// </summary>
 static double Distance(PointF a,Point b){return Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y));}
 /// <summary>
 /// Projects p onto segment a–b with t clamped to [0,1], so points beyond an end are measured to
 /// that end. Example: a(0,0), b(10,0), p(15,3) clamps t to 1, giving √34 ≈ 5.8. Near-zero-length
 /// segments are treated as a point.
 /// </summary>
 static double LineDistance(Point p,PointF a,PointF b){double dx=b.X-a.X,dy=b.Y-a.Y,l=dx*dx+dy*dy;if(l<1e-12)return Distance(a,p);double t=Math.Max(0,Math.Min(1,((p.X-a.X)*dx+(p.Y-a.Y)*dy)/l));return Distance(new PointF((float)(a.X+t*dx),(float)(a.Y+t*dy)),p);}
 /// <summary>
 /// Panning adds the pixel change since the last event. While drawing, the tooltip shows the
 /// cursor's E/N using the same inverse as OnMouseDown.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(dragging){panX+=e.X-drag.X;panY+=e.Y-drag.Y;drag=e.Location;Invalidate();}if(Drawing)tip.SetToolTip(this,"E "+CheckEngine.F(left+spanX/2.0+(e.X-Width/2.0-panX)/PlotScale)+"   N "+CheckEngine.F(bottom+spanY/2.0-(e.Y-Height/2.0-panY)/PlotScale));}
 protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);dragging=false;Capture=false;}
 protected override void Dispose(bool disposing){if(disposing)tip.Dispose();base.Dispose(disposing);}}
public class ReferenceReview : Form
{ CheckJob job; Label note; public ReferencePlan Plan=new ReferencePlan();
 public ReferenceReview(CheckJob j)
 { job=j;Text="Review design reference";BackColor=AsBuiltPanel.Bg;ForeColor=AsBuiltPanel.Ink;Font=new Font("Segoe UI",11);ClientSize=new Size(1100,760);MinimumSize=new Size(850,600);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
  try{Icon=Icon.ExtractAssociatedIcon(typeof(AsBuiltPanel).Assembly.Location);}catch{}
  // Plan is added first with Fill. WinForms docks later-added controls first, so the top note and
  // bottom button strip take their space and the plan fills the rest.
  Plan.Job=j;Controls.Add(Plan);note=new Label(){Dock=DockStyle.Top,Height=76,Padding=new Padding(12),ForeColor=AsBuiltPanel.Ink};Controls.Add(note);FlowLayoutPanel p=new FlowLayoutPanel(){Dock=DockStyle.Bottom,Height=60,Padding=new Padding(8)};Controls.Add(p);
  // Clicking a triangle toggles Excluded and adds or removes its Key in ExcludedFaces. Every
  // toggle or reset clears SurfaceReviewed, so only Confirm sets it again. Confirm refuses when
  // every triangle is excluded.
  if(j.Mode==CheckMode.Levels&&j.SurfaceMode>0){Plan.Triangles=SiteChecks.Surface(j);Plan.TrianglePicked=delegate(int i){var t=Plan.Triangles[i];t.Excluded=!t.Excluded;if(t.Excluded)job.ExcludedFaces.Add(t.Key);else job.ExcludedFaces.Remove(t.Key);job.SurfaceReviewed=false;UpdateNote();Plan.Invalidate();};UpdateNote();p.Controls.Add(Button("Confirm reviewed surface",delegate{if(Plan.Triangles.All(t=>t.Excluded)){MessageBox.Show(this,"Include at least one design triangle.");return;}job.SurfaceReviewed=true;DialogResult=DialogResult.OK;},280));p.Controls.Add(Button("Include all triangles",delegate{job.ExcludedFaces.Clear();foreach(var t in Plan.Triangles)t.Excluded=false;job.SurfaceReviewed=false;UpdateNote();Plan.Invalidate();},230));}
  else {note.Text="Review the design geometry and survey point assignments. Yellow dashed lines show the assigned comparison. Zoom in to check different point IDs.";p.Controls.Add(Button("Done",delegate{DialogResult=DialogResult.OK;},150));}
  p.Controls.Add(Button("Fit view",delegate{Plan.Fit();},140));}
 /// <summary>
 /// Called after each toggle so the included/total count stays current.
 /// </summary>
 void UpdateNote(){note.Text="Design surface: "+Plan.Triangles.Count(t=>!t.Excluded)+" included / "+Plan.Triangles.Count+" triangles. CLICK a triangle to exclude/include it.\nExclude openings, gaps and unsupported areas. Separate levels / steps require separate jobs; triangulation does not infer breaklines.";}
 /// <summary>
 /// An exception from the action is shown in a "Check input" message box instead of escaping the
 /// click. When Read fails in WallEditor, the following statements are skipped and the dialog stays
 /// open.
 /// </summary>
 public static Button Button(string text,Action act,int width){Button b=new Button(){Text=text,Width=width,Height=40,BackColor=AsBuiltPanel.Card,ForeColor=AsBuiltPanel.Ink,FlatStyle=FlatStyle.Flat};b.Click+=delegate{try{act();}catch(Exception ex){MessageBox.Show(b.FindForm(),ex.Message,"Check input");}};return b;}}
/// <summary>
/// Walls stays null until "Use these walls" succeeds; callers read it after an OK result.
/// </summary>
public class WallEditor : Form
{ public List<WallSegment>Walls; DataGridView grid; CheckJob copy; double[] start; ReferencePlan plan=new ReferencePlan();
 public WallEditor(CheckJob j)
 { Text="Define walls — coordinates in metres";ClientSize=new Size(1120,800);MinimumSize=new Size(900,650);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;try{Icon=Icon.ExtractAssociatedIcon(typeof(AsBuiltPanel).Assembly.Location);}catch{}BackColor=AsBuiltPanel.Bg;ForeColor=AsBuiltPanel.Ink;Font=new Font("Segoe UI",11);
  // Walls are copied one by one, so edits do not reach the caller's segments unless "Use these
  // walls" is chosen. Design and Survey are the same lists as the caller's. Each row's Tag keeps
  // its wall's layer; rows added here read back as Manual.
  copy=new CheckJob(){Mode=CheckMode.Walls,Design=j.Design,Survey=j.Survey,Walls=j.Walls.Select(w=>new WallSegment(){Id=w.Id,Layer=w.Layer,AE=w.AE,AN=w.AN,BE=w.BE,BN=w.BN}).ToList()};plan.Job=copy;Controls.Add(plan);grid=AsBuiltPanel.Grid(new[]{"Wall ID","Start E (m)","Start N (m)","End E (m)","End N (m)"});grid.Dock=DockStyle.Bottom;grid.Height=220;grid.ReadOnly=false;grid.AllowUserToAddRows=true;grid.AllowUserToDeleteRows=true;
  // Each grid row comes from the copied walls. "Use these walls" calls Read first, so if Read
  // throws, neither Walls nor DialogResult is set.
  Controls.Add(grid);foreach(var w in copy.Walls)grid.Rows[grid.Rows.Add(new object[]{w.Id,CheckEngine.F(w.AE),CheckEngine.F(w.AN),CheckEngine.F(w.BE),CheckEngine.F(w.BN)})].Tag=w.Layer;FlowLayoutPanel b=new FlowLayoutPanel(){Dock=DockStyle.Bottom,Height=54};Controls.Add(b);b.Controls.Add(ReferenceReview.Button("Use these walls",delegate{Read();Walls=copy.Walls;DialogResult=DialogResult.OK;},200));b.Controls.Add(ReferenceReview.Button("Refresh preview",delegate{Read();plan.Fit();},180));b.Controls.Add(ReferenceReview.Button("Cancel",delegate{DialogResult=DialogResult.Cancel;},120));
  // "Draw two points" runs Read first, so a grid that fails to parse or validate stops drawing
  // from being enabled.
  FlowLayoutPanel f=new FlowLayoutPanel(){Dock=DockStyle.Top,Height=102,Padding=new Padding(8)};Controls.Add(f);f.Controls.Add(new Label(){Text="Enter endpoint coordinates below, or draw A → B on the site plan. Edit exact coordinates before using drawn walls.\nFor multiple faces, give each wall a clear ID. Survey point assignments are reviewed on the next screen.",Width=1050,Height=46});f.Controls.Add(ReferenceReview.Button("Draw two points",delegate{Read();start=null;plan.Drawing=true;},190));f.Controls.Add(ReferenceReview.Button("Stop drawing",delegate{plan.Drawing=false;start=null;},160));f.Controls.Add(ReferenceReview.Button("Fit view",delegate{plan.Fit();},120));
  // The first pick stores A, and the second adds a row and ends drawing. Rows.Count includes the
  // blank new-row line, so two walls give "Wall-3"; "a" is appended until the ID is unused in
  // copy.Walls.
  plan.Pick=delegate(double e,double n){if(start==null)start=new[]{e,n};else{string id="Wall-"+grid.Rows.Count;while(copy.Walls.Any(w=>w.Id==id))id+="a";grid.Rows.Add(new object[]{id,CheckEngine.F(start[0]),CheckEngine.F(start[1]),CheckEngine.F(e),CheckEngine.F(n)});start=null;plan.Drawing=false;Read();plan.Invalidate();}};}
 /// <summary>
 /// EndEdit commits a cell still being edited. The blank new row is skipped, and rows with no Tag
 /// get the Manual layer.
 /// </summary>
 void Read()
 { grid.EndEdit();var list=new List<WallSegment>();foreach(DataGridViewRow r in grid.Rows){if(r.IsNewRow)continue;list.Add(new WallSegment(){Id=Convert.ToString(r.Cells[0].Value).Trim(),Layer=r.Tag as string??"Manual",AE=SiteTransform.Number(Convert.ToString(r.Cells[1].Value)),AN=SiteTransform.Number(Convert.ToString(r.Cells[2].Value)),BE=SiteTransform.Number(Convert.ToString(r.Cells[3].Value)),BN=SiteTransform.Number(Convert.ToString(r.Cells[4].Value))});}
  // Coordinates are rounded to 3 decimals with halves away from zero. Validate runs on a separate
  // job holding only the new list before copy.Walls is replaced, so an exception leaves the copy
  // and preview unchanged.
  foreach(var w in list){w.AE=Math.Round(w.AE,3,MidpointRounding.AwayFromZero);w.AN=Math.Round(w.AN,3,MidpointRounding.AwayFromZero);w.BE=Math.Round(w.BE,3,MidpointRounding.AwayFromZero);w.BN=Math.Round(w.BN,3,MidpointRounding.AwayFromZero);}var test=new CheckJob(){Walls=list};SiteChecks.Validate(test);copy.Walls=list;plan.Invalidate();}}}
