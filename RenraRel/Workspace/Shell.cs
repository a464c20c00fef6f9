/*
 * Bridges AutoCAD drawings and the workspace tools. The Cad helpers convert points, prompt for
 * selections and picks, turn curves into sampled Route vertex lists, read named points, write
 * entities onto a layer inside one transaction, and build styled schedule tables. ToolWindow is a
 * base form that subclasses fill with inputs, buttons and grid columns. Every button runs through
 * Run, so the ArgumentExceptions thrown by Cad appear as status text. Report chains Place, Write
 * and Table to put a grid into the drawing, and PlanCanvas draws a route and numbered points
 * scaled to fit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenraRel.Workspace;
public static class Cad
{
    /// <summary>
    /// Each conversion copies X, Y and Z unchanged, so no UCS or unit transform happens here.
    /// </summary>
    public static WPoint P(Point3d p)=>new(p.X,p.Y,p.Z);
    public static Point3d P(WPoint p)=>new(p.X,p.Y,p.Z);
    /// <summary>
    /// StartUserInteraction hands focus from the owner window to the editor for the pick. The
    /// filter matches on DXF start (entity type), and single turns on both SingleOnly and
    /// SinglePickInSpace. Any status other than OK, such as a cancel, returns null.
    /// </summary>
    public static ObjectId[]? Select(Document doc, nint owner, string message, string types, bool single=false)
    {
        using var _=doc.Editor.StartUserInteraction(owner);
        var r=doc.Editor.GetSelection(new PromptSelectionOptions{MessageForAdding="\n"+message,SingleOnly=single,SinglePickInSpace=single},new SelectionFilter(new[]{new TypedValue((int)DxfCode.Start,types)}));
        return r.Status==PromptStatus.OK?r.Value.GetObjectIds():null;
    }
    public static Route ReadRoute(Entity entity, Transaction tr)
    {
        // A 3D polyline uses its vertices as they are, with no sampling, read through the caller's
        // transaction. When it is closed, the first vertex is appended so the route ends where it
        // began.
        if(entity is Polyline3d pl){var vals=new List<WPoint>(); foreach(ObjectId id in pl) vals.Add(P(((PolylineVertex3d)tr.GetObject(id,OpenMode.ForRead)).Position)); if(pl.Closed)vals.Add(vals[0]); return new Route(vals);}
        if(entity is not Curve c) throw new System.ArgumentException("Select a LINE, ARC or polyline.");
        if(c is not Line and not Arc and not Polyline) throw new System.ArgumentException("Use a LINE, ARC, lightweight polyline or 3D polyline.");
        var pts=new List<WPoint>(); System.Action<double,double,int>? sample=null;
        // Recursive bisection compares the curve point at the mid-parameter with the chord
        // midpoint. Above 0.001 (1 mm in metres) it splits, up to depth 24, and otherwise adds
        // only the end point B, so shared vertices are not duplicated. For example, a radius-10
        // quarter arc gives a sagitta of about 0.003 at 32 pieces and 0.00075 at 64, so it yields
        // 64 segments.
        sample=(a,b,depth)=>{var A=P(c.GetPointAtParameter(a));var B=P(c.GetPointAtParameter(b));var M=P(c.GetPointAtParameter((a+b)/2));var chord=WPoint.Mix(A,B,0.5);var err=System.Math.Sqrt(System.Math.Pow(M.X-chord.X,2)+System.Math.Pow(M.Y-chord.Y,2)+System.Math.Pow(M.Z-chord.Z,2));if(err>0.001&&depth<24){sample(a,(a+b)/2,depth+1);sample((a+b)/2,b,depth+1);} else {if(err>0.001)throw new System.ArgumentException("Curve could not be sampled within 1 mm.");pts.Add(B);}if(pts.Count>50000)throw new System.ArgumentException("Route exceeds the 50,000 vertex limit.");};
        pts.Add(P(c.StartPoint));
        // A lightweight polyline counts as horizontal only when its normal is within 1e-7 of ±Z.
        // Each segment i→i+1 is sampled on its own, so bulges become arcs and vertices are kept.
        // When closed, the extra segment back to vertex 0 is included. A Line has zero error and
        // adds only its end point.
        if(c is Polyline lw){if(System.Math.Abs(lw.Normal.Z)<0.9999999)throw new System.ArgumentException("Use a horizontal lightweight polyline or a 3D polyline.");int n=lw.Closed?lw.NumberOfVertices:lw.NumberOfVertices-1;for(int i=0;i<n;i++)sample(i,i+1,0);} else sample(c.StartParam,c.EndParam,0);
        return new Route(pts);
    }
    public static List<NamedPoint> Points(Document doc, ObjectId[] ids)
    {
        var list=new List<NamedPoint>();
        using var tr=doc.TransactionManager.StartTransaction();
        // The entity's layer and handle are stored with the point. A missing height H becomes 0.
        foreach(var id in ids){var e=(Entity)tr.GetObject(id,OpenMode.ForRead);var p=RenraRel.CadChecks.CadGeometry.ReadPoint(e,tr,1);list.Add(new NamedPoint{Id=p.Id,Layer=e.Layer,Handle=e.Handle.ToString(),Point=new WPoint(p.E,p.N,p.H??0)});}
        return list;
    }
    /// <summary>
    /// The picked point is in the current UCS and is transformed into WCS. A cancelled pick returns
    /// null.
    /// </summary>
    public static Point3d? Place(Document doc,nint owner,string prompt){using var _=doc.Editor.StartUserInteraction(owner);var p=doc.Editor.GetPoint("\n"+prompt);return p.Status==PromptStatus.OK?p.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem):null;}
    /// <summary>
    /// All of the work runs in one transaction. If the layer check or the work callback throws,
    /// Commit is skipped and disposing the transaction discards everything. Regen runs only after a
    /// successful commit, so the new entities show.
    /// </summary>
    public static void Write(Document doc,string layer,System.Action<Transaction,System.Action<Entity>> work)
    {
        using(var tr=doc.TransactionManager.StartTransaction())
        {
        var table=(LayerTable)tr.GetObject(doc.Database.LayerTableId,OpenMode.ForRead);
        ObjectId layerId;
        // An existing output layer must be on, thawed and unlocked, or nothing is written.
        if(table.Has(layer)){layerId=table[layer];var rec=(LayerTableRecord)tr.GetObject(layerId,OpenMode.ForRead);if(rec.IsLocked||rec.IsOff||rec.IsFrozen)throw new System.ArgumentException("Make output layer visible and unlocked: "+layer);}
        else {table.UpgradeOpen();var rec=new LayerTableRecord{Name=layer,Color=Autodesk.AutoCAD.Colors.Color.FromRgb(0,150,150)};layerId=table.Add(rec);tr.AddNewlyCreatedDBObject(rec,true);}
        var space=(BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId,OpenMode.ForWrite);
        // The add callback is the only route for new entities. It sets the layer, appends to the
        // current space and registers the entity with the transaction.
        System.Action<Entity> add=e=>{e.LayerId=layerId;space.AppendEntity(e);tr.AddNewlyCreatedDBObject(e,true);};
        work(tr,add);tr.Commit();
        }
        doc.Editor.Regen();
    }
    /// <summary>
    /// Backslashes are escaped first so the backslashes added for braces are not doubled again;
    /// "a{b}" becomes "a\{b\}". "%&lt;" is split so it cannot start a field, and line breaks become
    /// spaces.
    /// </summary>
    public static string Escape(string? s)=>(s??"").Replace("\\","\\\\").Replace("{","\\{").Replace("}","\\}").Replace("%<","% <").Replace("\r"," ").Replace("\n"," ");
    /// <summary>
    /// Width 0 leaves the MText unwrapped, so each text stays on one line.
    /// </summary>
    public static void Text(System.Action<Entity> add,WPoint p,string text,double h=.2)=>add(new MText{Location=P(p),TextHeight=h,Contents=Escape(text),Width=0});
    public static Table Table(Document doc,Transaction tr,Point3d at,string title,string[] headers,IEnumerable<string[]> rows)
    {
        // Rows are materialised once. More than 10,000 rows throws before anything is built.
        var data=rows.ToList();if(data.Count>10000)throw new System.ArgumentException("A table is limited to 10,000 rows.");
        var styles=(TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId,OpenMode.ForRead);ObjectId style;
        // The Arial text style is created the first time and reused by name afterwards.
        if(styles.Has("IC-Workspace-Arial")) style=styles["IC-Workspace-Arial"]; else {styles.UpgradeOpen();var rec=new TextStyleTableRecord{Name="IC-Workspace-Arial",FileName="arial.ttf",TextSize=0,XScale=1};style=styles.Add(rec);tr.AddNewlyCreatedDBObject(rec,true);}
        // Row 0 is the title, row 1 the headers and data starts at row 2, hence Count+2 rows.
        var table=new Table{Position=at,TableStyle=doc.Database.Tablestyle};table.SetSize(data.Count+2,headers.Length);table.SetRowHeight(.7);
        // Width is the longest header or cell text times 0.14 plus 0.8, clamped to 2.6–12; 20
        // characters gives 3.6. Every row needs at least as many entries as there are headers.
        for(int c=0;c<headers.Length;c++){int w=System.Math.Max(headers[c].Length,data.Count==0?0:data.Max(r=>r[c].Length));table.Columns[c].Width=System.Math.Max(2.6,System.Math.Min(12,w*.14+.8));}
        // The title row is merged across all columns, so its text lives in cell 0,0.
        table.MergeCells(CellRange.Create(table,0,0,0,headers.Length-1));
        // Rows 0–1 get dark header colours. Data rows alternate by row index, so row 2 is pale and
        // row 3 white. Text is filled only for r>0; the title is set after the loop.
        for(int r=0;r<data.Count+2;r++) for(int c=0;c<headers.Length;c++){var cell=table.Cells[r,c];cell.TextStyleId=style;cell.TextHeight=r==0?.3:.22;cell.Alignment=CellAlignment.MiddleLeft;cell.ContentColor=r<2?Autodesk.AutoCAD.Colors.Color.FromRgb(255,255,255):Autodesk.AutoCAD.Colors.Color.FromRgb(20,45,58);cell.BackgroundColor=r<2?Autodesk.AutoCAD.Colors.Color.FromRgb(20,55,70):r%2==0?Autodesk.AutoCAD.Colors.Color.FromRgb(243,247,249):Autodesk.AutoCAD.Colors.Color.FromRgb(255,255,255);cell.IsBackgroundColorNone=false;foreach(var b in new[]{cell.Borders.Left,cell.Borders.Right,cell.Borders.Top,cell.Borders.Bottom}){b.Color=Autodesk.AutoCAD.Colors.Color.FromRgb(207,219,225);b.LineWeight=LineWeight.LineWeight013;b.Margin=.12;}if(r>0)cell.TextString=Escape(r==1?headers[c]:data[r-2][c]);}
        table.Cells[0,0].TextString=Escape(title);return table;
    }
}
public class ToolWindow: Form
{
    protected readonly Document Doc;protected bool Dirty;
    protected readonly FlowLayoutPanel Actions=new(),Options=new();protected readonly DataGridView Grid=new();protected readonly Label Status=new();
    protected readonly DesktopTabs Tabs=new();
    protected readonly PlanCanvas Plan=new();
    /// <summary>
    /// The default 1120×760 size shrinks to fit the working area of the screen under the cursor,
    /// leaving margins of 40 and 50 pixels.
    /// </summary>
    public ToolWindow(Document doc,string title,string guide){Doc=doc;Text="IC Tools | "+title;BackColor=Skin.Bg;ForeColor=Skin.Ink;Font=new Font("Segoe UI",10f);AutoScaleMode=AutoScaleMode.Dpi;StartPosition=FormStartPosition.CenterParent;Size=new Size(1120,760);MinimumSize=new Size(760,480);var work=Screen.FromPoint(Cursor.Position).WorkingArea;Size=new Size(System.Math.Min(Width,work.Width-40),System.Math.Min(Height,work.Height-50));Padding=new Padding(16);
        var heading=new Label{Text=title,UseMnemonic=false,Font=new Font("Segoe UI",21f,FontStyle.Bold),Dock=DockStyle.Top,Height=48};
        var intro=new Label{Text=guide+"  Drawing coordinates are metres, irrespective of INSUNITS.",Dock=DockStyle.Top,Height=60,ForeColor=Skin.Muted};
        Options.Dock=DockStyle.Top;Options.Height=90;Options.AutoScroll=true;
        Actions.Dock=DockStyle.Bottom;Actions.Height=96;Actions.AutoScroll=true;
        Status.Dock=DockStyle.Bottom;Status.Height=48;Status.ForeColor=Skin.Teal;
        Grid.Dock=DockStyle.Fill;Grid.BackgroundColor=Skin.Panel;Grid.BorderStyle=BorderStyle.None;Grid.EnableHeadersVisualStyles=false;
        Grid.ColumnHeadersDefaultCellStyle.BackColor=Skin.Panel;Grid.ColumnHeadersDefaultCellStyle.ForeColor=Skin.Teal;
        Grid.DefaultCellStyle.BackColor=Skin.Bg;Grid.DefaultCellStyle.ForeColor=Skin.Ink;Grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(20,85,95);
        Grid.RowTemplate.Height=32;Grid.ColumnHeadersHeight=38;Grid.RowHeadersVisible=false;Grid.AllowUserToAddRows=false;Grid.AllowUserToDeleteRows=false;
        Grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;Grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        Grid.DataError+=(s,e)=>{e.ThrowException=false;Status.Text="Check the highlighted value.";};
        Tabs.Dock=DockStyle.Fill;
        var reviewTab=new TabPage("Review data"){BackColor=Skin.Bg};reviewTab.Controls.Add(Grid);
        var mapTab=new TabPage("Plan preview"){BackColor=Skin.Bg};mapTab.Controls.Add(Plan);
        Tabs.TabPages.Add(reviewTab);
        Tabs.TabPages.Add(mapTab);
        // Docked controls added later take the outer edges first, so the heading sits at the very
        // top. BringToFront makes the filled tabs take only the space that remains.
        Controls.Add(Tabs);Controls.Add(Status);Controls.Add(Actions);Controls.Add(Options);Controls.Add(intro);Controls.Add(heading);
        Tabs.BringToFront();
        // Close is added first, so it leads the action row and every subclass button follows it.
        Button("Close",Close);
    }
    /// <summary>
    /// EndEdit commits a cell still being edited before the action reads the grid. Any exception
    /// shows in Status and a message box instead of escaping the click.
    /// </summary>
    protected void Run(System.Action a){try{Grid.EndEdit();a();}catch(System.Exception e){Status.Text=e.Message;MessageBox.Show(this,e.Message,"IC Tools — check inputs",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
    /// <summary>
    /// Clicks go through Run, so errors from the action are reported rather than thrown.
    /// </summary>
    protected DesktopButton Button(string title,System.Action action,bool primary=false){var b=new DesktopButton{Text=title,Width=174,Height=38,Margin=new Padding(4),BackColor=primary?Color.FromArgb(0,122,126):Skin.Panel};b.Click+=(s,e)=>Run(action);Actions.Controls.Add(b);return b;}
    /// <summary>
    /// The label and text box stack in one panel added to the Options strip. The text box is
    /// returned so the caller can read it later.
    /// </summary>
    protected TextBox Input(string label,string value,int width=130){var p=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,Width=width+12,Height=70};p.Controls.Add(new Label{Text=label,AutoSize=true,ForeColor=Skin.Muted});var t=new TextBox{Text=value,Width=width,BackColor=Skin.Panel,ForeColor=Skin.Ink};p.Controls.Add(t);Options.Controls.Add(p);return t;}
    protected CheckBox Check(string label,bool value=false){var c=new CheckBox{Text=label,Checked=value,AutoSize=true,Margin=new Padding(8,26,8,4)};Options.Controls.Add(c);return c;}
    /// <summary>
    /// Clearing the columns also clears the rows. Sorting is disabled, so grid row indices stay in
    /// insertion order for N and callers.
    /// </summary>
    protected void Columns(params string[] names){Grid.Columns.Clear();Grid.Rows.Clear();foreach(var c in names){var i=Grid.Columns.Add(c,c);Grid.Columns[i].SortMode=DataGridViewColumnSortMode.NotSortable;}}
    protected double N(int row,int col)=>Geometry.Number(System.Convert.ToString(Grid.Rows[row].Cells[col].Value));
    /// <summary>
    /// Empty rows throw, while a cancelled pick returns quietly without writing. GenerateLayout
    /// runs after add, once the table is in the database.
    /// </summary>
    protected void Report(string title,string[] headers,List<string[]> rows)
    {if(rows.Count==0)throw new System.ArgumentException("Calculate / review data first.");var pt=Cad.Place(Doc,Handle,"Pick top-left of the table: ");if(pt==null)return;Cad.Write(Doc,"IC-SCHEDULES",(tr,add)=>{var t=Cad.Table(Doc,tr,pt.Value,title,headers,rows);add(t);t.GenerateLayout();});Status.Text="Table placed in the drawing. Save the DWG to keep it.";}
}
public class PlanCanvas:Control
{
    /// <summary>
    /// OnPaint reads both lists on every paint.
    /// </summary>
    public List<WPoint> Route=new();public List<WPoint> Points=new();
    public PlanCanvas(){Dock=DockStyle.Fill;DoubleBuffered=true;BackColor=Skin.Bg;}
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var all=Route.Concat(Points).ToList();
        if(all.Count==0){TextRenderer.DrawText(e.Graphics,"Select drawing geometry to preview it here.",Font,ClientRectangle,Skin.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);return;}
        // Each span is at least 0.1, so a single point or a straight axis-aligned route avoids
        // dividing by zero.
        double xmin=all.Min(p=>p.X),ymin=all.Min(p=>p.Y),w=System.Math.Max(.1,all.Max(p=>p.X)-xmin),h=System.Math.Max(.1,all.Max(p=>p.Y)-ymin);
        // One scale fits both axes, inside a 40-pixel margin on each side. A width of 880 pixels
        // over 200 m gives 4 pixels per metre.
        double scale=System.Math.Min((System.Math.Max(1,Width-80))/w,(System.Math.Max(1,Height-80))/h);
        // Y is flipped because screen coordinates grow downward.
        System.Func<WPoint,PointF> map=p=>new PointF((float)(40+(p.X-xmin)*scale),(float)(Height-40-(p.Y-ymin)*scale));
        e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen=new Pen(Skin.Teal,2f);if(Route.Count>1)e.Graphics.DrawLines(pen,Route.Select(map).ToArray());
        using var brush=new SolidBrush(Color.Gold);
        // Points are labelled 1, 2, … in list order, with the label offset to the right of each
        // dot.
        for(int i=0;i<Points.Count;i++){var pt=map(Points[i]);e.Graphics.FillEllipse(brush,pt.X-4,pt.Y-4,8,8);TextRenderer.DrawText(e.Graphics,(i+1).ToString(),Font,new Point((int)pt.X+7,(int)pt.Y-9),Skin.Ink);}
    }
}
