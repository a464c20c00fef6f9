/*
 * Runs the as-built check workflow for one AutoCAD drawing in two stacked panels. The home panel
 * has four check cards and a grid of checks saved in the drawing, and the check panel wraps an
 * AsBuiltPanel editor with a name, units and level-method bar. Stored checks are read once into
 * project and replaced as a whole on each Save. Jobs go in and out of the editor as deep copies
 * made with a JSON round-trip. The loading flag stops change handlers from firing while controls
 * are filled in code, and CanLeave guards every route away from an open check.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RenraRel.AsBuilt;
using RenraRel.Survey;
namespace RenraRel.CadChecks{public class CheckWindow:Form{readonly Document doc;DrawingChecks project;
 readonly AsBuiltPanel editor=new AsBuiltPanel();
 readonly Panel home=new Panel(),checkHost=new Panel();
 readonly ComboBox units=new ComboBox(),levelChoice=new ComboBox();
 readonly NumericUpDown datum=new NumericUpDown();
 readonly FlowLayoutPanel levelBar=new FlowLayoutPanel();
 readonly TextBox checkName=new TextBox();
 readonly DataGridView saved=AsBuiltPanel.Grid("Saved check","Type","Design","Survey","ID");
 readonly Label status=new Label();
 /// <summary>
 /// active is true while a check is open in the editor, and activeId is the CheckId that Save
 /// replaces in the stored list. scale is metres per drawing unit and is passed to every geometry
 /// read and to the output writer.
 /// </summary>
 bool active,loading;string activeId;double scale=1;
 /// <summary>
 /// Set only by the first card, just before the window closes.
 /// </summary>
 public bool OpenVector;
 /// <summary>
 /// The FormClosing handler calls CanLeave(false), so a prompt appears only if the open check has
 /// unsaved edits, and choosing Cancel keeps the window open.
 /// </summary>
 public CheckWindow(Document document){doc=document;project=Store.Read(doc.Database);Text="IC Tools | As-built checks | AutoCAD";Width=1280;Height=900;MinimumSize=new Size(1000,720);StartPosition=FormStartPosition.CenterParent;BackColor=AsBuiltPanel.Bg;ForeColor=AsBuiltPanel.Ink;Font=new Font("Segoe UI",11F);home.Dock=checkHost.Dock=DockStyle.Fill;Controls.Add(home);Controls.Add(checkHost);BuildHome();BuildEditor();FormClosing+=(s,e)=>{if(!CanLeave(false))e.Cancel=true;};ShowHome();}
 static Button B(string text,Action action,int width=210){return ReferenceReview.Button(text,action,width);}
 void BuildHome(){
  Label title=new Label{Text="As-built checks",Dock=DockStyle.Top,Height=65,Font=new Font("Segoe UI",25F,FontStyle.Bold),Padding=new Padding(15)};
  Label intro=new Label{Text="This drawing is your project. Choose a check, or reopen a saved check below.",Dock=DockStyle.Top,Height=45,Padding=new Padding(18,5,0,0)};
  FlowLayoutPanel hub=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(10)};
  string[] names={"Column vector deviation","Pile centres / HD bolts","Slab / formation levels","Wall alignment"};
  string[] help={"Two column faces and survey shots.\nExisting perpendicular-face method.","Select design and survey centres.\nNearest centres, with reviewed pairs.","Select design levels and survey shots.\nCompare points or a design datum.","Select design lines and wall shots.\nCheck perpendicular wall offsets."};
  // mode is copied into a local so each lambda captures its own value rather than the shared loop
  // variable. Card 0 sets OpenVector and closes, and cards 1 to 3 call Start(i-1), so the third
  // card, with i=2, starts mode 1.
  for(int i=0;i<4;i++){int mode=i;Panel panel=new Panel{Width=290,Height=145,BackColor=AsBuiltPanel.Card,Margin=new Padding(8)};Button nav=B(names[i],()=>{if(mode==0){OpenVector=true;Close();}else Start(mode-1);},265);nav.Location=new Point(10,10);panel.Controls.Add(nav);panel.Controls.Add(new Label{Text=help[i],Location=new Point(15,65),Size=new Size(260,65),ForeColor=AsBuiltPanel.Muted});hub.Controls.Add(panel);}
  // The hidden fifth column holds the CheckId that OpenSaved looks up.
  saved.Columns[4].Visible=false;saved.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0)OpenSaved();};
  FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60};actions.Controls.Add(B("Open selected check",OpenSaved,210));
  status.Dock=DockStyle.Bottom;status.Height=55;status.Padding=new Padding(15);status.ForeColor=AsBuiltPanel.Muted;
  // WinForms docks from the last-added control backwards, so title sits above intro, which sits
  // above hub.
  home.Controls.Add(saved);home.Controls.Add(actions);home.Controls.Add(status);home.Controls.Add(hub);home.Controls.Add(intro);home.Controls.Add(title);
 }
 void BuildEditor(){
  // The editor's own mode, metadata and surface-method controls are hidden because this window
  // supplies the mode and the level choice.
  editor.Header.Visible=false;editor.Mode.Visible=false;editor.OpenButton.Visible=false;editor.MetadataPanel.Visible=false;editor.SurfaceMethod.Parent.Visible=false;
  // The editor only raises these callbacks, and the drawing work happens in this window's methods.
  editor.SaveRequested=Save;editor.PickRequested=PickPoints;editor.PickWallsRequested=PickWalls;editor.PlaceRequested=Place;checkHost.Controls.Add(editor);
  FlowLayoutPanel top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=65,AutoSize=true,Padding=new Padding(8)};
  // Loading an empty CheckJob clears the editor before the home panel is shown, and only after
  // CanLeave allows it.
  top.Controls.Add(B("All four checks",()=>{if(CanLeave(true)){editor.LoadJob(new CheckJob());ShowHome();}},175));
  Label nameLabel=new Label{Text="Check name",AutoSize=true,Margin=new Padding(10,15,2,0)};checkName.Width=260;checkName.BackColor=AsBuiltPanel.Card;checkName.ForeColor=AsBuiltPanel.Ink;checkName.Margin=new Padding(4,12,4,4);
  // Name changes made in code while loading do not mark the check as changed.
  checkName.TextChanged+=(s,e)=>{if(!loading)editor.MarkDirty();};
  top.Controls.Add(nameLabel);top.Controls.Add(checkName);
  units.DropDownStyle=ComboBoxStyle.DropDownList;units.Items.AddRange(new object[]{"Drawing units: metres","Drawing units: millimetres"});units.Width=235;units.Margin=new Padding(10,12,4,4);
  // scale is metres per drawing unit (1 for metres, 0.001 for millimetres). Picked geometry was
  // read at the old scale, so changing it resets the job but keeps the mode, level method, datum,
  // id and name. If the
  // user declines, the combo is put back under the loading guard so this handler doesn't run
  // again.
  units.SelectedIndexChanged+=(s,e)=>{if(loading)return;double next=units.SelectedIndex==1?.001:1;if(next==scale)return;if((editor.Job.Design.Count>0||editor.Job.Survey.Count>0||editor.Job.Walls.Count>0)&&MessageBox.Show(this,"Changing drawing units clears the selected geometry and results. Continue?","Reset inputs",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes){loading=true;units.SelectedIndex=scale==1?0:1;loading=false;return;}scale=next;editor.LoadJob(new CheckJob(){Mode=editor.Job.Mode,SurfaceMode=editor.Job.SurfaceMode,DesignDatum=editor.Job.DesignDatum,CheckId=activeId,CheckName=checkName.Text});editor.MarkDirty();};
  top.Controls.Add(units);checkHost.Controls.Add(top);
  levelBar.Dock=DockStyle.Top;levelBar.Height=55;levelBar.Padding=new Padding(10);
  levelChoice.DropDownStyle=ComboBoxStyle.DropDownList;levelChoice.Width=300;levelChoice.Items.AddRange(new object[]{"Compare design and survey points","Compare to a fixed design datum","Review a design surface"});
  datum.DecimalPlaces=3;datum.Minimum=-100000;datum.Maximum=100000;datum.Width=140;
  levelBar.Controls.Add(levelChoice);levelBar.Controls.Add(new Label{Text="Design datum (m)",AutoSize=true,Margin=new Padding(12,8,2,0)});levelBar.Controls.Add(datum);
  // Maps the level choice to the editor's surface-method index as 0 to 0, 1 to 3 and 2 to 1. The
  // datum is editable only for the fixed-datum choice, and it is copied into the job on every
  // switch.
  levelChoice.SelectedIndexChanged+=(s,e)=>{if(loading)return;editor.SurfaceMethod.SelectedIndex=levelChoice.SelectedIndex==0?0:levelChoice.SelectedIndex==1?3:1;datum.Enabled=levelChoice.SelectedIndex==1;editor.Job.DesignDatum=(double)datum.Value;editor.InvalidateResult();};
  // A new datum unticks Confirm and drops the current result, so a result cannot stand for a datum
  // other than the one it was calculated with.
  datum.ValueChanged+=(s,e)=>{if(loading)return;editor.Job.DesignDatum=(double)datum.Value;editor.Confirm.Checked=false;editor.InvalidateResult();};
  checkHost.Controls.Add(levelBar);
  // Child indexes set the docking order so the top bar stays above the level bar and the editor is
  // laid out last.
  checkHost.Controls.SetChildIndex(top,2);checkHost.Controls.SetChildIndex(levelBar,1);checkHost.Controls.SetChildIndex(editor,0);
  // After each editor load, SyncLevelControls brings the level bar back in line with the loaded
  // job.
  editor.JobLoaded=SyncLevelControls;
 }
 /// <summary>
 /// The previous loading value is restored rather than cleared, so a call made during Open keeps
 /// the guard on. This reverses the mapping above: SurfaceMode 3 gives 1, 0 gives 0 and anything
 /// else gives 2. The datum is clamped to the control's range, so 250000 shows as 100000, because
 /// assigning a NumericUpDown value outside its limits throws.
 /// </summary>
 void SyncLevelControls(){bool old=loading;loading=true;try{CheckJob j=editor.Job;levelBar.Visible=j.Mode==CheckMode.Levels;levelChoice.SelectedIndex=j.SurfaceMode==3?1:j.SurfaceMode==0?0:2;datum.Value=(decimal)Math.Max(-100000,Math.Min(100000,j.DesignDatum));datum.Enabled=j.SurfaceMode==3;}finally{loading=old;}}
 void RefreshSaved(){saved.Rows.Clear();foreach(StoredCheck c in project.Checks)saved.Rows.Add(c.Job.CheckName,CheckEngine.Modes[c.Job.Mode],c.Job.Design.Count,c.Job.Survey.Count,c.Job.CheckId);status.Text=Path.GetFileName(doc.Name)+"  |  "+project.Checks.Count+" saved checks. Use Save check, then save the DWG (Ctrl+S).";}
 void ShowHome(){active=false;RefreshSaved();checkHost.Visible=false;home.Visible=true;home.BringToFront();}
 /// <summary>
 /// A new check uses SurfaceMode 0 for levels and 1 otherwise, with metres as the unit. It is named
 /// from the mode and the saved count, so with two saved checks the new one ends in " 3".
 /// </summary>
 public void Start(int mode){if(active&&!CanLeave(true))return;Open(new StoredCheck{Job=new CheckJob{Mode=mode,SurfaceMode=mode==CheckMode.Levels?0:1,CheckName=CheckEngine.Modes[mode]+" "+(project.Checks.Count+1),Drawing=Path.GetFileName(doc.Name)},MetresPerUnit=1});}
 /// <summary>
 /// The JSON round-trip gives the editor its own copy, so edits leave the stored job unchanged
 /// until Save. Any scale other than 1 selects the millimetres entry.
 /// </summary>
 void Open(StoredCheck c){loading=true;try{scale=c.MetresPerUnit;units.SelectedIndex=scale==1?0:1;CheckJob j=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<CheckJob>(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(c.Job));editor.LoadJob(j);activeId=j.CheckId;checkName.Text=j.CheckName;levelBar.Visible=j.Mode==CheckMode.Levels;levelChoice.SelectedIndex=j.SurfaceMode==3?1:j.SurfaceMode==0?0:2;datum.Value=(decimal)Math.Max(-100000,Math.Min(100000,j.DesignDatum));datum.Enabled=j.SurfaceMode==3;active=true;home.Visible=false;checkHost.Visible=true;checkHost.BringToFront();}finally{loading=false;}}
 /// <summary>
 /// The ArgumentException carries the message shown to the user when no row is selected.
 /// </summary>
 void OpenSaved(){if(saved.CurrentRow==null)throw new ArgumentException("Select a saved check first.");string id=Convert.ToString(saved.CurrentRow.Cells[4].Value);Open(project.Checks.Find(c=>c.Job.CheckId==id));}
 /// <summary>
 /// Save builds a new list that leaves out the entry with activeId and then appends the copy, so
 /// saving again replaces that entry and moves it to the end. The data is written to the drawing
 /// database only, and the DWG must still be saved to disk.
 /// </summary>
 void Save(){CheckJob job=editor.CaptureJob();job.CheckName=checkName.Text.Trim();if(job.CheckName=="")throw new ArgumentException("Give this check a name.");CheckEngine.ValidateJob(job);CheckJob copy=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<CheckJob>(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(job));DrawingChecks next=new DrawingChecks{Checks=project.Checks.Where(c=>c.Job.CheckId!=activeId).ToList()};next.Checks.Add(new StoredCheck{Job=copy,MetresPerUnit=scale});Store.Write(doc.Database,next);project=next;activeId=job.CheckId;editor.MarkSaved();doc.Editor.WriteMessage("\nCheck saved in this drawing. Save the DWG to retain it on disk.");}
 /// <summary>
 /// Closing with no unsaved edits passes straight through, but starting another check while one is
 /// open always prompts. If Save throws, for example because the name is blank, the message is
 /// shown and the user stays on the check.
 /// </summary>
 bool CanLeave(bool changing){if(!active||(!changing&&!editor.IsDirty))return true;DialogResult answer=MessageBox.Show(this,changing?"Starting another check clears the current inputs, assignments and results.\n\nYes: save this check in the drawing first.\nNo: discard unsaved changes.\nCancel: stay here.":"Save this check in the drawing before closing?\nYes: save. No: discard unsaved changes. Cancel: stay here.","Save or reset check",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Warning);if(answer==DialogResult.Cancel)return false;try{if(answer==DialogResult.Yes)Save();active=false;return true;}catch(System.Exception e){MessageBox.Show(this,e.Message);return false;}}
 /// <summary>
 /// StartUserInteraction lets the user pick in the drawing while this form is open, and a null
 /// result means the selection was cancelled. Points are read at the current scale. Automatic
 /// assignment runs only when survey shots and design points or walls are both present.
 /// </summary>
 void PickPoints(bool design){using(doc.Editor.StartUserInteraction(Handle)){ObjectId[] ids=CadSelection.SelectPoints(doc.Editor,design);if(ids==null)return;var shots=new System.Collections.Generic.List<SurveyPoint>();using(Transaction tr=doc.TransactionManager.StartTransaction())foreach(ObjectId id in ids)shots.Add(CadGeometry.ReadPoint((Entity)tr.GetObject(id,OpenMode.ForRead),tr,scale));editor.SetPoints(design,shots,"Drawing selection: "+Path.GetFileName(doc.Name));if(editor.Job.Survey.Count>0&&(editor.Job.Design.Count>0||editor.Job.Walls.Count>0))editor.AutoAssign();}}
 /// <summary>
 /// The selection filter admits only LINE and LWPOLYLINE, and AddRange allows one entity to give
 /// several wall segments. Place requires a calculated result and a positive text height, which
 /// defaults to 0.2. It converts the picked UCS point to world coordinates before writing the
 /// table.
 /// </summary>
 void PickWalls(){using(doc.Editor.StartUserInteraction(Handle)){PromptSelectionResult selection=doc.Editor.GetSelection(new PromptSelectionOptions{MessageForAdding="\nSelect design wall LINE / straight POLYLINE objects: "},new SelectionFilter(new TypedValue[]{new TypedValue((int)DxfCode.Start,"LINE,LWPOLYLINE")}));if(selection.Status!=PromptStatus.OK)return;var walls=new System.Collections.Generic.List<WallSegment>();using(Transaction tr=doc.TransactionManager.StartTransaction())foreach(ObjectId id in selection.Value.GetObjectIds())walls.AddRange(CadGeometry.ReadWalls((Entity)tr.GetObject(id,OpenMode.ForRead),scale));editor.SetWalls(walls,"Drawing wall selection: "+Path.GetFileName(doc.Name));if(editor.Job.Survey.Count>0)editor.AutoAssign();}}void Place(){if(editor.Result==null)throw new ArgumentException("Calculate first.");using(doc.Editor.StartUserInteraction(Handle)){PromptDoubleOptions heightPrompt=new PromptDoubleOptions("\nAnnotation text height in metres <0.2>: "){DefaultValue=.2};heightPrompt.UseDefaultValue=true;heightPrompt.AllowNegative=false;heightPrompt.AllowZero=false;PromptDoubleResult height=doc.Editor.GetDouble(heightPrompt);if(height.Status!=PromptStatus.OK)return;PromptPointResult point=doc.Editor.GetPoint("\nPick the top-left of the results table (Esc cancels): ");if(point.Status!=PromptStatus.OK)return;Point3d top=point.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);CheckJob job=editor.CaptureJob();job.CheckName=checkName.Text.Trim();DrawingOutput.Write(doc.Database,job,editor.Result,scale,height.Value,top,true,true);doc.Editor.WriteMessage("\nAs-built annotations and table placed on IC-ASBUILT layers. Save the DWG to keep them.");}}}}
