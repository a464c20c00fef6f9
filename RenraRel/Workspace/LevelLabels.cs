/*
 * Declares two classes made only of public fields, with no methods, so every value is set and read
 * by code elsewhere.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Runtime.InteropServices; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Runtime; using Autodesk.AutoCAD.Windows; using WF=System.Windows.Forms; using AcException=Autodesk.AutoCAD.Runtime.Exception; namespace RenraRel.Workspace {
 public class LevelLabel {public ObjectId Id;public string Handle;public string Text;public Point3d Centre;public double Level;public double Rotation;}
 /// <summary>
 /// Level is nullable, so a match may carry no level. No rule here ties Status or Created to the
 /// other fields.
 /// </summary>
 public class LevelMatch {public ObjectId Id,TextId;public string Handle;public string Text,Status;public double? Level;public Point3d TextPoint;public double TextRotation;public List<WPoint> Shape;public bool Created;}
}
