/*
 * Builds a modal colour picker in which the grid, the disabled preview button and the ByLayer and
 * ByBlock buttons all feed one Selected value. The caller reads Selected after ShowDialog returns
 * OK, which happens through Use colour or Enter. The grid reports mouse clicks and arrow keys
 * through its Chosen event. The ByLayer and ByBlock buttons go through Select instead, which also
 * writes the value back into the grid and repaints it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RenraRel.Workspace {
 public class ColourPalette: Form {
  readonly ColourGrid grid; readonly ColourButton preview;
  public int Selected { get; private set; }
  public ColourPalette(int selected) {
   Selected=selected;
   Text="Choose a colour | IC Tools"; BackColor=Skin.Bg;ForeColor=Skin.Ink;Font=new Font("Segoe UI",10f);ClientSize=new Size(430,590);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
   Controls.Add(new Label{Text="Choose a colour",Font=new Font("Segoe UI",17f,FontStyle.Bold),Bounds=new Rectangle(16,12,395,36)});
   // The handler uses preview, which is assigned on the next line. This works because the handler
   // only runs on user input after construction. If the starting value is 0 or 256, no grid cell
   // is outlined.
   grid=new ColourGrid{Bounds=new Rectangle(20,58,390,442),Selected=selected}; grid.Chosen+=i=>{Selected=i;preview.Index=i;};Controls.Add(grid);
   // It is disabled, so it only shows the current choice and cannot open a nested palette.
   preview=new ColourButton{Index=selected,Bounds=new Rectangle(20,510,180,32),Enabled=false};Controls.Add(preview);
   var layer=new Button{Text="▧  ByLayer",Bounds=new Rectangle(210,510,200,32),BackColor=Skin.Panel,ForeColor=Skin.Ink,FlatStyle=FlatStyle.Flat};
   var block=new Button{Text="▧  ByBlock",Bounds=new Rectangle(210,548,200,32),BackColor=Skin.Panel,ForeColor=Skin.Ink,FlatStyle=FlatStyle.Flat};
   layer.Click+=(s,e)=>Select(256);block.Click+=(s,e)=>Select(0);Controls.Add(layer);Controls.Add(block);
   var use=new Button{Text="Use colour",Bounds=new Rectangle(20,548,100,32),BackColor=Skin.Panel,ForeColor=Skin.Teal,FlatStyle=FlatStyle.Flat};use.Click+=(s,e)=>{DialogResult=DialogResult.OK;Close();};Controls.Add(use);AcceptButton=use;
   var cancel=new Button{Text="Cancel",Bounds=new Rectangle(125,548,75,32),DialogResult=DialogResult.Cancel,BackColor=Skin.Panel,ForeColor=Skin.Ink,FlatStyle=FlatStyle.Flat};Controls.Add(cancel);CancelButton=cancel;
  }
  /// <summary>
  /// Grid.Selected is a plain field, so the explicit Invalidate is needed to move or clear the
  /// outline. With 0 or 256, no cell is highlighted because the grid paints only 1 to 255.
  /// </summary>
  void Select(int i){Selected=i;grid.Selected=i;grid.Invalidate();preview.Index=i;}
 }

 // Grid of all 255 ACI colours with keyboard navigation and accessible selection.
 public class ColourGrid: Control {
  /// <summary>
  /// Assigning Selected directly does not repaint the grid. Chosen fires only from Choose, so it
  /// does not fire on such an assignment.
  /// </summary>
  public int Selected=1; public event Action<int> Chosen;
  public ColourGrid() { DoubleBuffered=true;TabStop=true;SetStyle(ControlStyles.Selectable,true);AccessibleName="Colour swatches; use arrow keys to choose"; }
  protected override void OnPaint(PaintEventArgs e) {
   // Cells are 26 px square in 15 columns, so 255 colours fill exactly 17 rows (390×442). For
   // example, index 16 falls in column 0, row 1, at (0,26).
   e.Graphics.Clear(Skin.Bg);for(int i=1;i<=255;i++){int x=((i-1)%15)*26,y=((i-1)/15)*26;ColourButton.DrawSwatch(e.Graphics,new Rectangle(x+3,y+3,20,20),i);
    if(i==Selected){using(var p=new Pen(Skin.Ink,2))e.Graphics.DrawRectangle(p,x+1,y+1,24,24);using(var p=new Pen(Color.Black))e.Graphics.DrawRectangle(p,x+4,y+4,18,18);}}
  }
  /// <summary>
  /// Reverses the paint layout. A click at (30,5) gives row 0, column 1, which is index 2.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e);Focus(); if(e.X>=0&&e.X<390&&e.Y>=0&&e.Y<442) Choose((e.Y/26)*15+(e.X/26)+1); }
  void Choose(int i) { if(i<1||i>255) return;Selected=i;Invalidate();if(Chosen!=null) Chosen(i); }
  /// <summary>
  /// Returning true makes the arrow keys reach OnKeyDown instead of being used to move focus
  /// between controls.
  /// </summary>
  protected override bool IsInputKey(Keys k) { switch(k) { case Keys.Left:case Keys.Right:case Keys.Up:case Keys.Down: return true;} return base.IsInputKey(k); }
  protected override void OnKeyDown(KeyEventArgs e) {
   // Left and Right step by one and carry across row ends. Up and Down move by a row of 15. The
   // result is clamped to 1..255, so Down from 250 gives 265, which becomes 255. A Selected of 0
   // or 256 starts from 1.
   int i=Selected>=1&&Selected<=255?Selected:1; if(e.KeyCode==Keys.Left)i-=1; else if(e.KeyCode==Keys.Right)i+=1; else if(e.KeyCode==Keys.Up)i-=15; else if(e.KeyCode==Keys.Down)i+=15; else { base.OnKeyDown(e); return; } Choose(Math.Max(1,Math.Min(255,i))); e.Handled=true;
  }
 }
}
