/*
 * Writes an as-built check result into an AutoCAD drawing within one transaction. It registers an
 * xdata application name, then finds or creates three status layers for the check mode and adds
 * markers, arrows and MText labels for each row, plus an optional report table. Every new entity
 * passes through one shared add delegate, which sets its layer and colour, tags it with the check
 * id and records its ObjectId. Those ids can be passed back as replace on a later run, and Owns
 * limits erasure to entities carrying the same id. Survey coordinates are divided by scale, so 1
 * keeps metres and 0.001 gives millimetre drawing units.
 */
namespace RenraRel.CadChecks;
using System.Globalization;
using RenraRel.AsBuilt;
using RenraRel.Survey;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

public static class DrawingOutput
{
    /// <summary>
    /// Divides each coordinate by the scale and treats a missing height as 0.
    /// </summary>
    static Point3d P(SurveyPoint p, double scale) => new(p.E / scale, p.N / scale, (p.H ?? 0) / scale);
    /// <summary>
    /// True only when the entity has xdata under this application name and one of its ASCII string
    /// values equals checkId exactly.
    /// </summary>
    public static bool Owns(Entity entity, string checkId) { using var b = entity.GetXDataForApplication("IC_ASBUILT_V4") ; return b is not null && b.AsArray().Any(v => v.TypeCode == (int)DxfCode.ExtendedDataAsciiString && Convert.ToString(v.Value) == checkId); }
    /// <summary>
    /// Returns the ids of all entities created. If any step throws before Commit, the transaction
    /// is disposed uncommitted and the drawing is left unchanged.
    /// </summary>
    public static List<ObjectId> Write(Database db, CheckJob job, CheckResult result, double scale, double textMetres, Point3d tablePoint, bool annotations = true, bool insertTable = true, IEnumerable<ObjectId>? replace = null)
    {
        var created = new List<ObjectId>();
        // Only exactly 1 or 0.001 is accepted; at 0.001 an easting of 12.5 m becomes 12500 drawing
        // units.
        if (scale is not (1 or 0.001)) throw new ArgumentException("Confirm metres or millimetres.");
        if (double.IsNaN(textMetres) || double.IsInfinity(textMetres) || textMetres <= 0) throw new ArgumentException("Invalid text size.");
        // Text height in drawing units; for example, 0.0025 m at scale 0.001 gives 2.5.
        var text = textMetres / scale;
        using var tr = db.TransactionManager.StartTransaction();
        var regapps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        const string appName = "IC_ASBUILT_V4";
        // The application name must be registered before any xdata using it is assigned in the add
        // delegate below.
        if (!regapps.Has(appName)) { regapps.UpgradeOpen(); var rec = new RegAppTableRecord { Name = appName }; regapps.Add(rec); tr.AddNewlyCreatedDBObject(rec, true); }
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Any mode other than Piles or Levels falls through to the WALLS layer set.
        var baseName = "IC-ASBUILT-" + (job.Mode==CheckMode.Piles ? "PILES" : job.Mode==CheckMode.Levels ? "LEVELS" : "WALLS");
        var layers = new Dictionary<int, ObjectId>();
        // Builds a map from status value 0–2 to layer id. The add delegate looks up a row's status
        // in this map, so a status outside that range has no layer.
        for (int i=0;i<3;i++) {
            var name = baseName + (i==CheckStatus.Pass?"-PASS":i==CheckStatus.Fail?"-FAIL":"-NOT-CHECKED");
            ObjectId id;
            if (table.Has(name))
            {
                id = table[name];
                var existing=(LayerTableRecord)tr.GetObject(id,OpenMode.ForRead);
                // Refuses to draw onto a hidden or locked layer; the thrown exception also
                // discards the uncommitted records created earlier in this transaction.
                if (existing.IsLocked || existing.IsOff || existing.IsFrozen) throw new ArgumentException("Output layer is locked, off or frozen: "+name+". Choose its visibility in AutoCAD before placing results.");
            }
            else { table.UpgradeOpen(); var record = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, (short)(i==CheckStatus.Pass?3:i==CheckStatus.Fail?1:2)) }; id = table.Add(record); tr.AddNewlyCreatedDBObject(record, true); }
            layers[i]=id;
        }
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // The state is the row's CheckStatus, which picks the layer. The colour repeats the layer
        // colour, and each entity is tagged with the check id so a later run can replace it.
        Action<Entity,int> add=(e,state)=>{e.LayerId=layers[state];e.Color=Color.FromColorIndex(ColorMethod.ByAci, (short)(state==CheckStatus.Pass?3:state==CheckStatus.Fail?1:2));space.AppendEntity(e);tr.AddNewlyCreatedDBObject(e,true);
            using var xd=new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName,appName),new TypedValue((int)DxfCode.ExtendedDataAsciiString,job.CheckId));
            e.XData=xd;
            // The entity is already appended here, so its ObjectId is valid to record.
            created.Add(e.ObjectId);};
        if(annotations)foreach (var row in result.Rows) {
            // Prefers the measured point and falls back to the design point; rows with neither get
            // no marker and no label.
            var actual = row.Measured ?? row.Design; if (actual is null) continue;
            var A = new Point3d(actual.E/scale, actual.N/scale, 0);
            // Default label position: offset 0.75 text heights up and to the right, left-attached
            // and unrotated.
            var ann = A + new Vector3d(text*0.75, text*0.75, 0);
            var attach = AttachmentPoint.MiddleLeft;
            double rotation = 0;
            // For checked pile or wall rows with both points, draws an arrow from design to
            // measured and centres the label on its midpoint, offset 0.8 text heights along the
            // perpendicular. The perpendicular is flipped to point north, and the rotation is
            // folded into ±90° so text never reads upside down. For example, a westward offset
            // (-3, 0) gives a normal of (0, 1) and a rotation of π, which folds to 0. When the two
            // points coincide, a 3 mm circle is drawn instead.
            if (row.Status != CheckStatus.NotChecked && row.Design is not null && row.Measured is not null && job.Mode is CheckMode.Piles or CheckMode.Walls) { var D = new Point3d(row.Design.E/scale,row.Design.N/scale,0); var direction=A-D; if(direction.Length>0.0000000001) { AddArrow(D,A,text,row.Status,add,0.015/scale); var normal=new Vector3d(-direction.Y,direction.X,0).GetNormal(); if(normal.Y<0)normal=-normal; ann=D+direction*0.5+normal*text*0.8; attach=AttachmentPoint.MiddleCenter; rotation=Math.Atan2(direction.Y,direction.X); if(rotation>Math.PI/2)rotation-=Math.PI; if(rotation<-Math.PI/2)rotation+=Math.PI; } else add(new Circle(A,Vector3d.ZAxis,0.003/scale),row.Status); }
            // Level rows always get a 3 mm circle at the point.
            if(job.Mode==CheckMode.Levels) add(new Circle(A,Vector3d.ZAxis,0.003/scale),row.Status);
            // For levels, the sign of LevelMm adds HIGH, LOW or LEVEL after the signed value.
            var body = row.Status==CheckStatus.NotChecked ? "NOT CHECKED" : ValueText(job,row) + " mm" + (job.Mode==CheckMode.Levels ? (row.LevelMm>0 ? " HIGH" : row.LevelMm<0 ? " LOW" : " LEVEL") : "");
            add(new MText { Location=ann, TextHeight=text, Width=0, Contents=Escape(body), Attachment=attach, Normal=Vector3d.ZAxis, Rotation=rotation, TextStyleId=db.Textstyle }, row.Status);
        }
        // The table goes on the PASS layer. Its layout is generated only after it has been
        // appended to the space.
        if (insertTable) { var report = CadReportTable.Build(db, tr, job, result, text, tablePoint); add(report, CheckStatus.Pass); report.GenerateLayout(); report.RecomputeTableBlock(true); }
        // Only ids that are still valid, not erased, in this database and tagged with this check
        // id are erased; any others are skipped without error.
        if (replace != null) foreach (var old in replace) if (old.IsValid && !old.IsErased && old.Database==db && tr.GetObject(old, OpenMode.ForWrite) is Entity e && Owns(e,job.CheckId)) e.Erase();
        tr.Commit(); return created;
    }
    /// <summary>
    /// Rounds halves away from zero, so 2.5 gives "3" and -2.5 gives "-3", using invariant digits.
    /// </summary>
    public static string Mm(double value) => Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Picks the plan, level or offset value by mode. It returns an empty string for unchecked rows
    /// or a null value. Levels keep their sign through CheckEngine.M; other modes show the absolute
    /// value, so -4.6 becomes "5".
    /// </summary>
    public static string ValueText(CheckJob job,CheckRow row){var value=job.Mode==CheckMode.Piles?row.PlanMm:job.Mode==CheckMode.Levels?row.LevelMm:row.OffsetMm;return row.Status==CheckStatus.NotChecked||!value.HasValue?"":job.Mode==CheckMode.Levels?CheckEngine.M(value):Mm(Math.Abs(value.Value));}
    /// <summary>
    /// The end gap is clamped to 0–20% of the length; for a length of 0.05 and a requested gap of
    /// 0.015 it becomes 0.01. The head length is the smaller of 0.65h and 45% of the remaining
    /// length. The Solid repeats its last corner to form a triangle with its tip at end. A
    /// zero-length vector draws nothing.
    /// </summary>
    public static void AddArrow(Point3d from, Point3d to, double h, int state, Action<Entity,int> add, double requestedGap = 0.015) { var v=to-from;double l=v.Length;if(l<1e-10)return;var u=v/l;var n=new Vector3d(-u.Y,u.X,0);var gap=Math.Min(Math.Max(0,requestedGap),l*.2);var start=from+u*gap;var end=to-u*gap;var available=l-2*gap;var head=Math.Min(h*.65,available*.45);var neck=end-u*head;add(new Line(start,neck),state);add(new Solid(end,neck+n*head*.16,neck-n*head*.16,neck-n*head*.16),state); }
    /// <summary>
    /// Backslashes are escaped first so later escapes are not doubled. The %&lt; field opener is
    /// split, and line breaks become spaces to keep the label on one line.
    /// </summary>
    static string Escape(string s) => (s ?? "").Replace("\\","\\\\").Replace("{","\\{").Replace("}","\\}").Replace("%<","% <").Replace("\r"," ").Replace("\n"," ");
}
/// <summary>
/// Builds the report table from a check result; the caller appends it to the drawing.
/// </summary>
public static class CadReportTable
{
    static Autodesk.AutoCAD.Colors.Color C(byte red,byte green,byte blue)=>Autodesk.AutoCAD.Colors.Color.FromRgb(red,green,blue);
    static readonly Autodesk.AutoCAD.Colors.Color Ink=C(27,48,61), Navy=C(22,55,70), White=C(255,255,255), Rule=C(207,219,225), Pale=C(243,247,249), Header=C(221,233,238);
    /// <summary>
    /// Finds a text style by name or creates it with an Arial TrueType font; an existing style is
    /// returned unchanged.
    /// </summary>
    static ObjectId Font(Database db,Transaction tr,bool bold)
    {
        var name=bold?"IC-AB-Arial-Bold-5.0.3":"IC-AB-Arial-5.0.3";var styles=(TextStyleTable)tr.GetObject(db.TextStyleTableId,OpenMode.ForRead);if(styles.Has(name))return styles[name];
        styles.UpgradeOpen();var style=new TextStyleTableRecord{Name=name};var id=styles.Add(style);tr.AddNewlyCreatedDBObject(style,true);
        style.FileName=bold?"arialbd.ttf":"arial.ttf";style.TextSize=0;style.XScale=1;style.ObliquingAngle=0;style.IsVertical=false;
        style.Font=new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor("Arial",bold,false,0,34);
        return id;
    }
    /// <summary>
    /// Finds or creates the named table style, applying the regular font, grid colour, grid weight
    /// and left alignment to all row types.
    /// </summary>
    static ObjectId Style(Database db,Transaction tr,ObjectId regular)
    {
        var styles=(DBDictionary)tr.GetObject(db.TableStyleDictionaryId,OpenMode.ForRead);
        const string name="IC As-built Report 5.0.3";
        if(styles.Contains(name)) return styles.GetAt(name);
        var style=new TableStyle();var id=style.PostTableStyleToDatabase(db,name);tr.AddNewlyCreatedDBObject(style,true);
        style.Description="IC Tools as-built report; dedicated Arial typography";style.IsTitleSuppressed=false;style.IsHeaderSuppressed=false;
        var allRows=(int)(RowType.TitleRow|RowType.HeaderRow|RowType.DataRow);
        style.SetTextStyle(regular,allRows);
        style.SetGridColor(Rule,(int)GridLineType.AllGridLines,allRows);
        style.SetGridLineWeight(LineWeight.LineWeight013,(int)GridLineType.AllGridLines,allRows);
        style.SetAlignment(CellAlignment.MiddleLeft,allRows);
        return id;
    }
    static string Safe(string s)=>(s??"").Replace("\\","\\\\").Replace("{","\\{").Replace("}","\\}").Replace("%<","% <").Replace("\r"," ").Replace("\n"," ");
    /// <summary>
    /// Cuts to max characters including the ellipsis, so 75 characters at max 70 gives 67 plus
    /// "..."; blank input gives "".
    /// </summary>
    static string Short(string s,int max)=>string.IsNullOrWhiteSpace(s)?"":s.Length<=max?s:s.Substring(0,max-3)+"...";

