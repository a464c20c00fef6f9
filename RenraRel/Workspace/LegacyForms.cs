/*
 * Exposes a Lisp function that reads a form description written as an S-expression string and
 * shows it as a modal window. The window returns the user's input to Lisp as another S-expression
 * string. The window builds grouped inputs from field lists, a read-only log, an optional
 * selectable register and one button per action. Each action button runs Submit, which validates
 * and serialises every field, stores the reply in Response and closes the window. If input is bad,
 * the window stays open.
 */
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.Runtime; using System; using System.Drawing; using System.Windows.Forms; using System.Linq; using System.Collections.Generic; using System.Globalization;
using AcApp=Autodesk.AutoCAD.ApplicationServices.Application; using CoreApp=Autodesk.AutoCAD.ApplicationServices.Core.Application; using Exception=System.Exception;
namespace RenraRel.Workspace {
/// <summary>
/// Only the first Lisp argument is read. Any failure while parsing or showing is written to the
/// command line and returns null, which Lisp receives as nil.
/// </summary>
public class LegacyForms { [LispFunction("ic-managed-form")] public string Show(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args){ try{var model=SExpression.List(SExpression.Parse(Convert.ToString(args.AsArray()[0].Value)!));using(var form=new LegacyWindow(model)){AcApp.ShowModalDialog(form);return form.Response;}}catch(Exception ex){CoreApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nIC Tools window: "+ex.Message);return null;} }}
public class LegacyWindow : Form {
 /// <summary>
 /// Response keeps its "(nil nil nil)" default when the window closes without a submit, for example
 /// through Close or Esc. Initial holds each input's starting text, keyed by field name.
 /// </summary>
 List<object> fields;Dictionary<string,string> initial=new Dictionary<string,string>();Dictionary<string,Control> inputs=new Dictionary<string,Control>(); ListBox register=new ListBox(); public string Response="(nil nil nil)";
 public LegacyWindow(List<object> model){ Text=SExpression.Text(model[0])+" | IC Tools";Font=new Font("Segoe UI",10);BackColor=Skin.Bg;ForeColor=Skin.Ink;Size=new Size(1120,760);MinimumSize=new Size(730,480);StartPosition=FormStartPosition.CenterParent;AutoScaleMode=AutoScaleMode.Dpi;var wa=Screen.FromPoint(Cursor.Position).WorkingArea;Size=new Size(Math.Min(Width,wa.Width-40),Math.Min(Height,wa.Height-50));
  // Model positions used here: 0 title, 1 subtitle, 2 fields, 3 actions, 4 log lines, 5 register
  // items, 7 the double-click action name.
  Padding=new Padding(16); fields=SExpression.List(model[2]); Label t=new Label{Text=SExpression.Text(model[0]),Font=new Font("Segoe UI",21,FontStyle.Bold),Dock=DockStyle.Top,Height=48};Label sub=new Label{Text=SExpression.Text(model[1]),ForeColor=Skin.Muted,Dock=DockStyle.Top,Height=46}; 
  var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=100,AutoScroll=true}; var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,51));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,49));
  var form=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};var side=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};side.RowStyles.Add(new RowStyle(SizeType.Percent,50));side.RowStyles.Add(new RowStyle(SizeType.Percent,50));
  TextBox log=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,BackColor=Skin.Panel,ForeColor=Skin.Ink,Font=new Font("Consolas",10),Text=string.Join(Environment.NewLine,SExpression.List(model[4]).Select(SExpression.Text))};
  register.Dock=DockStyle.Fill;register.BackColor=Skin.Panel;register.ForeColor=Skin.Ink;register.Font=new Font("Consolas",10);register.HorizontalScrollbar=true;foreach(object o in SExpression.List(model[5]))register.Items.Add(SExpression.Text(o));
  // With no register items, the log takes the whole side column.
  side.Controls.Add(log,0,0);side.Controls.Add(register,0,1); if(register.Items.Count==0){side.RowStyles[0].Height=100;side.RowStyles[1].Height=0;} string last="";
  // Fields are lists of name, label, kind, value, keyword options, hint and group. A heading is
  // added whenever the group differs from the previous field's group, so a group that is split up
  // gets a heading for each run.
  foreach(object o in fields){List<object> f=SExpression.List(o);string name=SExpression.Text(f[0]),label=SExpression.Text(f[1]),kind=SExpression.Text(f[2]).ToUpperInvariant(),group=SExpression.Text(f[6]);if(last!=group){last=group;form.Controls.Add(new Label{Text=last.ToUpperInvariant(),ForeColor=Skin.Teal,Height=30,Width=460,Padding=new Padding(0,7,0,0)});}
   // YN is unchecked only for nil or false, so any other value checks it. An out-of-range KW index
   // falls back to 0. A REAL double is shown with 0 decimals when the label contains "mm",
   // otherwise 3: 12.3456 shows as "12" or "12.346".
   var row=new Panel{Width=470,Height=76,Margin=new Padding(0,2,8,2)};row.Controls.Add(new Label{Text=label,Location=new Point(0,2),Size=new Size(222,30)});Control input; if(kind=="COLOR") input=new ColourButton{Index=Convert.ToInt32(f[3]??256)}; else if(kind=="YN") input=new CheckBox{Checked=f[3]!=null&&(!(f[3] is bool)||(bool)f[3]),AutoSize=true,Text="Enabled"}; else if(kind=="KW"){var c=new DesktopChoice{DropDownStyle=ComboBoxStyle.DropDownList};foreach(object it in SExpression.List(f[4]))c.Items.Add(SExpression.Text(it));int sel=(int)Convert.ToDouble(f[3]??0);c.SelectedIndex=sel>=0&&sel<c.Items.Count?sel:0;input=c;} else input=new TextBox{Text=SExpression.Text(f[3]),BackColor=Skin.Panel,ForeColor=Skin.Ink}; if(kind=="REAL"&&f[3] is double) input.Text=((double)f[3]).ToString(label.IndexOf("mm",StringComparison.OrdinalIgnoreCase)>=0?"0":"0.000",CultureInfo.InvariantCulture);
   // The shown text is recorded so Submit can return the exact incoming number when the user has
   // not edited it. Without this, 12.3456 would come back as 12.346.
   initial[name]=input.Text;input.Location=new Point(228,0);input.Width=230;row.Controls.Add(input);inputs[name]=input;row.Controls.Add(new Label{Text=kind=="COLOR"?"Click the swatch to choose a colour.":SExpression.Text(f[5]),ForeColor=Skin.Muted,Location=new Point(0,34),Size=new Size(458,40)});form.Controls.Add(row);
  }
  // Index copies n, so each button submits its own action position. Actions whose second item is
  // MAIN get the teal fill.
  var cmds=SExpression.List(model[3]); for(int n=0;n<cmds.Count;n++){int index=n;var action=SExpression.List(cmds[n]);var b=new DesktopButton{Text=SExpression.Text(action[0]),Width=165,Height=38,Margin=new Padding(4),BackColor=SExpression.Text(action[1]).Equals("MAIN",StringComparison.OrdinalIgnoreCase)?Color.FromArgb(0,122,126):Skin.Panel};b.Click+=(s,e)=>Submit(index);actions.Controls.Add(b);}
  // Setting Close as the CancelButton makes Esc close the window with the default Response.
  var close=new DesktopButton{Text="Close",Width=100,Height=38,Margin=new Padding(4)};close.Click+=(s,e)=>Close();actions.Controls.Add(close);CancelButton=close;
  // Double-clicking the register submits the action whose name equals model item 7. Nothing is
  // wired when no action has that name.
  string dbl=SExpression.Text(model[7]);int di=cmds.FindIndex(a=>SExpression.Text(SExpression.List(a)[0])==dbl);if(di>=0)register.DoubleClick+=(s,e)=>Submit(di);
  body.Controls.Add(form,0,0);body.Controls.Add(side,1,0);Controls.Add(body);Controls.Add(actions);Controls.Add(sub);Controls.Add(t);body.BringToFront();
 }
 void Submit(int index){try{var values=new List<string>();foreach(object o in fields){var f=SExpression.List(o);string k=SExpression.Text(f[0]),kind=SExpression.Text(f[2]).ToUpperInvariant();Control c=inputs[k];string value;
  // Unchanged numbers return the value sent in, and edited ones are parsed by Geometry.Number. INT
  // must be whole and fit in 32 bits. "R" keeps the double round-trippable, and a whole REAL gets
  // ".0" so it reads back as a real. Other kinds come back quoted.
  if(kind=="YN")value=((CheckBox)c).Checked?"T":"nil";else if(kind=="KW")value=((ComboBox)c).SelectedIndex.ToString(CultureInfo.InvariantCulture);else if(kind=="COLOR")value=((ColourButton)c).Index.ToString(CultureInfo.InvariantCulture);else if(kind=="INT"||kind=="REAL"){double n=c.Text==initial[k]&&f[3] is double?(double)f[3]:Geometry.Number(c.Text);if((kind=="INT"||kind=="COLOR")&&(n!=Math.Truncate(n)||n<-2147483648||n>2147483647))throw new ArgumentException(SExpression.Text(f[1])+" needs a whole number.");if(kind=="COLOR"&&(n<0||n>256))throw new ArgumentException("ACI colour must be between 0 and 256.");value=n.ToString("R",CultureInfo.InvariantCulture);if(kind=="REAL"&&value.IndexOfAny(new[]{'.','E'})<0)value+=".0";}else value=SExpression.Quote(c.Text);values.Add("("+SExpression.Quote(k)+" "+value+")");}
  // The reply is "(action ((name value) ...) register)", for example (1 (("A" T) ("W" 2.5)) "3").
  // The register index is sent as quoted text, or nil when nothing is selected. A thrown
  // validation error shows its message and skips Close.
  Response="("+index+" ("+string.Join(" ",values)+") "+(register.SelectedIndex<0?"nil":SExpression.Quote(register.SelectedIndex.ToString(CultureInfo.InvariantCulture)))+")";Close();}catch(Exception e){MessageBox.Show(this,e.Message,"Check input",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
}}
