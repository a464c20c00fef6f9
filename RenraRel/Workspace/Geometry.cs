/*
 * Provides plan-view geometry for routes and drainage. Route keeps polyline vertices with
 * cumulative XY chainages. At turns a chainage and offset into a point, Project finds the nearest
 * point on the route, SetOut spaces stakes along it, and WithLevels combines SetOut with level
 * anchors to produce a 3D point string. Geometry holds number validation, level text parsing, pipe
 * fall and cover, triangle interpolation and metre and millimetre formatting. Distances and
 * chainages ignore Z throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RenraRel.Workspace {
 public struct WPoint {
  /// <summary>
  /// The constructor rejects NaN and infinity, but default(WPoint) skips it and gives zeros.
  /// Distance measures in XY only.
  /// </summary>
  public double X,Y,Z; public WPoint(double x,double y,double z=0){X=x;Y=y;Z=z;if(!Geometry.Finite(x)||!Geometry.Finite(y)||!Geometry.Finite(z))throw new ArgumentException("Coordinates must be finite.");}
  public double Distance(WPoint b){double dx=X-b.X,dy=Y-b.Y;return Math.Sqrt(dx*dx+dy*dy);}
  /// <summary>
  /// Performs linear interpolation. For example, t=0.5 between (0,0,0) and (10,0,2) gives (5,0,1).
  /// </summary>
  public static WPoint Mix(WPoint a,WPoint b,double t){return new WPoint(a.X+(b.X-a.X)*t,a.Y+(b.Y-a.Y)*t,a.Z+(b.Z-a.Z)*t);}
 }
 /// <summary>
 /// Offset is positive to the left of the direction of travel, the same sign convention At uses.
 /// </summary>
 public class Projection { public double Station,Offset,Distance; public WPoint Point; public int Segment; }
 public class LevelAnchor { public string Id; public double Station,Level,Offset; }
 public class Stake { public string Id; public double Station,Offset; public WPoint Point; }
 public class Route {
  public readonly List<WPoint> Points; public readonly double[] Stations; public double Length{get{return Stations[Stations.Length-1];}}
  /// <summary>
  /// Rejects routes with fewer than two vertices or any segment shorter than 1e-8 in plan, so every
  /// division by segment length in At and Project is safe.
  /// </summary>
  public Route(IEnumerable<WPoint> points) { Points=points.ToList(); if(Points.Count<2)throw new ArgumentException("Select a line with at least two vertices.");Stations=new double[Points.Count];for(int i=1;i<Points.Count;i++){double d=Points[i].Distance(Points[i-1]);if(d<1e-8)throw new ArgumentException("The route has coincident XY vertices or a vertical segment. Clean it first.");Stations[i]=Stations[i-1]+d;} }
  /// <summary>
  /// Allows 1e-7 of overshoot and then clamps. A chainage exactly on an inner vertex uses the
  /// following segment. Positive offsets go to the left, and Z comes from the centreline. For
  /// example, with vertices (0,0),(10,0),(10,10), At(15,2) uses the second segment and returns
  /// (8,5).
  /// </summary>
  public WPoint At(double station,double offset=0){ if(!Geometry.Finite(station)||!Geometry.Finite(offset)||station<-1e-7||station>Length+1e-7) throw new ArgumentException("Chainage is outside the route.");station=Math.Max(0,Math.Min(Length,station));int i=1;while(i<Stations.Length-1&&Stations[i]<=station+1e-10)i++;WPoint a=Points[i-1],b=Points[i];double d=Stations[i]-Stations[i-1];WPoint p=WPoint.Mix(a,b,(station-Stations[i-1])/d);return new WPoint(p.X-(b.Y-a.Y)/d*offset,p.Y+(b.X-a.X)/d*offset,p.Z); }
  /// <summary>
  /// Clamps the foot of the perpendicular to each segment and keeps the first nearest one. For
  /// example, route (0,0)-(10,0) and p=(4,3) give station 4, distance 3 and offset +3.
  /// </summary>
  public Projection Project(WPoint p){ Projection best=null;for(int i=1;i<Points.Count;i++){WPoint a=Points[i-1],b=Points[i];double dx=b.X-a.X,dy=b.Y-a.Y,len=Stations[i]-Stations[i-1];double t=Math.Max(0,Math.Min(1,((p.X-a.X)*dx+(p.Y-a.Y)*dy)/(len*len)));WPoint h=WPoint.Mix(a,b,t);double dist=p.Distance(h);if(best==null||dist<best.Distance)best=new Projection{Point=h,Station=Stations[i-1]+t*len,Distance=dist,Offset=(dx*(p.Y-h.Y)-dy*(p.X-h.X))/len,Segment=i-1};}return best; }
  /// <summary>
  /// Uses chainages 0, Length and every multiple of spacing below Length, plus vertex chainages if
  /// requested, and drops repeats closer than 1e-7. For example, Length 25 with spacing 10 gives
  /// P001–P004 at 0, 10, 20 and 25. Station is shifted by startChainage but the point is not.
  /// </summary>
  public List<Stake> SetOut(double spacing,double startChainage=0,double offset=0,bool vertices=false){ if(!Geometry.Finite(spacing)||spacing<=0||!Geometry.Finite(startChainage)||!Geometry.Finite(offset))throw new ArgumentException("Enter a positive spacing and finite chainage / offset.");if(Length/spacing>20000)throw new ArgumentException("Choose spacing that produces no more than 20,000 points.");var stations=new List<double>{0,Length};for(int n=1;n*spacing<Length;n++)stations.Add(n*spacing);if(vertices)stations.AddRange(Stations);stations.Sort();var output=new List<Stake>();double last=-1;foreach(double s in stations){if(s-last<1e-7)continue;last=s;output.Add(new Stake{Id="P"+(output.Count+1).ToString("000"),Station=startChainage+s,Offset=offset,Point=At(s,offset)});}return output; }

  /// <summary>
  /// Anchors must sit at both ends and have distinct chainages, and nothing is extrapolated. Each
  /// anchor's level is first reduced by Offset×crossfall/100, so level 10 at offset 2 with a 2.5%
  /// crossfall gives 9.95. Levels are then interpolated linearly onto centreline points at the
  /// SetOut stations, the vertices and the anchors.
  /// </summary>
  public List<WPoint> WithLevels(List<LevelAnchor> input,double spacing,double crossfallPercent) {
   if(input.Count<2)throw new ArgumentException("At least two reviewed level assignments are required.");
   if(!Geometry.Finite(crossfallPercent))throw new ArgumentException("Invalid crossfall.");
   var anchors=input.OrderBy(a=>a.Station).ToList();
   foreach(var a in anchors) if(!Geometry.Finite(a.Station)||!Geometry.Finite(a.Level)||!Geometry.Finite(a.Offset)||a.Station<-1e-7||a.Station>Length+1e-7)throw new ArgumentException("An assignment is outside the route or has an invalid level.");
   if(Math.Abs(anchors[0].Station)>1e-6||Math.Abs(anchors.Last().Station-Length)>1e-6)throw new ArgumentException("Assign a level to both route endpoints. No levels will be extrapolated.");
   for(int i=1;i<anchors.Count;i++) if(anchors[i].Station-anchors[i-1].Station<1e-6)throw new ArgumentException("Two levels have the same chainage. Resolve the duplicate assignment.");
   var stations=new List<double>(); foreach(var p in SetOut(spacing,0,0,true)) stations.Add(p.Station); foreach(var a in anchors) stations.Add(a.Station); stations.Sort();
   var points=new List<WPoint>(); double last=-1;
   // Picks the first anchor at or beyond s, capped at the last, so a station exactly on an anchor
   // takes that anchor's level.
   foreach(double s in stations){ if(s-last<1e-7)continue; last=s; int i=1;while(i<anchors.Count-1&&anchors[i].Station<s)i++;var A=anchors[i-1];var B=anchors[i];double levelA=A.Level-A.Offset*crossfallPercent/100;
    double levelB=B.Level-B.Offset*crossfallPercent/100;double z=levelA+(levelB-levelA)*(s-A.Station)/(B.Station-A.Station);var w=At(s);points.Add(new WPoint(w.X,w.Y,z)); }
   return points;
  }
 }
 public class PipeResult { public double Length,Fall,Gradient; public double? MinimumCover; public string Status; }
 public static class Geometry {
  public static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
  /// <summary>
  /// Uses the invariant culture, so only a point works as the decimal separator. Text such as "NaN"
  /// or "Infinity" is rejected.
  /// </summary>
  public static double Number(string s){double d;if(!double.TryParse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out d)||!Finite(d))throw new ArgumentException("Enter a finite decimal number using a decimal point.");return d;}
  /// <summary>
  /// Removes at most one prefix (RL, LEVEL, CL or IL, in any case), then a ':' or '=' and a
  /// trailing m. For example, "rl: 12.345m" gives 12.345.
  /// </summary>
  public static double ParseLevel(string s){s=(s??"").Trim();foreach(string p in new[]{"RL","LEVEL","CL","IL"})if(s.StartsWith(p,StringComparison.OrdinalIgnoreCase)){s=s.Substring(p.Length).Trim().TrimStart(':','=').Trim();break;}if(s.EndsWith("m",StringComparison.OrdinalIgnoreCase))s=s.Substring(0,s.Length-1).Trim();return Number(s);}
  /// <summary>
  /// Fall is start minus end invert. Gradient is the N in 1 in N, so 50 m with a 0.25 fall gives
  /// 200, and a flat pipe gives infinity. Cover uses the smaller end, less bore plus wall in
  /// metres: cover 10.0, invert 8.5, 300 bore and 50 wall give 1.15.
  /// </summary>
  public static PipeResult Pipe(double length,double startInvert,double endInvert,double diameterMm,double thicknessMm,double? startCoverLevel,double? endCoverLevel) {
   foreach(double v in new[]{length,startInvert,endInvert,diameterMm,thicknessMm}) if(!Finite(v))throw new ArgumentException("Pipe inputs must be finite.");
   if(length<=0||diameterMm<=0||thicknessMm<0)throw new ArgumentException("Pipe length and bore must be positive; wall thickness cannot be negative.");
   if(startCoverLevel.HasValue&&!Finite(startCoverLevel.Value)||endCoverLevel.HasValue&&!Finite(endCoverLevel.Value))throw new ArgumentException("Cover levels must be finite.");
   var r=new PipeResult{Length=length,Fall=startInvert-endInvert};r.Gradient=r.Fall==0?double.PositiveInfinity:length/Math.Abs(r.Fall);
   if(startCoverLevel.HasValue&&endCoverLevel.HasValue)r.MinimumCover=Math.Min(startCoverLevel.Value-startInvert,endCoverLevel.Value-endInvert)-(diameterMm+thicknessMm)/1000.0;
   r.Status=r.Fall<0?"UPHILL":r.Fall==0?"FLAT":"FALL"; if(r.MinimumCover.HasValue&&r.MinimumCover.Value<0)r.Status+=" / EXPOSED CROWN";return r;
  }
  /// <summary>
  /// Uses barycentric coordinates and returns null for a degenerate triangle or a point outside it,
  /// with edges counted as inside. For example, a=(0,0,0), b=(1,0,10), c=(0,1,20) and p=(0.25,0.25)
  /// give 7.5.
  /// </summary>
  public static double? TriangleLevel(WPoint a,WPoint b,WPoint c,WPoint p) { double d=(b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);if(Math.Abs(d)<1e-12)return null;double u=((p.X-a.X)*(c.Y-a.Y)-(p.Y-a.Y)*(c.X-a.X))/d,v=((b.X-a.X)*(p.Y-a.Y)-(b.Y-a.Y)*(p.X-a.X))/d;if(u<-1e-9||v<-1e-9||u+v>1+1e-9)return null;return a.Z+u*(b.Z-a.Z)+v*(c.Z-a.Z); }
  public static string M(double n){return n.ToString("0.000",CultureInfo.InvariantCulture);}
  /// <summary>
  /// Rounds halves away from zero, so 2.5 gives "3" and −2.5 gives "-3".
  /// </summary>
  public static string Mm(double n){return Math.Round(n,0,MidpointRounding.AwayFromZero).ToString("0",CultureInfo.InvariantCulture);}
 }
}