    /// <summary>
    /// Cell margins scale with text height at 0.55 h.
    /// </summary>
    static void Paint(Cell cell,ObjectId font,double height,Color ink,Color fill,CellAlignment align)
    {
        cell.TextStyleId=font;cell.TextHeight=height;cell.ContentColor=ink;cell.BackgroundColor=fill;cell.IsBackgroundColorNone=false;cell.Alignment=align;
        foreach(var border in new[]{cell.Borders.Left,cell.Borders.Right,cell.Borders.Top,cell.Borders.Bottom}){border.Color=Rule;border.LineWeight=LineWeight.LineWeight013;border.IsVisible=true;border.Margin=height*.55;}
    }
    /// <summary>
    /// Row layout: 0 is the title, 1 the summary, 2 the headers, 3 onward the data, and the last
    /// row the footnote.
    /// </summary>
    public static Table Build(Database db,Transaction tr,CheckJob job,CheckResult result,double h,Point3d point)
    {
        var levels=job.Mode==CheckMode.Levels;
        var rFont=Font(db,tr,false); var bFont=Font(db,tr,true);
        var table=new Table{TableStyle=Style(db,tr,rFont)};table.Position=point;
        string[] header=levels?new[]{"Design / reference","Survey ID","Design level (m)","Survey level (m)","Height (mm)","Limit (mm)","Result","Note"}:new[]{"Design / reference","Survey ID","Deviation (mm)","Limit (mm)","Result","Note"};
        // Column widths are in text-height units and are multiplied by h below.
        double[] width=levels?new double[]{16,13,17,17,13,10,14,26}:new double[]{14,12,15,10,14,28};
        // The note column is kept for walls, or whenever a row is not checked; otherwise it is
        // dropped from both headers and widths.
        var includeNote=job.Mode==CheckMode.Walls || result.Rows.Any(row=>row.Status==CheckStatus.NotChecked);
        if(!includeNote){header=header.Take(header.Length-1).ToArray();width=width.Take(width.Length-1).ToArray();}
        // The Result column index; columns 2 up to it hold right-aligned numbers.
        var resultColumn=includeNote?header.Length-2:header.Length-1;
        // For 5 data rows, lastContent is 8, giving 9 rows.
        int columns=header.Length, lastContent=result.Rows.Count+3;
        table.SetSize(lastContent+1,columns);table.SetRowHeight(h*2.6);
        for(int c=0;c<columns;c++)table.Columns[c].Width=width[c]*h;
        // Every data row whose offset from row 3 is odd gets the pale fill.
        for(int r=0;r<=lastContent;r++)for(int c=0;c<columns;c++)Paint(table.Cells[r,c],rFont,h,Ink,r>=3&&(r-3)%2==1?Pale:White,c>=2&&c<resultColumn?CellAlignment.MiddleRight:CellAlignment.MiddleLeft);
        table.MergeCells(CellRange.Create(table,0,0,0,columns-1));table.MergeCells(CellRange.Create(table,1,0,1,columns-1));table.MergeCells(CellRange.Create(table,lastContent,0,lastContent,columns-1));
        var modeDescription=CheckEngine.Modes[job.Mode];
        table.Cells[0,0].TextString="AS-BUILT CHECK  |  "+modeDescription.ToUpperInvariant();Paint(table.Cells[0,0],bFont,h*1.4,White,Navy,CellAlignment.MiddleLeft);table.Rows[0].Height=h*3.4;
        // The check name is left out when it matches the mode description, ignoring case.
        var reportName=string.Equals(job.CheckName,modeDescription,StringComparison.OrdinalIgnoreCase)?"":Short(job.CheckName,70)+"  |  ";
        table.Cells[1,0].TextString=Safe(reportName)+"Tolerance: "+DrawingOutput.Mm(job.ToleranceMm)+" mm  |  "+result.Within+" PASS   "+result.Outside+" FAIL   "+result.Unchecked+" NOT CHECKED";
        // Estimates wrapped lines from 0.55 width units per character. For example, 120 characters
        // over a width sum of 93 gives 1 line, 2.3 h, which is raised to the 2.6 h minimum.
        Paint(table.Cells[1,0],rFont,h*.9,Ink,White,CellAlignment.MiddleLeft);table.Rows[1].Height=h*Math.Max(2.6,Math.Ceiling(table.Cells[1,0].TextString.Length*.55/width.Sum())*1.2+1.1);
        for(int c=0;c<columns;c++){table.Cells[2,c].TextString=header[c];Paint(table.Cells[2,c],bFont,h,Ink,Header,c>=2&&c<resultColumn?CellAlignment.MiddleRight:(c==resultColumn?CellAlignment.MiddleCenter:CellAlignment.MiddleLeft));}table.Rows[2].Height=h*2.8;
        for(int r=0;r<result.Rows.Count;r++)
        {
            var row=result.Rows[r];string verdict=row.Status==CheckStatus.Pass?"PASS":row.Status==CheckStatus.Fail?"FAIL":"NOT CHECKED";
            string[] values=levels?new[]{row.Id,row.SurveyId,row.Design?.H is double dh?CheckEngine.F(dh):"",row.Measured?.H is double mh?CheckEngine.F(mh):"",DrawingOutput.ValueText(job,row),DrawingOutput.Mm(job.ToleranceMm),verdict,row.Note}:new[]{row.Id,row.SurveyId,DrawingOutput.ValueText(job,row),DrawingOutput.Mm(job.ToleranceMm),verdict,row.Note};
            // For checked pile rows the note cell is blanked.
            if(!includeNote)values=values.Take(values.Length-1).ToArray(); else if(row.Status!=CheckStatus.NotChecked&&job.Mode==CheckMode.Piles)values[^1]="";
            int lines=1;
            // Row height grows with the longest estimated wrap. For example, a 40-character note
            // in a 26-unit column is 26/24.5, which rounds up to 2 lines and gives a height of 3.7
            // h.
            for(int c=0;c<columns;c++){table.Cells[r+3,c].TextString=Safe(values[c]);lines=Math.Max(lines,(int)Math.Ceiling((values[c]??"").Length*.65/(width[c]-1.5)));}table.Rows[r+3].Height=h*Math.Max(2.6,lines*1.3+1.1);
            // The result cell is repainted bold with green, red or amber ink and fill according to
            // status.
            Paint(table.Cells[r+3,resultColumn],bFont,h,row.Status==CheckStatus.Pass?C(24,100,61):row.Status==CheckStatus.Fail?C(164,37,46):C(133,91,14),row.Status==CheckStatus.Pass?C(229,242,232):row.Status==CheckStatus.Fail?C(251,232,234):C(255,245,218),CellAlignment.MiddleCenter);
        }
        table.Cells[lastContent,0].TextString=levels?"Levels in metres (0.000). Differences in whole mm. Pass/fail uses unrounded differences.":"Horizontal 2D deviations in whole mm. Heights excluded. Pass/fail uses unrounded differences.";Paint(table.Cells[lastContent,0],rFont,h*.8,C(84,103,114),Pale,CellAlignment.MiddleLeft);table.Rows[lastContent].Height=h*2.4;
        return table;
    }
}
