/*
 * A tool window over one route with two chains of steps. Mode 1 turns the route into stakes and
 * writes them as points with ID text. Mode 0 projects level labels onto the route, grades points
 * between them and writes an open 3D polyline. Each step needs the one before it, and picking a
 * new route or new labels clears the results built on the old ones, so nothing written can come
 * from an earlier selection. Every step rebuilds the grid and the plan through Fill, and in mode 0
 * the grid's columns switch between label rows and graded-point rows.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace RenraRel.Workspace {
 /// <summary>
 /// Mode 1 sets out points along an alignment at a spacing and offset. Mode 0 grades a road edge
 /// between its level labels, which are projected onto the edge and reviewed first.
 /// </summary>
 public class RoadWindow:ToolWindow{
  /// <summary>
  /// Shared so the grid can be switched back from graded-point columns after a new edge or new
  /// labels are picked.
  /// </summary>
  static readonly string[] LabelColumns={"Label","Chainage (m)","Offset (m)","Level (m)"};
  readonly int mode;Route route;readonly TextBox spacing,start,offset,crossfall;readonly CheckBox vertices;
  /// <summary>
  /// Each step replaces its list whole and never appends to it; because the lists start empty,
  /// Points and Edge refuse to run before a calculation.
  /// </summary>
  List<Stake> stakes=new List<Stake>();List<LevelAnchor> anchors=new List<LevelAnchor>();List<WPoint> graded=new List<WPoint>();
  public RoadWindow(Autodesk.AutoCAD.ApplicationServices.Document doc,int mode):base(doc,mode==1?"Chainage & offset":"Graded road edge",mode==1?"Select an alignment, then set out points at a spacing and offset. A positive offset is left of the direction of travel.":"Select a road edge and the level labels along it. Levels are interpolated between labels and never extrapolated, so both ends need one."){
   this.mode=mode;spacing=Input("Spacing (m)","10.000");Grid.ReadOnly=true;
   if(mode==1){start=Input("Start chainage (m)","0.000");offset=Input("Offset (m)","0.000");vertices=Check("Include vertices",true);Columns("ID","Chainage (m)","Offset (m)","Easting (m)","Northing (m)","Level (m)");
    // Insert table recalculates first, so the table matches the current inputs, then sends the
    // grid's headers and its cells as text.
    Button("Select alignment",Alignment,false);Button("Calculate",SetOut,true);Button("Create points",Points,false);Button("Insert table",()=>{SetOut();Report("SETTING-OUT | metres",Grid.Columns.Cast<DataGridViewColumn>().Select(c=>c.HeaderText).ToArray(),Rows());},false);}
   else{crossfall=Input("Crossfall (%)","0.000");Columns(LabelColumns);Button("Select road edge",Alignment,false);Button("Select level labels",Labels,false);Button("Calculate",Grade,true);Button("Create 3D polyline",Edge,false);}
  }
  List<string[]> Rows()=>Grid.Rows.Cast<DataGridViewRow>().Select(r=>r.Cells.Cast<DataGridViewCell>().Select(c=>Convert.ToString(c.Value)).ToArray()).ToList();
  /// <summary>
  /// The plan always draws route.Points, so route must be set before any call; each caller either
  /// checks for it or has just set it.
  /// </summary>
  void Fill(List<string[]> rows,List<WPoint> points){Grid.Rows.Clear();foreach(var r in rows)Grid.Rows.Add(r.Cast<object>().ToArray());Plan.Route=route.Points;Plan.Points=points;Plan.Invalidate();}
  void Alignment(){var ids=Cad.Select(Doc,Handle,mode==1?"Select the alignment: ":"Select the road edge: ","LINE,LWPOLYLINE,POLYLINE,ARC",true);if(ids==null)return;using(var tr=Doc.TransactionManager.StartTransaction())route=Cad.ReadRoute((Entity)tr.GetObject(ids[0],OpenMode.ForRead),tr);
   // Clearing every later result keeps Points, Grade and Edge from using stakes, labels or a grade
   // made for the previous route.
   stakes.Clear();anchors.Clear();graded.Clear();if(mode==0)Columns(LabelColumns);Fill(new List<string[]>(),new List<WPoint>());Status.Text="Route selected: "+Geometry.M(route.Length)+" m long.";}
  void SetOut(){if(route==null)throw new ArgumentException("Select an alignment first.");stakes=route.SetOut(Geometry.Number(spacing.Text),Geometry.Number(start.Text),Geometry.Number(offset.Text),vertices.Checked);
   Fill(stakes.Select(s=>new[]{s.Id,Geometry.M(s.Station),Geometry.M(s.Offset),Geometry.M(s.Point.X),Geometry.M(s.Point.Y),Geometry.M(s.Point.Z)}).ToList(),stakes.Select(s=>s.Point).ToList());Status.Text=stakes.Count+" setting-out points.";}
  /// <summary>
  /// Each point gets its ID as text, 0.3 m up and right of it.
  /// </summary>
  void Points(){if(stakes.Count==0)throw new ArgumentException("Calculate the setting-out points first.");Cad.Write(Doc,"IC-SETOUT-POINTS",(tr,add)=>{foreach(var s in stakes){add(new DBPoint(Cad.P(s.Point)));Cad.Text(add,new WPoint(s.Point.X+.3,s.Point.Y+.3,s.Point.Z),s.Id);}});Status.Text=stakes.Count+" points placed on IC-SETOUT-POINTS.";}
  /// <summary>
  /// Each label is projected onto the edge; its handle, chainage, offset and level are listed for
  /// review before grading.
  /// </summary>
  void Labels(){if(route==null)throw new ArgumentException("Select the road edge first.");var ids=Cad.Select(Doc,Handle,"Select the level labels (TEXT / MTEXT): ","TEXT,MTEXT",false);if(ids==null)return;var list=new List<LevelAnchor>();
   using(var tr=Doc.TransactionManager.StartTransaction())foreach(var id in ids){var label=TextLevels.ReadLabel((Entity)tr.GetObject(id,OpenMode.ForRead));var p=route.Project(Cad.P(label.Centre));list.Add(new LevelAnchor{Id=label.Handle,Station=p.Station,Offset=p.Offset,Level=label.Level});}
   // Sorting by chainage puts the anchors in route order, whatever order they were picked in. The
   // plan marks their projected positions on the edge, and clearing graded forces a new Calculate
   // before Edge can write.
   anchors=list.OrderBy(a=>a.Station).ToList();graded.Clear();Columns(LabelColumns);Fill(anchors.Select(a=>new[]{"H"+a.Id,Geometry.M(a.Station),Geometry.M(a.Offset),Geometry.M(a.Level)}).ToList(),anchors.Select(a=>route.At(a.Station)).ToList());Status.Text=anchors.Count+" labels projected onto the edge. Review them, then Calculate.";}
  /// <summary>
  /// From here the grid lists graded points; Alignment and Labels switch it back to label columns.
  /// </summary>
  void Grade(){if(route==null)throw new ArgumentException("Select the road edge first.");graded=route.WithLevels(anchors,Geometry.Number(spacing.Text),Geometry.Number(crossfall.Text));Columns("Point","Easting (m)","Northing (m)","Level (m)");
   Fill(graded.Select((p,i)=>new[]{(i+1).ToString(),Geometry.M(p.X),Geometry.M(p.Y),Geometry.M(p.Z)}).ToList(),graded);Status.Text=graded.Count+" graded points from "+anchors.Count+" labels.";}
  void Edge(){if(graded.Count==0)throw new ArgumentException("Calculate the graded edge first.");Cad.Write(Doc,"IC-ROAD-EDGE-3D",(tr,add)=>add(new Polyline3d(Poly3dType.SimplePoly,new Point3dCollection(graded.Select(Cad.P).ToArray()),false)));Status.Text="3D polyline placed on IC-ROAD-EDGE-3D.";}
 }
}
