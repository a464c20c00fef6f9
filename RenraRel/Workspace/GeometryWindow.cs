/*
 * Checks selected lines, polylines and arcs for short gaps between route ends, large vertical
 * steps, coincident segments and crossings in plan, without changing the drawing. CheckGeometry
 * reads each object as a route of sampled points and collects findings into the shared issues
 * list. Both limits are entered in millimetres and divided by 1000. The grid, the plan preview,
 * the Mark command and the issue table all read that list, so marking or reporting only reflects
 * the most recent check.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace RenraRel.Workspace {
 public class GeometryWindow:ToolWindow{
  /// <summary>
  /// Findings from the last completed check; replaced as a whole, never appended to, so Mark and
  /// the table never mix results from two runs.
  /// </summary>
  readonly TextBox gap,jump;List<Issue> issues=new List<Issue>();
  public GeometryWindow(Autodesk.AutoCAD.ApplicationServices.Document doc):base(doc,"Geometry check before export","Inspect selected geometry for gaps, duplicates, crossings and vertical jumps. Source objects are never joined or moved automatically."){
   gap=Input("Gap limit (mm)","10");jump=Input("Z jump limit (mm)","1000");Columns(new[]{"Issue","Object A","Object B","Details"});Grid.ReadOnly=true;
   // The table lambda reads issues when clicked, not when the button is built, so it always
   // reports the latest check.
   Button("Select & check",CheckGeometry,true);Button("Mark issues",Mark,false);Button("Insert issue table",()=>Report("GEOMETRY QA | review findings before export",new[]{"Issue","Object A","Object B","Details"},issues.Select(i=>new[]{i.Kind,i.A,i.B,i.Detail}).ToList()),false);
  }
  void CheckGeometry(){
   // Millimetre inputs become drawing units here, e.g. the default 10 mm gap becomes 0.01 and the
   // 1000 mm jump becomes 1.0.
   double minGap=Geometry.Number(gap.Text)/1000,maxJump=Geometry.Number(jump.Text)/1000;if(minGap<=0||maxJump<=0)throw new ArgumentException("Limits must be positive.");
   // A null selection returns before anything is cleared, leaving earlier findings in place.
   var ids=Cad.Select(Doc,Handle,"Select lines / polylines to check: ","LINE,LWPOLYLINE,POLYLINE,ARC",false);if(ids==null)return;
   var segments=new List<Segment>();var endpoints=new List<Segment>();var found=new List<Issue>();
   // An object whose route cannot be read is logged as an issue at its extents' minimum point and
   // skipped, so one bad object does not stop the check.
   using(var tr=Doc.TransactionManager.StartTransaction())foreach(var id in ids){var e=(Entity)tr.GetObject(id,OpenMode.ForRead);Route r;try{r=Cad.ReadRoute(e,tr);}catch(Exception ex){found.Add(new Issue{Kind="Invalid geometry",A=e.Handle.ToString(),B="",Detail=ex.Message,Point=Cad.P(e.GeometricExtents.MinPoint)});continue;}
    // Only routes whose first and last points differ by more than 1e-8 supply ends for the gap
    // test; closed routes are left out of it.
    if(r.Points[0].Distance(r.Points.Last())>1e-8)endpoints.Add(new Segment{A=r.Points[0],B=r.Points.Last(),Handle=e.Handle.ToString()});
    // Index is the number of the segment's end vertex, used later to skip neighbours on the same
    // object; e.g. Z values 0.0 then 1.5 with a 1.0 limit give a 1500 mm finding.
    for(int i=1;i<r.Points.Count;i++){segments.Add(new Segment{A=r.Points[i-1],B=r.Points[i],Handle=e.Handle.ToString(),Index=i});if(Math.Abs(r.Points[i].Z-r.Points[i-1].Z)>maxJump)found.Add(new Issue{Kind="Z change",A=e.Handle.ToString(),B="",Detail=Geometry.Mm(Math.Abs(r.Points[i].Z-r.Points[i-1].Z)*1000)+" mm between sampled vertices; review intended grade",Point=r.Points[i]});}
   }
   // The pair loops below are quadratic: 5,000 segments already mean about 12.5 million
   // comparisons.
   if(segments.Count>5000)throw new ArgumentException("Select a smaller area: this review supports up to 5,000 sampled segments.");
   // Each route end is compared with both ends of every later route, never with its own route's
   // other end; exactly coincident ends give no gap finding but can still give a Z-gap finding.
   for(int a=0;a<endpoints.Count;a++)for(int b=a+1;b<endpoints.Count;b++){foreach(var pa in new[]{endpoints[a].A,endpoints[a].B})foreach(var pb in new[]{endpoints[b].A,endpoints[b].B}){double d=pa.Distance(pb);if(d>1e-7&&d<=minGap)found.Add(new Issue{Kind="Endpoint gap",A=endpoints[a].Handle,B=endpoints[b].Handle,Detail=Geometry.Mm(d*1000)+" mm in plan",Point=WPoint.Mix(pa,pb,.5)});if(d<=minGap&&Math.Abs(pa.Z-pb.Z)>maxJump)found.Add(new Issue{Kind="Endpoint Z gap",A=endpoints[a].Handle,B=endpoints[b].Handle,Detail=Geometry.Mm(Math.Abs(pa.Z-pb.Z)*1000)+" mm vertical",Point=pa});}}
   // Adjacent segments of one object share a vertex and would always touch, so they are skipped;
   // duplicates match in either direction within 1e-7.
   for(int a=0;a<segments.Count;a++)for(int b=a+1;b<segments.Count;b++){var sa=segments[a];var sb=segments[b];if(sa.Handle==sb.Handle&&Math.Abs(sa.Index-sb.Index)<=1)continue;bool same=sa.A.Distance(sb.A)<1e-7&&sa.B.Distance(sb.B)<1e-7||sa.A.Distance(sb.B)<1e-7&&sa.B.Distance(sb.A)<1e-7;
    if(same){found.Add(new Issue{Kind="Duplicate XY segment",A=sa.Handle,B=sb.Handle,Detail="Coincident in plan; review Z / ownership before deleting",Point=sa.A});continue;}
    // Solves sa.A + t·(sa.B−sa.A) = sb.A + u·(sb.B−sb.A) in X/Y; parallel segments (den near 0)
    // are skipped, so collinear overlaps are not reported. Example: (0,0)-(2,0) against
    // (1,-1)-(1,1) gives den 4, t = u = 0.5.
    double dx0=sa.B.X-sa.A.X,dy0=sa.B.Y-sa.A.Y,dx1=sb.B.X-sb.A.X,dy1=sb.B.Y-sb.A.Y;double den=dx0*dy1-dy0*dx1;if(Math.Abs(den)<1e-12)continue;double t=((sb.A.X-sa.A.X)*dy1-(sb.A.Y-sa.A.Y)*dx1)/den,u=((sb.A.X-sa.A.X)*dy0-(sb.A.Y-sa.A.Y)*dx0)/den;
    // Both parameters must lie strictly inside (0,1), so segments that only meet at an endpoint
    // are not crossings.
    if(t>1e-8&&t<1-1e-8&&u>1e-8&&u<1-1e-8)found.Add(new Issue{Kind="Plan crossing",A=sa.Handle,B=sb.Handle,Detail="May be intentional; check before export",Point=WPoint.Mix(sa.A,sa.B,t)});
   }
   issues=found;Grid.Rows.Clear();foreach(var i in issues)Grid.Rows.Add(new[]{i.Kind,i.A,i.B,i.Detail});Plan.Route.Clear();Plan.Points=issues.Select(i=>i.Point).ToList();Plan.Invalidate();Status.Text=issues.Count+" findings. No source changes. Partial collinear overlaps and topology intent require separate review.";
  }
  /// <summary>
  /// Numbers on the markers start at 1 in findings order, matching the grid rows; each gets a 0.25
  /// circle and a label offset by 0.3.
  /// </summary>
  void Mark(){if(issues.Count==0)throw new ArgumentException("There are no issues to mark.");Cad.Write(Doc,"IC-GEOMETRY-QA",(tr,add)=>{for(int i=0;i<issues.Count;i++){var p=issues[i].Point;add(new Circle(Cad.P(p),Vector3d.ZAxis,.25));Cad.Text(add,new WPoint(p.X+.3,p.Y+.3,p.Z),(i+1)+" "+issues[i].Kind,.2);}});Status.Text="Review markers placed. Original geometry retained.";}
  /// <summary>
  /// Handle and Index together identify a segment's object and position along it.
  /// </summary>
  class Segment{public WPoint A,B;public string Handle;public int Index;}
  class Issue{public string Kind,A,B,Detail;public WPoint Point;}
 }
}
