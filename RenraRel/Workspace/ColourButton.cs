/*
 * Draws a flat button that shows a swatch from the AutoCAD Color Index and a short label. Clicking
 * it opens ColourPalette as a modal dialog and takes the palette's Selected value when the user
 * confirms. Index 0 stands for ByBlock and 256 for ByLayer, and both are drawn as a grey hatched
 * swatch.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RenraRel.Workspace {
 public class ColourButton: Button {
  int index=256;
  /// <summary>
  /// Accepts 0 to 256 inclusive. Any other value throws and keeps the old index. A valid value also
  /// updates the accessible name and repaints the button.
  /// </summary>
  public int Index { get { return index; } set { if(value<0||value>256) throw new ArgumentOutOfRangeException("value"); index=value; AccessibleName=value==0?"ByBlock colour":value==256?"ByLayer colour":"Selected colour; click to change"; Invalidate(); } }
  public ColourButton() { Height=32; FlatStyle=FlatStyle.Flat; BackColor=Skin.Panel; ForeColor=Skin.Ink; Cursor=Cursors.Hand; SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint,true); }
  internal static Color Swatch(int i) { using(var c=Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci,(short)i)) { return c.ColorValue; } }
  internal static void DrawSwatch(Graphics g,Rectangle r,int i) {
   // Only 1 to 255 are real colours here, so 0 (ByBlock) and 256 (ByLayer) are drawn as the
   // hatched placeholder.
   if(i>0 && i<256) using(var b=new SolidBrush(Swatch(i))) g.FillRectangle(b,r);
   else {
    using(var b=new SolidBrush(Color.FromArgb(120,140,150))) g.FillRectangle(b,r);
    using(var b=new HatchBrush(HatchStyle.ForwardDiagonal,Skin.Ink,Skin.Panel)) g.FillRectangle(b,r);
   }
   using(var p=new Pen(Skin.Muted)) g.DrawRectangle(p,r);
  }
  protected override void OnPaint(PaintEventArgs e) {
   e.Graphics.Clear(BackColor);
   using(var p=new Pen(Focused?Skin.Teal:Skin.Line)) e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);
   DrawSwatch(e.Graphics,new Rectangle(8,6,44,Height-13),Index);
   TextRenderer.DrawText(e.Graphics,Index==0?"ByBlock · choose…":Index==256?"ByLayer · choose…":"Choose colour…",Font,new Rectangle(62,0,Width-65,Height),ForeColor,TextFormatFlags.VerticalCenter|TextFormatFlags.Left);
  }
  /// <summary>
  /// Index changes only on OK, so Cancel or closing the dialog leaves the old value.
  /// </summary>
  protected override void OnClick(EventArgs e) { base.OnClick(e); using(var f=new ColourPalette(Index)) if(f.ShowDialog(FindForm())==DialogResult.OK) Index=f.Selected; }
 }
}
