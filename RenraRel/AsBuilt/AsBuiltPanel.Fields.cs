/*
 * Holds the panel's shared colour palette, its control and state fields, and two factories for
 * styled controls. Grid builds the read-only tables used for design, survey, match and result
 * data. The loading and dirty flags here are what the action methods use to suppress invalidation
 * and to track unsaved changes.
 */
using RenraRel.ControlSurvey;
using System.Drawing;
using System.Windows.Forms;
namespace RenraRel.AsBuilt{partial class AsBuiltPanel{
 public static Color Bg=Color.FromArgb(10,29,43),Card=Color.FromArgb(20,46,60),Ink=Color.FromArgb(235,243,245),Teal=Color.FromArgb(65,210,198),Muted=Color.FromArgb(160,184,197);
 /// <summary>
 /// A new job starts with SurfaceMode 1, the same value TryChangeType uses for a fresh job.
 /// </summary>
 public CheckJob Job=new CheckJob{SurfaceMode=1};public SurveyTabs Tabs=new SurveyTabs();public Control Header,MetadataPanel;public Button OpenButton;public CheckResult Result;public DataGridView DesignGrid,SurveyGrid,MatchGrid,ResultGrid;public AsBuiltDiagram Diagram=new AsBuiltDiagram();
 /// <summary>
 /// loading suppresses invalidation while code fills controls. dirty marks unsaved changes and is
 /// read through IsDirty.
 /// </summary>
 Panel surfaceOptions;Button dxfButton,importButton,manualButton,referenceButton,suggestButton;public ComboBox SurfaceMethod=new ComboBox();public NumericUpDown SearchRadius=new NumericUpDown();public ReferencePlan ResultPlan=new ReferencePlan(),SetupPlan=new ReferencePlan();Label hint,counts,overview,selection,matchHint;Panel wallControls;public ComboBox Mode=new ComboBox(),WallA=new ComboBox(),WallB=new ComboBox();public NumericUpDown Tolerance=new NumericUpDown(),PositionLimit=new NumericUpDown();public CheckBox Confirm=new FieldCheck();public TextBox[] Meta=new TextBox[5];Button csv,pdf,placeButton;bool loading,dirty;
 /// <summary>
 /// Each column is added with its header text as its name. Sorting is turned off so row order stays
 /// as the code adds rows.
 /// </summary>
 public static DataGridView Grid(params string[] names){DataGridView g=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Bg,ForeColor=Ink,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,EnableHeadersVisualStyles=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,BorderStyle=BorderStyle.None,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Color.FromArgb(37,65,79),ColumnHeadersHeight=43};g.DefaultCellStyle.BackColor=Card;g.DefaultCellStyle.ForeColor=Ink;g.DefaultCellStyle.SelectionBackColor=Color.FromArgb(24,87,96);g.DefaultCellStyle.Padding=new Padding(6,3,6,3);g.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(15,38,52);
 g.ColumnHeadersDefaultCellStyle.BackColor=Bg;g.ColumnHeadersDefaultCellStyle.ForeColor=Teal;g.RowTemplate.Height=33;foreach(string n in names){g.Columns.Add(n,n);g.Columns[g.Columns.Count-1].SortMode=DataGridViewColumnSortMode.NotSortable;}return g;}
 /// <summary>
 /// Builds a muted caption docked to the top, 44 pixels tall unless a height is given.
 /// </summary>
 Label TextLabel(string t,int h=44){return new Label{Text=t,Dock=DockStyle.Top,Height=h,ForeColor=Muted,Padding=new Padding(4,7,4,3)};}
}}
