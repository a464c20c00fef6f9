/*
 * Registers AutoCAD commands that open the workspace's windows and launchers. Tools and Groups
 * form a catalogue: each ToolEntry's Group indexes Groups, and its Command is the text sent to the
 * command line when the tool is chosen. Launch shows a Launcher for one group, and once the dialog
 * closes it queues any command the user picked on the active document. Run checks the licence,
 * builds a form for the active document and shows it modally, and it reports any exception as an
 * alert instead of letting it escape the command.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace RenraRel.Workspace {
 public class ToolEntry {
  public int Group; public string Name,Command,Description;
  public ToolEntry(int g,string n,string c,string d){Group=g;Name=n;Command=c;Description=d;}
 }
 public class WorkspaceCommands {
  /// <summary>
  /// ToolEntry.Group values 0 to 5 index this array, so reordering it regroups the tools.
  /// </summary>
  public static readonly string[] Groups={"Survey & checks","Roads & levels","Drainage","Quantities","Create & edit","Drawing & output"};
  /// <summary>
  /// Each Command string is sent verbatim to the command line, so it must match a registered
  /// command name exactly.
  /// </summary>
  public static readonly ToolEntry[] Tools={
   new ToolEntry(0,"Point Import","ICPTIMPORT","Bring survey points into your drawing"),new ToolEntry(0,"Point Export","ICPTEXPORT","Export selected points for site use"),new ToolEntry(0,"Point ID","ICPOINTID","Identify and label survey points"),
   new ToolEntry(0,"Circle Centres","ICCIRCLES","Create points at circle centres"),new ToolEntry(0,"As-built Checks","DRALARIXHUB","Columns, piles / HD bolts, levels and walls"),new ToolEntry(0,"Site Grid Transform","ICTRANSFORM","Transform between drawing and site coordinates"),
   new ToolEntry(1,"Text levels to lines","ICLEVELSTO3D","Raise labelled lines or grade a road edge"),new ToolEntry(1,"Chainage & Offset","ICCHAINAGE","Create setting-out points along an alignment"),new ToolEntry(1,"Profiles & Cross-sections","ICPROFILES","Plot a 3D route or sections through 3DFACE terrain"),new ToolEntry(1,"Parking","ICPARKING","Lay out parking bays"),
   new ToolEntry(2,"Pipe Grade","ICGRADE","Pipe gradient, setting-out and quantities"),new ToolEntry(2,"Gullies","ICGULLY","Gully layout and level calculations"),new ToolEntry(2,"Drainage Schedule","ICDRAINSCHEDULE","Per-pipe inverts, gradient and endpoint cover"),
   new ToolEntry(3,"Concrete / Cube Up","ICCUBEUP","Concrete quantities from drawing geometry"),new ToolEntry(3,"Mesh","ICMESH","Mesh layout and order quantities"),new ToolEntry(3,"Linework Quantities","ICLINEWORK","Lengths by layer with labels and tables"),new ToolEntry(3,"Area","ICAREA","Calculate and annotate areas"),new ToolEntry(3,"Surface & Cut / Fill","ICSURFACE","Terrain, quantities and DTM export"),
   new ToolEntry(4,"3D Circle","IC3DCIRCLE","Construct a circle in 3D"),new ToolEntry(4,"3D Arc","IC3DARC","Construct an arc in 3D"),new ToolEntry(4,"Gridlines","ICGRID","Create labelled grids"),new ToolEntry(4,"Stamp / Number","ICSTAMP","Sequential drawing labels"),new ToolEntry(4,"Match+","ICMATCH","Match properties and elevations"),new ToolEntry(4,"Flatten","ICFLATTEN","Flatten selected geometry"),new ToolEntry(4,"Geometry Check","ICGEOMETRYQA","Review gaps, duplicates, crossings and Z jumps"),
   new ToolEntry(5,"Asset Schedule","ICASSETSCHEDULE","Point / block register with unique IDs"),new ToolEntry(5,"IC Snap","ICSNAP","Copy a visible drawing area into a new DWG"),new ToolEntry(5,"Pick Colour","ICPICKCOL","Choose drawing colours"),new ToolEntry(5,"Licence","ICLICENCE","Manage your existing IC Tools licence"),new ToolEntry(5,"Help","ICHELP","Open the IC Tools guide")
  };
  [CommandMethod("ICPROFILES")] public void Profiles() { Run(d=>new ProfileWindow(d)); }
  [CommandMethod("ICDRAINSCHEDULE")] public void DrainSchedule() { Run(d=>new ScheduleWindow(d,true)); }
  [CommandMethod("ICASSETSCHEDULE")] public void Assets() { Run(d=>new ScheduleWindow(d,false)); }
  [CommandMethod("ICGEOMETRYQA")] public void GeometryCheck() { Run(d=>new GeometryWindow(d)); }
  /// <summary>
  /// Does nothing without an active document. The command is queued only after the modal dialog has
  /// returned. The trailing space submits it like pressing Enter, and it is sent without echo.
  /// </summary>
  void Launch(int group) { var d=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;if(d==null)return;using(var w=new Launcher(group)){Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(w);if(w.Command!=null) d.SendStringToExecute(w.Command+" ",true,false,false);}}
  /// <summary>
  /// Each of these passes a Groups index to Launch, except Home, which passes −1.
  /// </summary>
  [CommandMethod("RENRAREL")] public void Home(){Launch(-1);}
  [CommandMethod("ICSURVEYTOOLS")] public void Survey(){Launch(0);}
  [CommandMethod("ICROADTOOLS")] public void Roads(){Launch(1);}
  [CommandMethod("ICDRAINTOOLS")] public void Drain(){Launch(2);}
  [CommandMethod("ICQUANTITYTOOLS")] public void Quantity(){Launch(3);}
  [CommandMethod("ICCREATETOOLS")] public void Create(){Launch(4);}
  [CommandMethod("ICDRAWINGTOOLS")] public void Drawing(){Launch(5);}
  /// <summary>
  /// If the licence check fails, the method simply returns. Any message in that case comes from
  /// Licensed. Exceptions from building or showing the form are reduced to their message, and the
  /// form is disposed once the dialog closes.
  /// </summary>
  void Run(Func<Document,Form> factory) { var d=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;if(d==null)return;try{if(!RenraRel.CadChecks.Commands.Licensed()) return; using(var f=factory(d)) Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f); }catch(System.Exception ex){ Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(ex.Message); } }

  [CommandMethod("ICLEVELSTO3D")] public void Levels() { Run(d=>new TextLevelWindow(d)); }
  [CommandMethod("ICCHAINAGE")] public void Chain() { Run(d=>new RoadWindow(d,1)); }
 }
}
