/*
 * Fills a grid from selected drawing objects and keeps its rows for a table. In drainage mode,
 * Pipes lists each pipe's handle, length and end levels with blank cover cells, and the user may
 * type covers. Calculate then reads every row back and fills fall, gradient, minimum cover and
 * status. In asset mode one pass lists each object and flags IDs used more than once. The rows
 * field holds what Insert table sends.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace RenraRel.Workspace {
 /// <summary>
 /// Drainage schedule (one row a pipe, inverts from the Z of its ends) or asset register (one row a
 /// point, block or circle). Source objects are read only.
 /// </summary>
 public class ScheduleWindow:ToolWindow{
  readonly TextBox bore,wall;List<string[]> rows=new List<string[]>();
  public ScheduleWindow(Autodesk.AutoCAD.ApplicationServices.Document doc,bool drainage):base(doc,drainage?"Drainage schedule":"Asset register",drainage?"Select pipe runs drawn at invert level. Type cover levels where known; a blank cover is not given and gives no cover check.":"Select points, circles or blocks. Each gets one register row; IDs are compared trimmed and ignoring case."){
   // Only the cover columns, 4 and 5, accept typing; the rest are filled by code.
   if(drainage){bore=Input("Bore (mm)","150");wall=Input("Wall thickness (mm)","15");Columns("Pipe","Length (m)","Start IL (m)","End IL (m)","Start cover (m)","End cover (m)","Fall (m)","Gradient (1 in)","Min cover (m)","Status");for(int c=0;c<Grid.Columns.Count;c++)Grid.Columns[c].ReadOnly=c!=4&&c!=5;Button("Select pipes",Pipes,false);Button("Calculate",Calculate,true);}
   else{Columns("ID","Layer","Handle","Easting (m)","Northing (m)","Level (m)","Unique");Grid.ReadOnly=true;Button("Select points",Assets,true);}
   // In drainage mode the table recalculates first, so covers typed after the last Calculate are
   // included.
   Button("Insert table",()=>{if(drainage)Calculate();Report(drainage?"DRAINAGE SCHEDULE | metres":"ASSET REGISTER | metres",Grid.Columns.Cast<DataGridViewColumn>().Select(c=>c.HeaderText).ToArray(),rows);},false);
  }
  /// <summary>
  /// Plan length comes from the sampled route; the levels are the Z of its first and last points.
  /// </summary>
  void Pipes(){var ids=Cad.Select(Doc,Handle,"Select pipe runs (lines / polylines at invert level): ","LINE,LWPOLYLINE,POLYLINE,ARC",false);if(ids==null)return;rows=new List<string[]>();Grid.Rows.Clear();Plan.Points=new List<WPoint>();
   using(var tr=Doc.TransactionManager.StartTransaction())foreach(var id in ids){var e=(Entity)tr.GetObject(id,OpenMode.ForRead);var r=Cad.ReadRoute(e,tr);Plan.Points.AddRange(r.Points);Grid.Rows.Add(e.Handle.ToString(),Geometry.M(r.Length),Geometry.M(r.Points[0].Z),Geometry.M(r.Points.Last().Z),"","","","","","");}
   Plan.Invalidate();Status.Text=Grid.Rows.Count+" pipes selected. Enter cover levels where known, then Calculate.";}
  /// <summary>
  /// Every row is read again from the grid, so typed cover levels count. A blank cover is null.
  /// </summary>
  void Calculate(){if(Grid.Rows.Count==0)throw new ArgumentException("Select pipes first.");double d=Geometry.Number(bore.Text),t=Geometry.Number(wall.Text);var list=new List<string[]>();
   // A cover cell holding only spaces also counts as blank, giving null.
   for(int i=0;i<Grid.Rows.Count;i++){Func<int,double?> cover=c=>string.IsNullOrWhiteSpace(Convert.ToString(Grid.Rows[i].Cells[c].Value))?null:N(i,c);double start=N(i,2),end=N(i,3);double? startCover=cover(4),endCover=cover(5);var p=Geometry.Pipe(N(i,1),start,end,d,t,startCover,endCover);
    // An infinite gradient and a missing minimum cover both show as a dash.
    var row=new[]{Convert.ToString(Grid.Rows[i].Cells[0].Value),Geometry.M(p.Length),Geometry.M(start),Geometry.M(end),startCover.HasValue?Geometry.M(startCover.Value):"",endCover.HasValue?Geometry.M(endCover.Value):"",Geometry.M(p.Fall),double.IsInfinity(p.Gradient)?"—":Geometry.M(p.Gradient),p.MinimumCover.HasValue?Geometry.M(p.MinimumCover.Value):"—",p.Status};list.Add(row);}
   // Only result columns 6 to 9 are written back, so typed covers stay as entered; every status
   // but FALL counts as needing review.
   rows=list;for(int i=0;i<rows.Count;i++)for(int c=6;c<10;c++)Grid.Rows[i].Cells[c].Value=rows[i][c];Status.Text=rows.Count+" pipes calculated; "+rows.Count(r=>r[9]!="FALL")+" need review.";}
  void Assets(){var ids=Cad.Select(Doc,Handle,"Select points, circles or blocks for the register: ","POINT,CIRCLE,INSERT",false);if(ids==null)return;var points=Cad.Points(Doc,ids);
   // Both the grouping and the lookup use the trimmed ID and ignore case, so "MH1" and " mh1 "
   // share a count of 2 and both rows are marked DUPLICATE.
   var count=points.GroupBy(p=>p.Id.Trim(),StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.Count(),StringComparer.OrdinalIgnoreCase);
   rows=points.Select(p=>new[]{p.Id,p.Layer,p.Handle,Geometry.M(p.Point.X),Geometry.M(p.Point.Y),Geometry.M(p.Point.Z),count[p.Id.Trim()]==1?"Yes":"DUPLICATE"}).ToList();
   Grid.Rows.Clear();foreach(var r in rows)Grid.Rows.Add(r.Cast<object>().ToArray());Plan.Route.Clear();Plan.Points=points.Select(p=>p.Point).ToList();Plan.Invalidate();Status.Text=rows.Count+" points; "+rows.Count(r=>r[6]!="Yes")+" with a duplicate ID.";}
 }
}
