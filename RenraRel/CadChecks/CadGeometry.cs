namespace RenraRel.CadChecks;
using RenraRel.AsBuilt;
using RenraRel.Survey;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

public static class CadSelection
{
    /// <summary>Design or survey points: POINT, CIRCLE or block INSERT objects. Null when cancelled.</summary>
    public static ObjectId[]? SelectPoints(Editor editor, bool design, bool single = false)
    {
        var r = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelect " + (design ? "design" : "survey") + " POINT, CIRCLE or block objects: ", SingleOnly = single, SinglePickInSpace = single }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,CIRCLE,INSERT") }));
        return r.Status == PromptStatus.OK ? r.Value.GetObjectIds() : null;
    }
}
/// <summary>
/// Reads check input from drawing entities. scale is metres per drawing unit, so with 0.001 a
/// coordinate of 12345 units reads as 12.345 m.
/// </summary>
public static class CadGeometry
{
    /// <summary>
    /// A POINT's position, a CIRCLE's centre or a block's insertion point. The Id is the block's first
    /// non-empty attribute text, otherwise the entity's handle.
    /// </summary>
    public static SurveyPoint ReadPoint(Entity entity, Transaction tr, double scale)
    {
        var at = entity switch { DBPoint p => p.Position, Circle c => c.Center, BlockReference b => b.Position, _ => throw new ArgumentException("Select POINT, CIRCLE or block INSERT objects for design and survey points.") };
        var id = entity is BlockReference block ? block.AttributeCollection.Cast<ObjectId>().Select(a => ((AttributeReference)tr.GetObject(a, OpenMode.ForRead)).TextString?.Trim()).FirstOrDefault(t => !string.IsNullOrEmpty(t)) : null;
        return new SurveyPoint { Id = id ?? entity.Handle.ToString(), E = at.X * scale, N = at.Y * scale, H = at.Z * scale };
    }
    /// <summary>
    /// One wall for a LINE; one for each straight segment of a lightweight polyline, its closing
    /// segment included, with "-k" added to the handle for segment k (from 1). Coordinates are
    /// scaled and rounded to 3 decimals, as WallDxf does.
    /// </summary>
    public static List<WallSegment> ReadWalls(Entity entity, double scale)
    {
        var walls = new List<WallSegment>();
        Action<Autodesk.AutoCAD.Geometry.Point3d, Autodesk.AutoCAD.Geometry.Point3d, string> add = (a, b, id) => walls.Add(new WallSegment { Id = id, Layer = entity.Layer, AE = R(a.X * scale), AN = R(a.Y * scale), BE = R(b.X * scale), BN = R(b.Y * scale) });
        if (entity is Line line) add(line.StartPoint, line.EndPoint, entity.Handle.ToString());
        else if (entity is Polyline pl)
        {
            int n = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
            for (int k = 0; k < n; k++) { if (Math.Abs(pl.GetBulgeAt(k)) > 1e-12) throw new ArgumentException("Polyline " + entity.Handle + " has an arc segment. Walls must be straight."); add(pl.GetPoint3dAt(k), pl.GetPoint3dAt((k + 1) % pl.NumberOfVertices), entity.Handle + "-" + (k + 1)); }
        }
        else throw new ArgumentException("Select design wall LINE or straight lightweight POLYLINE objects.");
        return walls;
    }
    static double R(double v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
}
