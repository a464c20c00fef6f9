/*
 * Fits a two-point similarity transformation between global and local site coordinates and
 * converts points both ways with it. Fit derives the rotation-scale terms A and B from the two
 * control baselines and anchors them at the first control pair. Forward and Reverse then reuse
 * those fields, and Number is the shared check that input is finite and within ±1e9.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using Autodesk.AutoCAD.Geometry;
using System.Globalization;

namespace RenraRel.Survey
{
    public struct XY { public double E, N;public XY(double e,double n){E=e;N=n;} }
    public sealed class SiteTransform
    {
        public XY Global1,Local1;
        public double A,B,Scale,GlobalBase,LocalBase,RotationDegrees,SecondControlError;
        public static double Number(string text)
        {
            double v;
            if(!double.TryParse((text??"").Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out v)||double.IsNaN(v)||double.IsInfinity(v)||Math.Abs(v)>1e9)throw new ArgumentException("Enter a finite number using a decimal point, within +/-1,000,000,000.");
            return v;
        }
        public static SiteTransform Fit(XY g1,XY g2,XY l1,XY l2,bool fixedScale)
        {
            // Each coordinate is round-tripped through "R" text so the same finite-and-range rule
            // as Number applies to numeric input.
            foreach(double v in new[]{g1.E,g1.N,g2.E,g2.N,l1.E,l1.N,l2.E,l2.N})Number(v.ToString("R",CultureInfo.InvariantCulture));
            double gx=g2.E-g1.E,gy=g2.N-g1.N,lx=l2.E-l1.E,ly=l2.N-l1.N,gv=gx*gx+gy*gy,lv=lx*lx+ly*ly;
            if(gv<1e-12||lv<1e-12)throw new ArgumentException("The two control points must be distinct in both coordinate systems.");
            var t=new SiteTransform{Global1=g1,Local1=l1,GlobalBase=Math.Sqrt(gv),LocalBase=Math.Sqrt(lv)};
            // A and B are the dot and cross product of the baselines over the squared global
            // length, so Scale is LocalBase/GlobalBase. Example: g1=(0,0), g2=(10,0),
            // l1=(100,100), l2=(100,120) gives A=0, B=2, Scale 2, rotation 90°, and
            // Forward(g2)=(100,120).
            t.A=(lx*gx+ly*gy)/gv;t.B=(ly*gx-lx*gy)/gv;t.Scale=Math.Sqrt(t.A*t.A+t.B*t.B);
            if(fixedScale){t.A/=t.Scale;t.B/=t.Scale;t.Scale=1;}
            t.RotationDegrees=Math.Atan2(t.B,t.A)*180/Math.PI;
            // With free scale both pairs fit exactly, so this is near zero; with fixedScale it
            // equals |LocalBase−GlobalBase|.
            var c=t.Forward(g2);t.SecondControlError=Math.Sqrt(Math.Pow(c.E-l2.E,2)+Math.Pow(c.N-l2.N,2));return t;
        }
        void ValidatePoint(XY p)
        {
            foreach(double v in new[]{p.E,p.N,Global1.E,Global1.N,Local1.E,Local1.N})Number(v.ToString("R",CultureInfo.InvariantCulture));
            double d=A*A+B*B;
            if(double.IsNaN(d)||double.IsInfinity(d)||d<=0)throw new ArgumentException("Fit a valid coordinate transformation first.");
        }
        public XY Forward(XY p)
        {
            ValidatePoint(p);
            double dx=p.E-Global1.E,dy=p.N-Global1.N;
            return new XY(Local1.E+A*dx-B*dy,Local1.N+B*dx+A*dy);
        }
        public XY Reverse(XY p)
        {
            ValidatePoint(p);
            double dx=p.E-Local1.E,dy=p.N-Local1.N,d=A*A+B*B;
            return new XY(Global1.E+(A*dx+B*dy)/d,Global1.N+(-B*dx+A*dy)/d);
        }
    }
    public class SurveyPoint
    {
        public string Id,Code;public double E,N;public double? H;public SurveyPoint(){}
    }
}
