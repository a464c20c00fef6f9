/*
 * Checks each selected survey point's height against one fixed design datum, adding one row per
 * point to the result and counting rows as within tolerance, outside it or not checked.
 */
using System;
using RenraRel.Survey;

namespace RenraRel.AsBuilt;

public static class DatumChecks
{
    public static CheckResult Calculate(CheckJob j)
    {
        if (j.Survey.Count == 0) throw new ArgumentException("Select survey points first.");
        var r = new CheckResult();
        foreach (var s in j.Survey)
        {
            // The design point copies the measured easting and northing, so the row differs only
            // in height.
            var row = new CheckRow { Id = "Datum", SurveyId = s.Id, Measured = s, Design = new SurveyPoint { Id = "Datum", E = s.E, N = s.N, H = j.DesignDatum }, Reference = "Fixed design datum", ReferenceGeometry = CheckEngine.F(j.DesignDatum) + " m" };
            // Example: height 10.004 against datum 10.000 gives 4 mm, which passes a 5 mm
            // tolerance. The tiny margin keeps a difference exactly at tolerance from failing
            // through floating-point rounding.
            if (s.H != null) { row.LevelMm = (s.H.Value - j.DesignDatum) * 1000; row.Status = Math.Abs(row.LevelMm.Value) <= j.ToleranceMm + .0000001 ? CheckStatus.Pass : CheckStatus.Fail; row.Note = row.LevelMm > 0 ? "High relative to datum" : (row.LevelMm < 0 ? "Low relative to datum" : "On datum"); }
            else { row.Status = CheckStatus.NotChecked; row.Note = "Survey point has no height"; }
            row.State = row.Status == CheckStatus.Pass ? "Within tolerance" : (row.Status == CheckStatus.Fail ? "Outside tolerance" : "Not checked");
            // Each row adds to exactly one of the three counts.
            if (row.Status == CheckStatus.Pass) r.Within++; else if (row.Status == CheckStatus.Fail) r.Outside++; else r.Unchecked++;
            r.Rows.Add(row);
        }
        return r;
    }
}
