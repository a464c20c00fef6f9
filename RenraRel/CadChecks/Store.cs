namespace RenraRel.CadChecks;
using System.Web.Script.Serialization;
using RenraRel.AsBuilt;
using Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// One check saved in the drawing. AnnotationHandles are the hex handles of the entities placed for
/// it.
/// </summary>
public class StoredCheck { public CheckJob Job; public double MetresPerUnit = 1; public List<string> AnnotationHandles = new(); }
public class DrawingChecks { public List<StoredCheck> Checks = new(); }
/// <summary>
/// The checks live in the drawing itself: JSON in an Xrecord under the named objects dictionary,
/// split into text values of at most 250 characters.
/// </summary>
public static class Store
{
    const string Key = "IC_ASBUILT_CHECKS";
    public static DrawingChecks Read(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(Key)) return new DrawingChecks();
        var record = (Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForRead);
        return new JavaScriptSerializer().Deserialize<DrawingChecks>(string.Concat(record.Data.AsArray().Select(v => Convert.ToString(v.Value))));
    }
    public static void Write(Database db, DrawingChecks checks)
    {
        var json = new JavaScriptSerializer().Serialize(checks);
        var data = new ResultBuffer(); for (int i = 0; i < json.Length; i += 250) data.Add(new TypedValue((int)DxfCode.Text, json.Substring(i, Math.Min(250, json.Length - i))));
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(Key)) ((Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForWrite)).Data = data;
        else { nod.UpgradeOpen(); var record = new Xrecord { Data = data }; nod.SetAt(Key, record); tr.AddNewlyCreatedDBObject(record, true); }
        tr.Commit();
    }
}
