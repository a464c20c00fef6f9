/*
 * Checks as-built survey points against the design in two ways: heights against a triangulated
 * design surface, and plan offsets against wall lines. A minimal ASCII DXF reader supplies the
 * wall lines. Validate normalises a CheckJob and is called first by SuggestBolts, SuggestWalls and
 * Calculate. The two Suggest methods refill the job's match tables and reset Confirmed. Calculate
 * then either rebuilds the surface through Surface or reads WallMatches, producing one CheckRow
 * per survey point plus pass, fail and unchecked totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RenraRel.Terrain;
using RenraRel.Survey;

namespace RenraRel.AsBuilt {
 public static class SiteChecks {
  /// <summary>
  /// Throws ArgumentException on the first problem; otherwise it replaces null collections in
  /// place, so later code can iterate Walls, WallMatches and ExcludedFaces without null checks.
  /// </summary>
  public static void Validate(CheckJob j) {
   if(j.SurfaceMode<0||j.SurfaceMode>3) throw new ArgumentException("Unknown surface check method.");
   CheckEngine.Finite(j.DesignDatum,"Design datum");
   if(j.Walls==null) j.Walls=new List<WallSegment>();
   if(j.WallMatches==null) j.WallMatches=new Dictionary<string,string>();
   if(j.ExcludedFaces==null) j.ExcludedFaces=new List<string>();
   CheckEngine.Finite(j.SearchMm,"Search radius"); if(j.SearchMm<=0||j.SearchMm>100000) throw new ArgumentException("Search radius must be greater than zero and at most 100,000 mm.");
   // Case-insensitive so that it agrees with the wall dictionary in Calculate, whose ToDictionary
   // would fail on IDs differing only in case.
   HashSet<string> ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(WallSegment w in j.Walls){
    // "(not assigned)" is reserved and rejected as an ID.
    if(w==null||string.IsNullOrWhiteSpace(w.Id)||w.Id.Length>70||w.Id=="(not assigned)"||w.Id.IndexOfAny(new[]{'\r','\n','\0'})>=0||!ids.Add(w.Id)) throw new ArgumentException("Each wall needs a unique ID of at most 70 characters, without line breaks.");
    foreach(double n in new double[]{w.AE,w.AN,w.BE,w.BN}) CheckEngine.Finite(n,"Wall coordinate");
    // Along and Offset divide by Length, so this bound also keeps them clear of division by zero;
    // the message treats 0.001 coordinate units as 1 mm.
    if(w.Length<0.001) throw new ArgumentException("Wall "+w.Id+" is shorter than 1 mm.");
   }
  }
  static string V(Vertex v){return CheckEngine.F(v.X)+","+CheckEngine.F(v.Y)+","+CheckEngine.F(v.Z);}
  public static List<DesignTriangle> Surface(CheckJob j) {
   if(j.Design.Count<4) throw new ArgumentException("Import at least four design points with heights to build the surface.");
   // Positions are compared by the round-trip ("R") text of E and N, so only exactly equal
   // coordinates count as duplicates.
   var posIds=new HashSet<string>(); foreach(SurveyPoint p in j.Design){if(!p.H.HasValue) throw new ArgumentException("Design point "+p.Id+" needs a height."); if(!posIds.Add(p.E.ToString("R",CultureInfo.InvariantCulture)+"/"+p.N.ToString("R",CultureInfo.InvariantCulture))) throw new ArgumentException("Duplicate design position: "+p.Id+". Use one design height per position.");}
   // Triangulation errors are rethrown as ArgumentException, the type used for every other input
   // problem here.
   List<Facet> faces; try{ faces=Triangulate.Build(j.Design.Select(p=>new Vertex(p.E,p.N,p.H.Value)));}catch(System.IO.InvalidDataException e){throw new ArgumentException(e.Message);}
   // The key joins the three sorted vertex strings, so it does not depend on vertex order. Sorting
   // by key gives stable triangle numbers, which Calculate takes from positions in this list.
   return faces.Select(f=>{string[] parts={V(f.A),V(f.B),V(f.C)}; Array.Sort(parts,StringComparer.Ordinal); string key=string.Join("|",parts); return new DesignTriangle{Key=key,Face=f,Excluded=j.ExcludedFaces.Contains(key)};}).OrderBy(t=>t.Key,StringComparer.Ordinal).ToList();
  }
  public static bool Inside(Facet f,double e,double n) {
   // eps grows with the triangle (1e-10 of twice the area, never below 1e-10), and the bounding
   // box gets 1e-8 slack. Points on an edge therefore count as inside and can hit two neighbouring
   // faces.
   var v=new Vertex(e,n,0); double eps=Math.Max(1e-10,f.TwiceArea*1e-10);
   return e>=f.Left-1e-8&&e<=f.Right+1e-8&&n>=f.Bottom-1e-8&&n<=f.Top+1e-8&&Vertex.Cross(f.A,f.B,v)>=-eps&&Vertex.Cross(f.B,f.C,v)>=-eps&&Vertex.Cross(f.C,f.A,v)>=-eps;
  }
  /// <summary>
  /// Horizontal distance only, scaled by 1000 into the millimetres of SearchMm.
  /// </summary>
  public static double Distance(SurveyPoint a,SurveyPoint b){ return Math.Sqrt((a.E-b.E)*(a.E-b.E)+(a.N-b.N)*(a.N-b.N))*1000.0;}
  public static void SuggestBolts(CheckJob j) {
   Validate(j); j.Matches.Clear();
   // Every design point starts unmatched, shown as an empty string.
   foreach(SurveyPoint d in j.Design) j.Matches[d.Id]="";
   var used=new Dictionary<string,List<SurveyPoint>>(StringComparer.OrdinalIgnoreCase);
   foreach(SurveyPoint s in j.Survey) {
    var c=j.Design.Select(d=>new {P=d,D=Distance(d,s)}).OrderBy(a=>a.D).ToList();
    // A near tie between the two closest design points, or no design point within the search
    // radius, leaves the survey point unmatched.
    if(c.Count==0||c[0].D>j.SearchMm) continue; if(c.Count>1&&Math.Abs(c[1].D-c[0].D)<1e-6) continue;
    string k=c[0].P.Id; if(!used.ContainsKey(k)) used[k]=new List<SurveyPoint>(); used[k].Add(s);
   }
   // A design point claimed by two or more survey points stays unmatched; two shots 3 mm and 4 mm
   // from the same point both leave it blank.
   foreach(KeyValuePair<string,List<SurveyPoint>> p in used) if(p.Value.Count==1) j.Matches[p.Key]=p.Value[0].Id;
   j.Confirmed=false;
  }
  /// <summary>
  /// Position of the point's projection along the wall in coordinate units: 0 is A and Length is B.
  /// </summary>
  public static double Along(WallSegment w,SurveyPoint p){return((p.E-w.AE)*(w.BE-w.AE)+(p.N-w.AN)*(w.BN-w.AN))/w.Length;}
  /// <summary>
  /// Signed perpendicular distance in mm, positive to the left of A→B. Example: A=(0,0), B=(10,0),
  /// P=(5,0.02) gives Along 5 and Offset (10×0.02−0×5)/10×1000=20 mm.
  /// </summary>
  public static double Offset(WallSegment w,SurveyPoint p){return((w.BE-w.AE)*(p.N-w.AN)-(w.BN-w.AN)*(p.E-w.AE))/w.Length*1000.0;}
  public static void SuggestWalls(CheckJob j) {
   Validate(j); j.WallMatches.Clear();
   foreach(SurveyPoint p in j.Survey) {
    // Only walls whose span covers the projected point and whose offset is within the search
    // radius qualify; a tie within 1e-6 mm assigns nothing.
    var c=j.Walls.Where(w=>Along(w,p)>=-1e-8&&Along(w,p)<=w.Length+1e-8).Select(w=>new{W=w,D=Math.Abs(Offset(w,p))}).Where(w=>w.D<=j.SearchMm).OrderBy(w=>w.D).ToList();
    j.WallMatches[p.Id]=c.Count>0&&!(c.Count>1&&Math.Abs(c[1].D-c[0].D)<=1e-6)?c[0].W.Id:"";
   }
   j.Confirmed=false;
  }
  static void State(CheckRow r,int status,string note){r.Status=status;r.State=status==CheckStatus.Pass?"Within tolerance":status==CheckStatus.Fail?"Outside tolerance":"Not checked";r.Note=note;}
  public static CheckResult Calculate(CheckJob j) {
   Validate(j); var r=new CheckResult();
   // Any Mode other than Levels is run as a wall check.
   if(j.Mode==CheckMode.Levels) {
    if(!j.SurfaceReviewed) throw new ArgumentException("Review the design surface first: check triangles and exclude openings or unsupported areas.");
    // The surface is rebuilt on each call, and all keeps the excluded triangles so that triangle
    // numbers match the review list.
    var all=Surface(j); var surface=all.Where(t=>!t.Excluded).ToList(); if(surface.Count==0) throw new ArgumentException("The design surface has no included triangles.");
    foreach(SurveyPoint s in j.Survey) {
     var row=new CheckRow{Id="Surface",SurveyId=s.Id,Measured=s};
     // A point on a shared edge can hit several triangles; hits[0] is the first of them in key
     // order.
     var hits=surface.Where(t=>Inside(t.Face,s.E,s.N)).ToList(); if(hits.Count==0) State(row,CheckStatus.NotChecked,"Outside the reviewed surface or inside an excluded area");
     else if(!s.H.HasValue) State(row,CheckStatus.NotChecked,"Measured height is missing");
     else {var hit=hits[0]; var face=hit.Face; int no=all.IndexOf(hit)+1; double design=face.Height(new Vertex(s.E,s.N,0)); row.ReferenceGeometry=hit.Key;row.Reference="Triangle "+no;row.Id=row.Reference; row.Design=new SurveyPoint{Id=row.Reference,E=s.E,N=s.N,H=design}; row.LevelMm=(s.H.Value-design)*1000;
      // Plane normal n=(-p,-q,1): signed normal distance=(z-design z)/sqrt(1+p^2+q^2).
      double p=((face.B.Z-face.A.Z)*(face.C.Y-face.A.Y)-(face.C.Z-face.A.Z)*(face.B.Y-face.A.Y))/face.TwiceArea;
      // p and q are the face's slopes dz/dE and dz/dN, taken from the plane through A, B and C.
      double q=((face.B.X-face.A.X)*(face.C.Z-face.A.Z)-(face.C.X-face.A.X)*(face.B.Z-face.A.Z))/face.TwiceArea;
      // The foot of the normal lies vertical/m² along (p,q) in plan. Example: p=0.75, q=0 and
      // vertical 0.010 give m=1.25, a normal distance of 8 mm, and a foot 0.0048 east of the
      // point.
      double m=Math.Sqrt(1+p*p+q*q); double vertical=s.H.Value-design; double pe=s.E+p*vertical/(m*m), pn=s.N+q*vertical/(m*m);
      // Compares the one-unit height steps of each hit face with p and q; a slope differing by
      // more than 1e-8 marks the normal as ambiguous.
      bool ambiguous=hits.Any(other=>Math.Abs(other.Face.Height(new Vertex(s.E+1,s.N,0))-other.Face.Height(new Vertex(s.E,s.N,0))-p)>1e-8 || Math.Abs(other.Face.Height(new Vertex(s.E,s.N+1,0))-other.Face.Height(new Vertex(s.E,s.N,0))-q)>1e-8);
      if(j.SurfaceMode==2&&ambiguous) State(row,CheckStatus.NotChecked,"On a triangle edge with differing slopes; normal is ambiguous. Use vertical level check.");
      else if(j.SurfaceMode==2&&!Inside(face,pe,pn)) State(row,CheckStatus.NotChecked,"Normal projection leaves the containing triangle; use vertical check or review adjacent face");
      else {row.NormalMm=Inside(face,pe,pn)?vertical/m*1000:null; double value=j.SurfaceMode==2?row.NormalMm.Value:row.LevelMm.Value; State(row,Math.Abs(value)<=j.ToleranceMm+1e-7?CheckStatus.Pass:CheckStatus.Fail,(j.SurfaceMode==2?"Surface normal":"Vertical level")+": "+(value>0?"high":value<0?"low":"on design")+" / "+row.Reference);}}
     r.Rows.Add(row);
    }
   } else {
    // Case-insensitive, so an assignment written in another case still resolves.
    var by=j.Walls.ToDictionary(w=>w.Id,StringComparer.OrdinalIgnoreCase);
    foreach(SurveyPoint s in j.Survey) {
     var row=new CheckRow{Id="Wall",SurveyId=s.Id,Measured=s};
     string id;
     WallSegment w;
     if(!j.WallMatches.TryGetValue(s.Id,out id)||string.IsNullOrEmpty(id)) {State(row,CheckStatus.NotChecked,"No wall assigned; review the plan and assign a wall"); r.Rows.Add(row);continue;}
     // An assignment that names no existing wall stops the whole calculation instead of producing
     // a row.
     if(!by.TryGetValue(id,out w)) throw new ArgumentException("Assigned wall is missing: "+id);
     // Design is the foot of the perpendicular on the wall line, interpolated from A by
     // along/Length.
     double along=Along(w,s),off=Offset(w,s); row.ReferenceGeometry="A="+CheckEngine.F(w.AE)+","+CheckEngine.F(w.AN)+"; B="+CheckEngine.F(w.BE)+","+CheckEngine.F(w.BN); row.Id=w.Id;row.Reference=w.Id+" / "+w.Layer;row.Chainage=along;row.OffsetMm=off;row.Design=new SurveyPoint{Id=w.Id,E=w.AE+along*(w.BE-w.AE)/w.Length,N=w.AN+along*(w.BN-w.AN)/w.Length};
     // WallMatches is not checked against the wall's span, so points projecting beyond A or B are
     // caught here with the same 1e-8 slack used in SuggestWalls.
     if(along<-1e-8||along>w.Length+1e-8) State(row,CheckStatus.NotChecked,"Beyond endpoints of "+w.Id+"; no extrapolated acceptance");
     else State(row,Math.Abs(off)<=j.ToleranceMm+1e-7?CheckStatus.Pass:CheckStatus.Fail,w.Id+": "+(off>0?"left":off<0?"right":"on line")+" looking A to B");
     r.Rows.Add(row);
    }
   }
   foreach(CheckRow row in r.Rows) {if(row.Status==CheckStatus.Pass)r.Within++;else if(row.Status==CheckStatus.Fail)r.Outside++;else r.Unchecked++;}
   return r;
  }
 }
 /// <summary>
 /// Units holds the raw $INSUNITS header value, or 0 when it is absent or unparsable.
 /// </summary>
 public class WallDxfResult {public int Units; public int Skipped; public string Note; public List<WallSegment> Walls=new List<WallSegment>();}
 public static class WallDxf {
  class Entity {
   public string Type; public List<KeyValuePair<int,string>> G=new List<KeyValuePair<int,string>>();
   /// <summary>
   /// Returns the first group with this code; when there is none, Find gives a default pair whose
   /// null Value falls back.
   /// </summary>
   public string S(int code,string fallback=""){return G.Find(x=>x.Key==code).Value ?? fallback;}
   public double N(int code,double fallback=0){string s=S(code,"");return s==""?fallback:RenraRel.Survey.SiteTransform.Number(s);}
   public double Required(int code){if(S(code,"")=="") throw new ArgumentException("DXF "+Type+" is missing coordinate "+code);return N(code);}
  }
  /// <summary>
  /// scale multiplies every DXF coordinate before rounding.
  /// </summary>
  public static WallDxfResult Read(string text,double scale) {
   if(text.Length>20000000||text.StartsWith("AutoCAD Binary")) throw new ArgumentException("Use an ASCII DXF smaller than 20 MB.");
   if(scale<=0||double.IsNaN(scale)||double.IsInfinity(scale)) throw new ArgumentException("Choose valid DXF units.");
   var entities=new List<Entity>(); Entity cur=null;
   // Reads code/value line pairs. A code 0 starts a new entity typed by its value, and groups
   // before the first code 0 are dropped. A missing value line or a non-integer code rejects the
   // file.
   using(var reader=new StringReader(text)){string codeLine,valueLine;int code;while((codeLine=reader.ReadLine())!=null){valueLine=reader.ReadLine();if(valueLine==null||!int.TryParse(codeLine.Trim(),out code)) throw new ArgumentException("Invalid ASCII DXF group pair.");if(code==0){cur=new Entity{Type=valueLine.Trim().ToUpperInvariant()};entities.Add(cur);}else if(cur!=null)cur.G.Add(new KeyValuePair<int,string>(code,valueLine.Trim()));}}
   if(entities.Count==0||entities[entities.Count-1].Type!="EOF") throw new ArgumentException("DXF is incomplete: missing EOF record.");
   // id counts every generated segment, including degenerate ones that are later skipped, so IDs
   // can have gaps.
   var res=new WallDxfResult(); string section=""; int id=0;
   Action<Entity,double,double,double,double,int> add=(en,ae,an,be,bn,part)=>{
    // IDs take the form W001-handle-part, using group 5 as the handle. Coordinates are rounded to
    // 0.001 away from zero, so 12345.6 with scale 0.001 gives 12.346.
    var wall=new WallSegment{Id="W"+(++id).ToString("000")+"-"+en.S(5,"entity")+(part>0?"-"+part:""),Layer=en.S(8,"0"),AE=Math.Round(ae*scale,3,MidpointRounding.AwayFromZero),AN=Math.Round(an*scale,3,MidpointRounding.AwayFromZero),BE=Math.Round(be*scale,3,MidpointRounding.AwayFromZero),BN=Math.Round(bn*scale,3,MidpointRounding.AwayFromZero)};
    foreach(double v in new[]{wall.AE,wall.AN,wall.BE,wall.BN}) CheckEngine.Finite(v,"DXF coordinate");
    if(wall.Length<0.001) res.Skipped++; else res.Walls.Add(wall);
   };
   for(int i=0;i<entities.Count;i++){
    cur=entities[i];
    // In HEADER, the group after "$INSUNITS" holds its value.
    if(cur.Type=="SECTION"){section=cur.S(2);if(section=="HEADER")for(int a=0;a<cur.G.Count-1;a++) if(cur.G[a].Key==9&&cur.G[a].Value=="$INSUNITS") int.TryParse(cur.G[a+1].Value,out res.Units);continue;}
    if(cur.Type=="ENDSEC"){section="";continue;}
    // VERTEX and SEQEND are consumed by their POLYLINE. Group 67 non-zero, or a 410 layout other
    // than Model, marks paper space.
    if(section!="ENTITIES"||cur.Type=="SEQEND"||cur.Type=="VERTEX"||cur.N(67)!=0||(cur.S(410)!=""&&!cur.S(410).Equals("Model",StringComparison.OrdinalIgnoreCase))) continue;
    if(cur.Type=="LINE"){add(cur,cur.Required(10),cur.Required(20),cur.Required(11),cur.Required(21),0);}
    else if(cur.Type=="LWPOLYLINE"||cur.Type=="POLYLINE"){
     // An extrusion direction other than (0,0,1) puts the polyline in a tilted plane, so it is
     // skipped.
     var v=new List<double[]>();bool non=Math.Abs(cur.N(210))>1e-12||Math.Abs(cur.N(220))>1e-12||Math.Abs(cur.N(230,1)-1)>1e-12;int flag=(int)cur.N(70);
     // POLYLINE flag bits 2, 4, 16, 32 and 64 (together 118) mark fitted curves and mesh forms.
     if(cur.Type=="POLYLINE"&&(flag&118)!=0) non=true;
     // Each 10 group starts a vertex that its following 20 and 42 (bulge) groups fill in; a vertex
     // without a 20 keeps NaN.
     if(cur.Type=="LWPOLYLINE"){double[] pending=null;foreach(var g in cur.G){if(g.Key==10){pending=new double[]{RenraRel.Survey.SiteTransform.Number(g.Value),Double.NaN,0};v.Add(pending);}else if(g.Key==20&&pending!=null)pending[1]=RenraRel.Survey.SiteTransform.Number(g.Value);else if(g.Key==42&&pending!=null)pending[2]=RenraRel.Survey.SiteTransform.Number(g.Value);}}
     else { while(i+1<entities.Count&&entities[i+1].Type=="VERTEX"){var vx=entities[++i];v.Add(new[]{vx.Required(10),vx.Required(20),vx.N(42)});} }
     // A missing N or any non-zero bulge, which is an arc segment, skips the whole polyline.
     if(v.Any(p=>Double.IsNaN(p[1])||Math.Abs(p[2])>1e-12)) non=true;
     if(non||v.Count<2){res.Skipped++;continue;}
     // Closed polylines (flag bit 1) add a segment from the last vertex back to the first: four
     // vertices give parts 1 to 4, the last via (3+1)%4=0.
     int n=v.Count-1+((flag&1)==1?1:0);for(int k=0;k<n;k++){var a=v[k];var b=v[(k+1)%v.Count];add(cur,a[0],a[1],b[0],b[1],k+1);}
    } else res.Skipped++;
    // Checked after each entity, so one long polyline can push the count past 5,000 before this
    // throws.
    if(res.Walls.Count>5000) throw new ArgumentException("DXF contains more than 5,000 wall segments. Export only the required layers.");
   }
   res.Note="Model-space straight LINE / POLYLINE segments only. "+res.Skipped+" unsupported or degenerate entities skipped. Curves, blocks and non-planar OCS polylines must be converted before import.";
   return res;
  }
 }
}
