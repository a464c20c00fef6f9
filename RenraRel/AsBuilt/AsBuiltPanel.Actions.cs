/*
 * Keeps the panel's check job in step with its controls and grids. Pull copies the control values
 * into Job, and it runs first in every action that reads Job. The actions then change points,
 * walls, matches or results. They finish by calling InvalidateResult, RefreshData or
 * RefreshMatches so the grids show the new state. The loading flag is set while the code fills
 * controls, which stops InvalidateResult from throwing away results. The dirty flag records
 * unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenraRel.Survey;
namespace RenraRel.AsBuilt{partial class AsBuiltPanel{
 /// <summary>
 /// Does nothing while loading is set, so filling grids or combos in code never discards a result.
 /// Otherwise it drops the result, marks the job dirty and greys out the export buttons until
 /// Calculate runs again. The null checks allow this to run before those controls exist.
 /// </summary>
 public void InvalidateResult(){if(loading)return;Result=null;dirty=true;if(csv!=null)csv.Enabled=pdf.Enabled=placeButton.Enabled=false;if(ResultGrid!=null)ResultGrid.Rows.Clear();if(Diagram!=null){Diagram.Row=null;Diagram.Invalidate();}ResultPlan.Result=null;ResultPlan.Job=null;ResultPlan.Triangles=null;ResultPlan.SelectedPoint="";ResultPlan.Invalidate();if(overview!=null)overview.Text="Inputs changed — calculate to refresh results.";}
 /// <summary>
 /// Rejects an empty list and copies each point with a trimmed ID and coordinates rounded away from
 /// zero to 0.001, so 12.3455 becomes 12.346. Replacing design points also clears surface review,
 /// excluded faces, walls and wall matches, because all of these depend on the design set.
 /// Replacing survey points clears only wall matches. Either way, point matches and the
 /// confirmation tick are cleared.
 /// </summary>
 public void SetPoints(bool design,List<SurveyPoint> points,string source){CheckEngine.ValidatePoints(points);if(points.Count==0)throw new ArgumentException("No points in file.");List<SurveyPoint> clean=new List<SurveyPoint>();foreach(SurveyPoint p in points)clean.Add(new SurveyPoint{Id=p.Id.Trim(),E=Math.Round(p.E,3,MidpointRounding.AwayFromZero),N=Math.Round(p.N,3,MidpointRounding.AwayFromZero),H=p.H.HasValue?Math.Round(p.H.Value,3,MidpointRounding.AwayFromZero):null,Code=p.Code});if(design){Job.Design=clean;Job.DesignSource=source;Job.SurfaceReviewed=false;Job.ExcludedFaces.Clear();Job.Walls.Clear();Job.WallMatches.Clear();}else{Job.Survey=clean;Job.SurveySource=source;Job.WallMatches.Clear();}Job.Matches.Clear();Confirm.Checked=false;InvalidateResult();RefreshData();}
 /// <summary>
 /// Only forwards the request to the host's PickRequested handler, and does nothing when no handler
 /// is attached.
 /// </summary>
 void Import(bool design){if(PickRequested!=null)PickRequested(design);}
 /// <summary>
 /// Restores the saved WallA/WallB choices. When a saved ID is not in the list, SelectedIndex stays
 /// -1 and the code falls back to the first point for A and the second for B. With only one point,
 /// B also takes index 0.
 /// </summary>
 void RefreshData(){loading=true;try{DesignGrid.Rows.Clear();SurveyGrid.Rows.Clear();foreach(SurveyPoint p in Job.Design)DesignGrid.Rows.Add(p.Id,CheckEngine.F(p.E),CheckEngine.F(p.N),p.H.HasValue?CheckEngine.F(p.H.Value):"—");foreach(SurveyPoint p in Job.Survey)SurveyGrid.Rows.Add(p.Id,CheckEngine.F(p.E),CheckEngine.F(p.N),p.H.HasValue?CheckEngine.F(p.H.Value):"—");WallA.Items.Clear();WallB.Items.Clear();foreach(SurveyPoint p in Job.Design){WallA.Items.Add(p.Id);WallB.Items.Add(p.Id);}if(WallA.Items.Count>0){WallA.SelectedItem=Job.WallA;if(WallA.SelectedIndex<0)WallA.SelectedIndex=0;WallB.SelectedItem=Job.WallB;if(WallB.SelectedIndex<0)WallB.SelectedIndex=Math.Min(1,WallB.Items.Count-1);}counts.Text=Job.Design.Count+" design points   •   "+Job.Survey.Count+" measured points";}finally{loading=false;}RefreshMode();}
 /// <summary>
 /// Saves and restores the previous loading value instead of clearing it, so a call made while
 /// already loading keeps that state. Wall mode lists one row per survey point and blanks an
 /// assignment whose wall no longer exists. Point mode lists one row per design point and uses the
 /// explicit match, or else a survey point with the same ID in any letter case. For example, design
 /// "p01" with survey "P01" and no entry shows "P01 … same ID". A match whose survey ID has gone
 /// shows as not assigned.
 /// </summary>
 void RefreshMatches(){bool wasLoading=loading;loading=true;try{var choices=(DataGridViewComboBoxColumn)MatchGrid.Columns[1];MatchGrid.Rows.Clear();choices.Items.Clear();choices.Items.Add("(not assigned)");bool wallMode=Job.Mode==CheckMode.Walls&&Job.Walls.Count>0;MatchGrid.Columns[0].HeaderText=wallMode?"Survey point":"Design point";MatchGrid.Columns[1].HeaderText=wallMode?"Design wall":"Survey point";MatchGrid.Columns[2].HeaderText=wallMode?"Assignment":"Plan separation / assignment";if(wallMode){foreach(WallSegment wall in Job.Walls)choices.Items.Add(wall.Id);foreach(SurveyPoint survey in Job.Survey){string value;if(!Job.WallMatches.TryGetValue(survey.Id,out value)||!Job.Walls.Exists(delegate(WallSegment w){return w.Id==value;}))value="";MatchGrid.Rows.Add(survey.Id,value==""?"(not assigned)":value,value==""?"Needs assignment":"Review on plan");}}else{Dictionary<string,string> ids=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(SurveyPoint s in Job.Survey){choices.Items.Add(s.Id);ids[s.Id]=s.Id;}foreach(SurveyPoint d in Job.Design){string m;bool wasAssigned=Job.Matches.TryGetValue(d.Id,out m);if(!wasAssigned)m=ids.ContainsKey(d.Id)?ids[d.Id]:"";if(!string.IsNullOrEmpty(m)&&!ids.ContainsKey(m))m="";SurveyPoint c=Job.Survey.Find(delegate(SurveyPoint q){return string.Equals(q.Id,m,StringComparison.OrdinalIgnoreCase);});MatchGrid.Rows.Add(d.Id,string.IsNullOrEmpty(m)?"(not assigned)":ids[m],c==null?"Needs assignment":CheckEngine.F(SiteChecks.Distance(d,c))+" mm / "+(wasAssigned?"assigned":"same ID"));}}}finally{loading=wasLoading;}}
 /// <summary>
 /// Pull comes first so the suggestion uses the current mode and search radius. The reference
 /// review then opens so the new links are checked.
 /// </summary>
 void Suggest(){Pull();if(Job.Mode==CheckMode.Walls)SiteChecks.SuggestWalls(Job);else SiteChecks.SuggestBolts(Job);Confirm.Checked=false;InvalidateResult();RefreshMatches();ReviewReference();}
 /// <summary>
 /// Fixed datum levels (SurfaceMode 3) have no reference geometry to review, so only the datum is
 /// shown. Closing the review unticks Confirm, because the reference may have changed.
 /// </summary>
 void ReviewReference(){Pull();if(Job.Mode==CheckMode.Levels&&Job.SurfaceMode==3){MessageBox.Show(this,"Design datum: "+CheckEngine.F(Job.DesignDatum)+" m. All survey points are compared vertically with this level.");return;}if(Job.Design.Count==0&&Job.Walls.Count==0)throw new ArgumentException("Import design points or define wall lines first.");using(ReferenceReview review=new ReferenceReview(Job))review.ShowDialog(this);Confirm.Checked=false;InvalidateResult();RefreshMode();}
 /// <summary>
 /// Rebuilds the design set as two height-less endpoints per wall, so wall "W1" gives "W1:A" and
 /// "W1:B". Point matches and wall matches are cleared because their IDs no longer apply.
 /// </summary>
 public void SetWalls(List<WallSegment>walls,string source){if(walls.Count==0)throw new ArgumentException("Define at least one wall.");Job.Walls=walls;Job.WallMatches.Clear();Job.DesignSource=source;Job.Design=new List<SurveyPoint>();foreach(WallSegment w in walls){Job.Design.Add(new SurveyPoint{Id=w.Id+":A",E=w.AE,N=w.AN});Job.Design.Add(new SurveyPoint{Id=w.Id+":B",E=w.BE,N=w.BN});}Job.Matches.Clear();Confirm.Checked=false;InvalidateResult();RefreshData();}
 /// <summary>
 /// The size check runs before File.ReadAllText, so a file over 20,000,000 bytes is never read into
 /// memory.
 /// </summary>
 void ImportWallDxf(){using(OpenFileDialog dlg=new OpenFileDialog{Filter="DXF drawing|*.dxf"})if(dlg.ShowDialog(this)==DialogResult.OK){if(new FileInfo(dlg.FileName).Length>20000000L)throw new ArgumentException("DXF must be smaller than 20 MB.");using(WallDxfDialog reviewed=new WallDxfDialog(File.ReadAllText(dlg.FileName)))if(reviewed.ShowDialog(this)==DialogResult.OK)SetWalls(reviewed.Walls,dlg.FileName);}}
 void EditWalls(){using(WallEditor editor=new WallEditor(Job))if(editor.ShowDialog(this)==DialogResult.OK)SetWalls(editor.Walls,"Manually defined / edited walls");}
 /// <summary>
 /// Unlike Suggest, this opens no review dialog. Outside wall mode it suggests pairs only for Piles
 /// or when SurfaceMode is 0. In other cases the existing matches stay.
 /// </summary>
 public void AutoAssign(){Pull();if(Job.Mode==CheckMode.Walls)SiteChecks.SuggestWalls(Job);else if(Job.Mode==CheckMode.Piles||Job.SurfaceMode==0)SiteChecks.SuggestBolts(Job);Confirm.Checked=false;InvalidateResult();RefreshMatches();}
 /// <summary>
 /// The Meta boxes are read in the order project, drawing, revision, grid, engineer, the same order
 /// LoadJob writes them.
 /// </summary>
 void Pull(){Job.Mode=Mode.SelectedIndex;Job.SurfaceMode=SurfaceMethod.SelectedIndex;Job.SearchMm=(double)SearchRadius.Value;Job.Project=Meta[0].Text.Trim();Job.Drawing=Meta[1].Text.Trim();Job.Revision=Meta[2].Text.Trim();Job.Grid=Meta[3].Text.Trim();Job.Engineer=Meta[4].Text.Trim();Job.ToleranceMm=(double)Tolerance.Value;Job.LevelPositionMm=(double)PositionLimit.Value;Job.WallA=Convert.ToString(WallA.SelectedItem);Job.WallB=Convert.ToString(WallB.SelectedItem);Job.Confirmed=Confirm.Checked;}
 /// <summary>
 /// Returns the panel's live Job object after syncing it, so later edits through the panel show in
 /// the returned reference.
 /// </summary>
 public CheckJob CaptureJob(){Pull();return Job;}
 /// <summary>
 /// Validates before touching any state, so a bad job leaves the current one in place. Tolerances
 /// are clamped to 0–100000 before they are assigned, since NumericUpDown.Value throws outside its
 /// limits. Confirmation and surface review are reset, so a loaded job must be reviewed again.
 /// dirty is cleared after InvalidateResult because that call sets it.
 /// </summary>
 public void LoadJob(CheckJob job){CheckEngine.ValidateJob(job);loading=true;try{Job=job;Mode.SelectedIndex=Job.Mode;SurfaceMethod.SelectedIndex=Job.SurfaceMode;SearchRadius.Value=(decimal)Job.SearchMm;Meta[0].Text=Job.Project;Meta[1].Text=Job.Drawing;Meta[2].Text=Job.Revision;Meta[3].Text=Job.Grid;Meta[4].Text=Job.Engineer;Tolerance.Value=(decimal)Math.Max(0,Math.Min(100000,Job.ToleranceMm));PositionLimit.Value=(decimal)Math.Max(0,Math.Min(100000,Job.LevelPositionMm));Confirm.Checked=false;Job.Confirmed=false;Job.SurfaceReviewed=false;}finally{loading=false;}RefreshData();InvalidateResult();dirty=false;Tabs.SelectedIndex=0;if(JobLoaded!=null)JobLoaded();}
 /// <summary>
 /// The status cell is teal when within, salmon when outside and gold otherwise. Column 9 (normal)
 /// shows only for perpendicular levels, SurfaceMode 2. Of columns 2–7, Piles shows 2–4, Levels
 /// shows 5 plus 4 when SurfaceMode is 0, and every other mode shows 6 and 7. Triangles are built
 /// only for SurfaceMode 1 or 2.
 /// </summary>
 public void Calculate(){Pull();Result=CheckEngine.Calculate(Job);ResultGrid.Rows.Clear();foreach(CheckRow r in Result.Rows){int i=ResultGrid.Rows.Add(r.Id,r.SurveyId,CheckEngine.M(r.EastMm),CheckEngine.M(r.NorthMm),r.PlanMm.HasValue?CheckEngine.F(r.PlanMm.Value):"—",CheckEngine.M(r.LevelMm),CheckEngine.M(r.OffsetMm),r.Chainage.HasValue?CheckEngine.F(r.Chainage.Value):"—",r.State,CheckEngine.M(r.NormalMm));ResultGrid.Rows[i].Cells[8].Style.ForeColor=r.Status==CheckRow.Result.Within?Teal:r.Status==CheckRow.Result.Outside?Color.Salmon:Color.Gold;}ResultGrid.Columns[9].Visible=Job.Mode==CheckMode.Levels&&Job.SurfaceMode==2;for(int c=2;c<8;c++)ResultGrid.Columns[c].Visible=Job.Mode==CheckMode.Piles?(c>=2&&c<=4):(Job.Mode==CheckMode.Levels?(c==5||(c==4&&Job.SurfaceMode==0)):(c==6||c==7));overview.Text=Result.Within+" within tolerance   •   "+Result.Outside+" outside tolerance   •   "+Result.Unchecked+" not checked";csv.Enabled=pdf.Enabled=placeButton.Enabled=true;ResultPlan.Job=Job;ResultPlan.Result=Result;ResultPlan.Triangles=Job.Mode==CheckMode.Levels&&Job.SurfaceMode>0&&Job.SurfaceMode<3?SiteChecks.Surface(Job):null;ResultPlan.Fit();Diagram.Job=Job;Diagram.Row=Result.Rows.Count>0?Result.Rows[0]:null;selection.Text=Diagram.Row==null?"":Diagram.Row.Note;Diagram.Invalidate();Tabs.SelectedIndex=2;dirty=true;}
 /// <summary>
 /// Returns false without changes when the user declined or the mode is unchanged. The new job
 /// keeps only project, engineer and grid. dirty is set again because LoadJob clears it.
 /// </summary>
 public bool TryChangeType(int mode, bool confirmed){if(!confirmed||mode==Job.Mode)return false;Pull();LoadJob(new CheckJob{Mode=mode,SurfaceMode=1,Project=Job.Project,Engineer=Job.Engineer,Grid=Job.Grid,CheckName=CheckEngine.Modes[mode]});dirty=true;return true;}
 /// <summary>
 /// Path of the last saved or opened job, which Save uses as the default file name.
 /// </summary>
 string lastJobFile="";
}}
