/*
 * Shows a searchable library of tool cards and records which tool the user picked. The group
 * dropdown and the search box both rebuild the card list on every change. Clicking a card's button
 * or its artwork stores that tool's command in Command and closes the form. If the form closes any
 * other way, Command keeps its default of null.
 */
using System; using System.Drawing; using System.Windows.Forms; using System.Linq;
namespace RenraRel.Workspace {
public class Launcher : Form {
 public string Command;
 FlowLayoutPanel cards=new FlowLayoutPanel();
 TextBox search=new TextBox(); DesktopChoice groups=new DesktopChoice();
 public Launcher(int selected){
  // The starting size is clamped to the working area of the screen under the cursor, less 40 by 50
  // pixels, so the window fits on small displays.
  Text="IC Tools 5 | Tool library"; BackColor=Skin.Bg; ForeColor=Skin.Ink; Font=new Font("Segoe UI",11); Size=new Size(980,720); MinimumSize=new Size(640,430); StartPosition=FormStartPosition.CenterParent; var wa=Screen.FromPoint(Cursor.Position).WorkingArea; Size=new Size(Math.Min(Width,wa.Width-40),Math.Min(Height,wa.Height-50));
  Padding=new Padding(20); Label title=new Label{Text="IC Tools  |  Choose your task",Font=new Font("Segoe UI",22,FontStyle.Bold),Dock=DockStyle.Top,Height=56};
  // Index 0 is the added "All tools" entry, so group g sits at index g+1. For example, selected 2
  // shows index 3, and selected -1 shows "All tools".
  FlowLayoutPanel filters=new FlowLayoutPanel{Dock=DockStyle.Top,Height=54}; groups.DropDownStyle=ComboBoxStyle.DropDownList; groups.Width=260; groups.Items.Add("All tools"); groups.Items.AddRange(WorkspaceCommands.Groups); groups.SelectedIndex=selected+1;
  search.Width=360;search.BackColor=Skin.Panel;search.ForeColor=Skin.Ink; filters.Controls.Add(groups); filters.Controls.Add(new Label{Text="Search",AutoSize=true,Margin=new Padding(12,6,4,0)}); var sb=new Panel{Width=360,Height=32,BackColor=Skin.Panel,BorderStyle=BorderStyle.FixedSingle,Padding=new Padding(6,3,6,3),Margin=new Padding(4,3,4,3)};search.BorderStyle=BorderStyle.None;search.Dock=DockStyle.Fill;sb.Controls.Add(search);filters.Controls.Add(sb);
  // Cards is kept at the front so its Fill docking takes only the space left after the title and
  // filters have docked to the top.
  cards.Dock=DockStyle.Fill;cards.AutoScroll=true; Controls.Add(cards); Controls.Add(filters); Controls.Add(title); cards.BringToFront();
  groups.SelectedIndexChanged+=(s,e)=>RefreshCards(); search.TextChanged+=(s,e)=>RefreshCards(); RefreshCards();
 }
 void RefreshCards(){
  // Old cards are disposed before the list is cleared, and layout is suspended so the rebuild lays
  // out once.
  cards.SuspendLayout(); foreach(Control c in cards.Controls.Cast<Control>().ToArray()) c.Dispose(); cards.Controls.Clear();
  string q=search.Text.Trim();
  // The search text is matched as a case-insensitive substring of name, description and command
  // joined by spaces. An empty query matches every tool, and a group index of n keeps tools whose
  // Group is n-1.
  foreach(var t in WorkspaceCommands.Tools.Where(t=>(groups.SelectedIndex==0||t.Group==groups.SelectedIndex-1)&&(t.Name+" "+t.Description+" "+t.Command).IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0)){
   Panel p=new Panel{Width=280,Height=194,Margin=new Padding(6),Padding=new Padding(10),BackColor=Skin.Panel}; DesktopButton b=new DesktopButton{Text=t.Name,Dock=DockStyle.Top,Height=42,ForeColor=Skin.Teal}; ToolArtwork art=new ToolArtwork{IconKey=t.Command,AccessibleName=t.Name+" illustration",Location=new Point(12,65),Size=new Size(106,106),Cursor=Cursors.Hand}; Label l=new Label{Text=t.Description,UseMnemonic=false,Location=new Point(130,68),Size=new Size(134,110),ForeColor=Skin.Muted};
   // Each card captures its own tool t, so both click handlers return that tool's command.
   p.Controls.Add(l);p.Controls.Add(art);p.Controls.Add(b);b.Click+=(s,e)=>{Command=t.Command;Close();};art.Click+=(s,e)=>{Command=t.Command;Close();};cards.Controls.Add(p);
  }cards.ResumeLayout();
 }
}}
