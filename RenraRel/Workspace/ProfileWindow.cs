/*
 * Samples levels along one selected 3D alignment at fixed chainage steps, optionally across
 * cross-sections at set offsets, and draws them as scaled diagrams. Alignment stores the route and
 * Surface stores terrain triangles built from 3DFACEs. Calculate reads both to fill rows for the
 * grid and level table, and plots, the runs of points with a level. When triangles are present
 * they supply every level, and samples with no level split the runs. Draw and the level table each
 * rerun Calculate first, so they always use the current inputs.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
namespace RenraRel.Workspace {
 public class ProfileWindow:ToolWindow{
  Route route; readonly TextBox spacing,width,sectionStep,exaggeration; readonly CheckBox sections;
  /// <summary>
  /// Each plot point holds X = chainage (profile) or offset (section), Y = level and Z = chainage,
  /// which Draw uses to group section runs.
  /// </summary>
  List<List<WPoint>> plots; List<string[]> rows; List<WPoint[]> faces=new List<WPoint[]>();
  public ProfileWindow(Autodesk.AutoCAD.ApplicationServices.Document doc):base(doc,"Profiles & cross-sections","Select a verified 3D alignment for a profile. Cross-sections additionally require a selected 3DFACE terrain surface."){
   spacing=Input("Chainage step (m)","10.000"); width=Input("Half width (m)","10.000"); sectionStep=Input("Offset step (m)","1.000"); exaggeration=Input("Vertical exaggeration","1"); sections=Check("Cross-sections",false);
   Columns(new[]{"Chainage (m)","Offset (m)","Easting (m)","Northing (m)","Level (m)","Source"}); Grid.ReadOnly=true;
   Button("Select 3D alignment",Alignment,false); Button("Select terrain faces",Surface,false); Button("Calculate",Calculate,true); Button("Draw profile / sections",Draw,false);
   Button("Insert level table",()=>{Calculate();Report("PROFILE SAMPLES | metres",Grid.Columns.Cast<DataGridViewColumn>().Select(c=>c.HeaderText).ToArray(),rows);},false);
  }
  /// <summary>
  /// Only the first selected object is read; the grid is cleared because earlier rows belong to the
  /// old route.
  /// </summary>
  void Alignment(){var ids=Cad.Select(Doc,Handle,"Select a verified 3D alignment: ","LINE,LWPOLYLINE,POLYLINE,ARC",true);if(ids==null)return;using(var tr=Doc.TransactionManager.StartTransaction())route=Cad.ReadRoute((Entity)tr.GetObject(ids[0],OpenMode.ForRead),tr);Plan.Route=route.Points;Plan.Invalidate();Grid.Rows.Clear();Status.Text="Alignment selected. Profile Z follows the source route unless a surface is selected.";}
  void Surface(){var ids=Cad.Select(Doc,Handle,"Select 3DFACE terrain triangles / coplanar quads: ","3DFACE",false);if(ids==null)return;var list=new List<WPoint[]>();
   // Each face gives triangle a,b,c, plus a,c,d when its third and fourth corners differ.
   using(var tr=Doc.TransactionManager.StartTransaction())foreach(var id in ids){var f=(Face)tr.GetObject(id,OpenMode.ForRead);var a=Cad.P(f.GetVertexAt(0));var b=Cad.P(f.GetVertexAt(1));var c=Cad.P(f.GetVertexAt(2));var d=Cad.P(f.GetVertexAt(3));
    // TriangleLevel at its own corner a serves as a validity test: a face with no level there is
    // rejected.
    if(!Geometry.TriangleLevel(a,b,c,a).HasValue)throw new ArgumentException("Vertical or degenerate terrain face H"+f.Handle);list.Add(new[]{a,b,c});
    // The fourth corner must lie within 1e-3 of the plane through a, b and c.
    if(c.Distance(d)>1e-8){var plane=Plane(a,b,c,d);if(!plane.HasValue||Math.Abs(plane.Value-d.Z)>1e-3)throw new ArgumentException("Non-planar four-corner face H"+f.Handle+". Triangulate it explicitly before selecting.");list.Add(new[]{a,c,d});}
   }
   faces=list;Status.Text=faces.Count+" terrain triangles selected. Samples outside the surface remain NOT CHECKED.";
  }
  /// <summary>
  /// Finds plan coefficients r,s with p = a + r(b−a) + s(c−a) and interpolates Z. Example:
  /// a=(0,0,0), b=(1,0,1), c=(0,1,0), p=(0.5,0.5) gives r=s=0.5 and Z 0.5; collinear corners return
  /// null.
  /// </summary>
  static double?Plane(WPoint a,WPoint b,WPoint c,WPoint p){var det=(b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);if(Math.Abs(det)<1e-12)return null;double r=((p.X-a.X)*(c.Y-a.Y)-(p.Y-a.Y)*(c.X-a.X))/det,s=((b.X-a.X)*(p.Y-a.Y)-(b.Y-a.Y)*(p.X-a.X))/det;return a.Z+r*(b.Z-a.Z)+s*(c.Z-a.Z);}
  /// <summary>
  /// Every triangle is tested, not just the first hit, so overlapping faces whose levels differ by
  /// more than 1e-3 raise an error; null means the point is off the surface.
  /// </summary>
  double?SurfaceHeight(WPoint p){double?height=null;foreach(var f in faces){var z=Geometry.TriangleLevel(f[0],f[1],f[2],p);if(z.HasValue){if(height.HasValue&&Math.Abs(height.Value-z.Value)>1e-3)throw new ArgumentException("Overlapping terrain faces disagree in height. Select one surface only.");height=z;}}return height;}
  void Calculate(){
   if(route==null)throw new ArgumentException("Select an alignment first.");if(sections.Checked&&faces.Count==0)throw new ArgumentException("Cross-sections need terrain 3DFACEs; a centreline alone cannot supply ground levels to either side.");
   double half=Geometry.Number(width.Text),step=Geometry.Number(sectionStep.Text);if(half<=0||step<=0||2*half/step>2000)throw new ArgumentException("Enter positive section width / spacing, limited to 2,000 samples per section.");
   // The estimate is stakes × (intervals + 2), an upper bound; 101 stakes with half width 10 and
   // step 1 gives 101 × 22 = 2,222.
   var stakes=route.SetOut(Geometry.Number(spacing.Text));if(stakes.Count*(sections.Checked?2*half/step+2:1)>20000)throw new ArgumentException("Reduce the sample count below 20,000.");
   plots=new List<List<WPoint>>();rows=new List<string[]>();List<WPoint> current=new List<WPoint>();int gaps=0;
   foreach(var stake in stakes){
    // Offsets run from −half in steps while below +half, then +half is added; half 10, step 3
    // gives −10,−7,−4,−1,2,5,8,10. Each section starts a new run.
    var offsets=new List<double>(){0};if(sections.Checked){offsets.Clear();for(int i=0;-half+i*step<half;i++)offsets.Add(-half+i*step);offsets.Add(half);current=new List<WPoint>();}
    // A sample with no level closes the current run, so Draw never bridges the gap; it is still
    // listed as NOT CHECKED.
    foreach(var off in offsets){var p=route.At(stake.Station,off);var z=faces.Count>0?SurfaceHeight(p):p.Z;rows.Add(new[]{Geometry.M(stake.Station),Geometry.M(off),Geometry.M(p.X),Geometry.M(p.Y),z.HasValue?Geometry.M(z.Value):"NOT CHECKED",faces.Count>0?"Terrain":"Route Z"});if(z.HasValue)current.Add(new WPoint(sections.Checked?off:stake.Station,z.Value,stake.Station));else{if(current.Count>0)plots.Add(current);current=new List<WPoint>();gaps++;}}
    // Section runs end at each stake so sections never join.
    if(sections.Checked&&current.Count>0){plots.Add(current);current=new List<WPoint>();}
   }
   // The profile's last run is only flushed here.
   if(current.Count>0)plots.Add(current);Grid.Rows.Clear();foreach(var row in rows)Grid.Rows.Add(row.Cast<object>().ToArray());
   Status.Text=rows.Count+" samples; "+gaps+" outside surface. Gaps will not be connected in the profile.";
  }
  void Draw(){Calculate();double factor=Geometry.Number(exaggeration.Text);if(factor<=0||factor>100)throw new ArgumentException("Vertical exaggeration must be greater than 0 and at most 100.");if(plots.Count==0)throw new ArgumentException("No valid levels to draw.");
   var pick=Cad.Place(Doc,Handle,"Pick profile / sections origin (diagram, not setting-out coordinates): ");if(pick==null)return;
   // Datum is the lowest level rounded down, e.g. 12.37 gives 12; with a highest level of 15.6 and
   // factor 2 each block is (15.6−12)×2+4 = 11.2 high. A profile has the single key 0.
   double datum=Math.Floor(plots.SelectMany(p=>p).Min(p=>p.Y));var keys=plots.Select(p=>sections.Checked?p[0].Z:0).Distinct().OrderBy(v=>v).ToList();double blockHeight=(plots.SelectMany(p=>p).Max(p=>p.Y)-datum)*factor+4;
   // Blocks stack downward from the picked point, one per key, with the title 1 unit below each
   // block's top.
   Cad.Write(Doc,"IC-PROFILES",(tr,add)=>{foreach(var key in keys){double y=pick.Value.Y-keys.IndexOf(key)*blockHeight;Cad.Text(add,new WPoint(pick.Value.X,y+blockHeight-1,0),"IC "+(sections.Checked?"SECTION CH "+Geometry.M(key):"LONGITUDINAL PROFILE")+" | datum "+Geometry.M(datum)+" m | V x"+factor.ToString(CultureInfo.InvariantCulture),.2);
    // Exact equality works because every point in a section run carries the same stake chainage.
    foreach(var profile in plots.Where(p=>!sections.Checked||p[0].Z==key)){for(int i=1;i<profile.Count;i++)add(new Line(new Point3d(pick.Value.X+profile[i-1].X,y+(profile[i-1].Y-datum)*factor,pick.Value.Z),new Point3d(pick.Value.X+profile[i].X,y+(profile[i].Y-datum)*factor,pick.Value.Z)));foreach(var p in profile){Cad.Text(add,new WPoint(pick.Value.X+p.X,y+(p.Y-datum)*factor+.3,pick.Value.Z),Geometry.M(p.Y),.15);}}
    // The baseline spans ±half width for sections or 0 to the route length for the profile.
    double left=sections.Checked?-Geometry.Number(width.Text):0,right=sections.Checked?Geometry.Number(width.Text):route.Length;add(new Line(new Point3d(pick.Value.X+left,y,pick.Value.Z),new Point3d(pick.Value.X+right,y,pick.Value.Z)));Cad.Text(add,new WPoint(pick.Value.X+left,y-.6,pick.Value.Z),sections.Checked?"Offset (m), left positive":"Chainage (m)",.2);}});
   Status.Text="Profile diagrams inserted. They are presentation plots, not world-coordinate setting-out geometry.";
  }
 }
}
