using System.Drawing;
using System.Windows.Forms;

namespace RenraRel.Workspace {
 /// <summary>
 /// The dark palette every Workspace window reads; it is AsBuiltPanel's, with Panel its Card and
 /// Line the border colour of its buttons.
 /// </summary>
 public static class Skin { public static readonly Color Bg=Color.FromArgb(10,29,43),Panel=Color.FromArgb(20,46,60),Ink=Color.FromArgb(235,243,245),Muted=Color.FromArgb(160,184,197),Teal=Color.FromArgb(65,210,198),Line=Color.FromArgb(48,80,96); }
 public class DesktopButton:Button { public DesktopButton(){UseMnemonic=false;FlatStyle=FlatStyle.Flat;BackColor=Skin.Panel;ForeColor=Skin.Ink;FlatAppearance.BorderColor=Skin.Line;Cursor=Cursors.Hand;} }
 public class DesktopChoice:ComboBox { public DesktopChoice(){FlatStyle=FlatStyle.Flat;BackColor=Skin.Panel;ForeColor=Skin.Ink;} }
 public class DesktopTabs:TabControl { public DesktopTabs(){BackColor=Skin.Bg;ForeColor=Skin.Ink;} }
 public static class Theme {
  /// <summary>
  /// Light backgrounds become the skin's (inputs, buttons and grids Panel, the rest Bg) and grey or
  /// black text becomes Ink. Coloured accents, such as teal headings and the navy banner, are kept.
  /// </summary>
  public static void Apply(Form form){Paint(form);}
  static void Paint(Control c){bool field=c is TextBoxBase||c is ComboBox||c is UpDownBase||c is ButtonBase||c is ListBox||c is DataGridView;if(c.BackColor.GetBrightness()>.8f)c.BackColor=field?Skin.Panel:Skin.Bg;if(c.ForeColor.GetBrightness()<.5f&&c.ForeColor.GetSaturation()<.75f)c.ForeColor=Skin.Ink;
   if(c is ButtonBase b&&b.FlatStyle==FlatStyle.Flat)b.FlatAppearance.BorderColor=Skin.Line;
   if(c is DataGridView g){g.BackgroundColor=Skin.Panel;g.GridColor=Skin.Line;g.DefaultCellStyle.BackColor=Skin.Bg;g.DefaultCellStyle.ForeColor=Skin.Ink;g.ColumnHeadersDefaultCellStyle.BackColor=Skin.Panel;g.ColumnHeadersDefaultCellStyle.ForeColor=Skin.Teal;}
   foreach(Control child in c.Controls)Paint(child);}
 }
}
namespace RenraRel.ControlSurvey {
 public class SurveyTabs:TabControl { public SurveyTabs(){BackColor=RenraRel.Workspace.Skin.Bg;ForeColor=RenraRel.Workspace.Skin.Ink;} }
 public class FieldCheck:CheckBox { public FieldCheck(){BackColor=RenraRel.Workspace.Skin.Panel;ForeColor=RenraRel.Workspace.Skin.Ink;} }
}
