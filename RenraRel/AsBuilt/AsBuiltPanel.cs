/*
 * Hosts the as-built check as a docked user control. The constructor builds the header, the
 * toolbar and the tab pages, then wires the mode selector so that a type change needs
 * confirmation. Save and Open write and read the job as JSON, capped at 20,000,000 characters,
 * through their own dialogs. The host can replace them through the SaveRequested and OpenRequested
 * callbacks. Built-in examples produce complete jobs that LoadJob puts into the panel.
 */
using RenraRel.ControlSurvey;
using RenraRel.Survey;
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
namespace RenraRel.AsBuilt{
public partial class AsBuiltPanel:UserControl{
 /// <summary>
 /// Host callbacks. When SaveRequested or OpenRequested is null, the toolbar buttons fall back to
 /// the panel's own Save and Open.
 /// </summary>
 public Action JobLoaded,SaveRequested,OpenRequested,PlaceRequested;public Action<bool> PickRequested;public Action PickWallsRequested;public bool ProjectMode;public bool IsDirty{get{return dirty;}}public void MarkSaved(){dirty=false;}public void MarkDirty(){dirty=true;}
 /// <summary>
 /// Tabs is brought to the front later so that, as the Fill control, it takes the space left by the
 /// header and toolbar.
 /// </summary>
 public AsBuiltPanel(){Dock=DockStyle.Fill;BackColor=Bg;ForeColor=Ink;Font=new Font("Segoe UI",11F);Padding=new Padding(10);Header=new AsBuiltHeader{Dock=DockStyle.Top,Height=115};Controls.Add(Tabs);Tabs.Dock=DockStyle.Fill;Controls.Add(Header);
var toolbar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=58,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(0,6,0,0)};
Mode.DropDownStyle=ComboBoxStyle.DropDownList;Mode.Items.AddRange(CheckEngine.Modes);Mode.Width=290;Mode.Font=new Font("Segoe UI",13);Mode.BackColor=Card;Mode.ForeColor=Ink;toolbar.Controls.Add(Mode);toolbar.Controls.Add(B("Try an example",()=>LoadSiteExample(Mode.SelectedIndex),155));toolbar.Controls.Add(B("Save check",()=>{if(SaveRequested!=null)SaveRequested();else Save();},115));toolbar.Controls.Add(OpenButton=B("Projects",()=>{if(OpenRequested!=null)OpenRequested();else Open();},110));toolbar.Controls.Add(B("Help",Help,80));Controls.Add(toolbar);toolbar.BringToFront();Tabs.BringToFront();
BuildImport();BuildCheck();BuildResults();
// Puts the combo back to the current mode, under loading, before asking. Declining therefore
// leaves both the combo and the job unchanged. Accepting loads a new job through TryChangeType.
Mode.SelectedIndexChanged+=delegate{if(loading)return;int requested=Mode.SelectedIndex;loading=true;Mode.SelectedIndex=Job.Mode;loading=false;DialogResult answer=MessageBox.Show(this,"Changing check type clears all imported points, walls, assignments and results. Save your current check first if needed. Continue?","Reset check inputs",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);TryChangeType(requested,answer==DialogResult.Yes);};
// The widths array covers toolbar controls 1–4, the four buttons after the Mode combo. dirty is
// cleared last so a new panel counts as unsaved only after a user change.
loading=true;Mode.SelectedIndex=0;loading=false;RefreshData();Resize+=delegate{bool narrow=Width<900;Header.Height=Height<700?85:115;Mode.Width=narrow?230:290;int[]widths=narrow?new[]{130,95,95,65}:new[]{155,105,105,80};for(int i=1;i<toolbar.Controls.Count;i++)toolbar.Controls[i].Width=widths[i-1];};dirty=false;}
 /// <summary>
 /// Any exception from the action is shown as an information message. Throwing ArgumentException is
 /// therefore how actions run from these buttons report bad input.
 /// </summary>
 static Button B(string text,Action action,int width=170){Button b=new Button{Text=text,Width=width,Height=39,BackColor=Card,ForeColor=Ink,FlatStyle=FlatStyle.Flat,Margin=new Padding(4),Cursor=Cursors.Hand};b.FlatAppearance.BorderColor=Color.FromArgb(48,80,96);b.Click+=delegate{try{action();}catch(Exception e){MessageBox.Show(b.FindForm(),e.Message,"As-built check",MessageBoxButtons.OK,MessageBoxIcon.Information);}};return b;}
 TabPage Page(string title){TabPage p=new TabPage(title){BackColor=Bg,Padding=new Padding(10),ForeColor=Ink};Tabs.TabPages.Add(p);return p;}
 /// <summary>
 /// Replace asks only when there are unsaved changes. Open checks the file size before reading and
 /// deserialising, and lastJobFile is updated only after a successful save or load.
 /// </summary>
 void Save(){Pull();using(SaveFileDialog dlg=new SaveFileDialog{Filter="IC as-built job|*.dralarix",FileName=String.IsNullOrEmpty(lastJobFile)?"As-built job.dralarix":Path.GetFileName(lastJobFile)})if(dlg.ShowDialog(this)==DialogResult.OK){File.WriteAllText(dlg.FileName,new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(Job));lastJobFile=dlg.FileName;dirty=false;}}bool Replace(){return!dirty||MessageBox.Show(this,"Replace the current as-built job? Save it first if needed.","Replace job",MessageBoxButtons.YesNo)==DialogResult.Yes;}void Open(){if(!Replace())return;using(OpenFileDialog dlg=new OpenFileDialog{Filter="IC as-built job|*.dralarix"})if(dlg.ShowDialog(this)==DialogResult.OK){if(new FileInfo(dlg.FileName).Length>20000000L)throw new ArgumentException("Job file is too large.");LoadJob(new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=20000000}.Deserialize<CheckJob>(File.ReadAllText(dlg.FileName)));lastJobFile=dlg.FileName;}}
 void Help(){MessageBox.Show(this,"1 Choose the check type. Select design and survey objects from the drawing. Confirm drawing units first; values are stored in metres (rounded to 0.001 m).\r\n2 BOLTS / PILES: IDs may differ. Each survey point is paired with its nearest design centre; IDs may differ. Ambiguous suggestions are left unassigned. Review the links on the plan.\r\n3 LEVELS: compare paired design / survey points, or choose a fixed design datum in metres and select only survey points. Optional design surface: select four or more design points with heights. Review the triangles, exclude openings / gaps, then confirm the surface. Survey IDs do not need to match. Vertical high / low compares levels at the surveyed E/N; perpendicular mode measures to the containing triangle's plane and requires its foot to stay inside that triangle. No extrapolation outside the reviewed surface.\r\n4 WALLS: select drawing lines / straight polylines, or draw / enter wall endpoints. Assign survey points to the correct wall. The direction arrow defines left (+) and right (-).\r\n5 Enter the project tolerance in mm,  review assignments / reference, tick confirmation and Calculate. Select rows to see deviations, or use the site plan tab. Place the results in the drawing and save the check in this DWG.\r\n\r\nDifferent slabs, steps and breaklines need separate surface zones/jobs. Four points cannot describe an opening or a complex surface. Passing an entered tolerance checks the supplied data; it does not independently verify the survey, datum or design.","As-built check — site workflow");}
 /// <summary>
 /// Returns true at once when nothing is unsaved. Otherwise it returns true only if the user agrees
 /// to discard.
 /// </summary>
 public bool CanClose() {return!dirty||MessageBox.Show(this,"As-built check has unsaved inputs. Close without saving?","Unsaved as-built job",MessageBoxButtons.YesNo)==DialogResult.Yes;}
 /// <summary>
 /// Clears dirty after loading, so an untouched example never prompts to save.
 /// </summary>
 public void LoadSiteExample(int mode){if(!Replace())return;LoadJob(SiteExample(mode));Tabs.SelectedIndex=1;dirty=false;}
 /// <summary>
 /// For piles the survey IDs are renamed so they no longer match the design IDs, and pairs come
 /// from suggestion instead. The levels surface is a 10 m square rising 0.1 m eastward. S104 at
 /// E=1012 lies outside it. Every other mode gets two walls meeting at (1010,1000), then suggested
 /// wall matches.
 /// </summary>
 public static CheckJob SiteExample(int mode){CheckJob job=Example(mode);if(mode==CheckMode.Piles){job.Survey[0].Id="S101";job.Survey[1].Id="S102";job.Survey[2].Id="S103";SiteChecks.SuggestBolts(job);}else if(mode==CheckMode.Levels){job.SurfaceMode=1;job.Design=new List<SurveyPoint>{new SurveyPoint{Id="D1",E=1000,N=2000,H=100},new SurveyPoint{Id="D2",E=1010,N=2000,H=100.1},new SurveyPoint{Id="D3",E=1010,N=2010,H=100.1},new SurveyPoint{Id="D4",E=1000,N=2010,H=100}};job.Survey=new List<SurveyPoint>{new SurveyPoint{Id="S101",E=1002,N=2003,H=100.024},new SurveyPoint{Id="S102",E=1007,N=2004,H=100.062},new SurveyPoint{Id="S103",E=1008,N=2006,H=100.080},new SurveyPoint{Id="S104",E=1012,N=2005,H=100.120}};}else{job.Walls.Add(new WallSegment{Id="Wall-A",AE=1000,AN=1000,BE=1010,BN=1000});job.Walls.Add(new WallSegment{Id="Wall-B",AE=1010,AN=1000,BE=1010,BN=1010});SiteChecks.SuggestWalls(job);}return job;}
 /// <summary>
 /// Ticks Confirm while loading is set, so the tick does not invalidate the freshly loaded job.
 /// </summary>
 public void LoadExample(int mode){if(!Replace())return;LoadJob(Example(mode));loading=true;Confirm.Checked=true;loading=false;Tabs.SelectedIndex=1;dirty=false;}
 /// <summary>
 /// Tolerance is 5 mm for levels and 10 mm otherwise.
 /// </summary>
 public static CheckJob Example(int mode){CheckJob j=new CheckJob{Mode=mode,Project="TRAINING EXAMPLE",Drawing="DEMO",Revision="P01",Grid="Synthetic metric grid; sample levels",Engineer="Review user",ToleranceMm=mode==CheckMode.Levels?5:10,LevelPositionMm=20,DesignSource="Built-in example",SurveySource="Built-in example",WallA="A",WallB="B"};
// The wall example runs along N=1000 from E=1000 to 1010, so W04 at E=1012 lies past end B. The
// point example has four design points 5 m apart but only three survey points, so P04 stays
// unmatched. P01 is off by 0.006 m east and 0.008 m north.
if(mode==CheckMode.Walls){j.Design.Add(new SurveyPoint{Id="A",E=1000,N=1000});j.Design.Add(new SurveyPoint{Id="B",E=1010,N=1000});j.Survey.AddRange(new[]{new SurveyPoint{Id="W01",E=1002,N=1000.006},new SurveyPoint{Id="W02",E=1005,N=999.986},new SurveyPoint{Id="W03",E=1008,N=1000.003},new SurveyPoint{Id="W04",E=1012,N=1000.004}});}else {for(int i=0;i<4;i++)j.Design.Add(new SurveyPoint{Id="P0"+(i+1),E=1000+i*5,N=2000,H=100});j.Survey.AddRange(new[]{new SurveyPoint{Id="P01",E=1000.006,N=2000.008,H=100.004},new SurveyPoint{Id="P02",E=1005.012,N=2000.009,H=99.992},new SurveyPoint{Id="P03",E=1010,N=2000,H=100}});}return j;}
}}
