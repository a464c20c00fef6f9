namespace RenraRel.CadChecks;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

public class Commands
{
    /// <summary>
    /// Asks the licence service whether this computer holds an IC Tools licence. A refusal is said
    /// once on the active drawing's command line.
    /// </summary>
    public static bool Licensed()
    {
        if (Licensing.LicenceService.IsLicensed("IC Tools", Environment.MachineName)) return true;
        AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nThe IC Tools licence could not be confirmed on this computer.");
        return false;
    }
    /// <summary>
    /// The as-built hub for this drawing, behind the licence check. Any exception from building or
    /// showing the window becomes an alert, and the window is disposed after it closes.
    /// </summary>
    [CommandMethod("DRALARIXHUB")]
    public void Hub()
    {
        var doc = AcApp.DocumentManager.MdiActiveDocument; if (doc == null) return;
        try { if (!Licensed()) return; using var window = new CheckWindow(doc); Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(window); }
        catch (System.Exception ex) { AcApp.ShowAlertDialog(ex.Message); }
    }
}
