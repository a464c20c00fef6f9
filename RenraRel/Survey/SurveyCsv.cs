/*
 * Reads delimited survey text into rows, maps chosen columns to SurveyPoint objects, checks point
 * lists and writes them back out as delimited text. Map takes rows from Parse, converts numbers
 * with SiteTransform.Number and ends with Validate. Write runs Validate again before formatting
 * and quotes each field through Q.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Text; using System.Text.Json;
namespace RenraRel.Survey {
    public static class SurveyCsv {
        /// <summary>
        /// Walks the text once as a small state machine: quoted means inside a quoted field, and
        /// wasQuoted marks a field whose closing quote has been seen. Delimiters and line breaks
        /// inside quotes stay in the field. Example: a,"b ""x""" ,c gives a, b "x" and c, and the
        /// space after the closing quote is dropped.
        /// </summary>
        public static List<string[]> Parse(string text, char delimiter) {
            if (text.Length > 20000000) throw new ArgumentException("Use CSV files below 20 MB.");
            var rows = new List<string[]>(); var row = new List<string>(); var f = new StringBuilder(); bool quoted = false, wasQuoted = false;
            for (int i = 0; i < text.Length; i++) { char c = text[i]; if (quoted) {
                if (c=='"') { if (i + 1 < text.Length && text[i + 1]=='"') { f.Append('"'); i++; } else { quoted = false; wasQuoted = true; } } else f.Append(c);
            } else if (c=='"') { if (f.Length > 0 || wasQuoted) throw new ArgumentException("CSV quote appears inside an unquoted field."); quoted = true; }
            else if (c==delimiter) { row.Add(f.ToString()); f.Clear(); wasQuoted = false; }
            else if (c=='\r' || c=='\n') { row.Add(f.ToString()); f.Clear(); wasQuoted = false; if (c=='\r' && i + 1 < text.Length && text[i + 1]=='\n') i++; if (row.Exists(s => !string.IsNullOrWhiteSpace(s))) rows.Add(row.ToArray()); row = new List<string>(); }
            else { if (wasQuoted && !char.IsWhiteSpace(c)) throw new ArgumentException("Unexpected text after a closing CSV quote."); if (!wasQuoted) f.Append(c); } }
            // The cap of 10,001 rows leaves room for one header row above 10,000 points.
            if (quoted) throw new ArgumentException("CSV contains an unclosed quoted field."); row.Add(f.ToString()); if (row.Exists(s => !string.IsNullOrWhiteSpace(s))) rows.Add(row.ToArray()); if (rows.Count > 10001) throw new ArgumentException("Maximum 10,000 points per import."); return rows; }
        /// <summary>
        /// Columns are zero-based indexes, and a negative index means unused, but Easting and
        /// Northing are required. Without an ID column, points are numbered 1, 2, 3 in order, and
        /// an empty height becomes null.
        /// </summary>
        public static List<SurveyPoint> Map(List<string[]> rows, bool header, int id, int east, int north, int height, int code) {
            if (east < 0 || north < 0 || east==north) throw new ArgumentException("Select different Easting and Northing columns.");
            var chosen = new HashSet<int>(); foreach (int v in new[] {id,east,north,height,code}) if (v >= 0 && !chosen.Add(v)) throw new ArgumentException("Each selected CSV column must have a different purpose.");
            var pts = new List<SurveyPoint>(); int start = header?1:0;
            for (int r=start;r<rows.Count;r++) { var row=rows[r]; Func<int,string> get = c=> c<0?"":(c<row.Length?row[c].Trim():throw new ArgumentException("Missing selected column.")); try { string hs=get(height); pts.Add(new SurveyPoint{Id=id<0?(pts.Count+1).ToString():get(id),E=SiteTransform.Number(get(east)),N=SiteTransform.Number(get(north)),H=hs.Length==0?null:SiteTransform.Number(hs),Code=get(code)});}catch(Exception e){throw new ArgumentException("CSV row "+(r+1)+": "+e.Message);} }
            Validate(pts); return pts; }
        /// <summary>
        /// IDs are compared trimmed and case-insensitively, so P1 and " p1 " clash. Each coordinate
        /// is written with "R" and parsed again by SiteTransform.Number, so points built in code
        /// face the same number checks as imported text.
        /// </summary>
        public static void Validate(List<SurveyPoint> points) {
            if (points.Count > 10000) throw new ArgumentException("Maximum 10,000 points per list.");
            var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var p in points) {
                if(string.IsNullOrWhiteSpace(p.Id)) throw new ArgumentException("Every point needs an ID.");
                if(!ids.Add(p.Id.Trim())) throw new ArgumentException("Duplicate point ID: "+p.Id);
                foreach(string s in new[]{p.Id,p.Code??""}) if(s.IndexOfAny(new[]{'\r','\n','\0'})>=0) throw new ArgumentException("Point IDs and codes cannot contain line breaks.");
                SiteTransform.Number(p.E.ToString("R",CultureInfo.InvariantCulture)); SiteTransform.Number(p.N.ToString("R",CultureInfo.InvariantCulture)); if(p.H.HasValue) SiteTransform.Number(p.H.Value.ToString("R",CultureInfo.InvariantCulture));
            }
        }
        /// <summary>
        /// Quotes a field only when it holds the delimiter, a quote or a line break, doubling inner
        /// quotes: 5" becomes "5""". Null writes as empty.
        /// </summary>
        static string Q(string s,char delimiter) { s=s??""; return s.IndexOfAny(new[]{delimiter,'"','\r','\n'})>=0?"\""+s.Replace("\"","\"\"")+"\"":s; }
        public static string Write(List<SurveyPoint> points,bool northFirst,bool header,bool withHeight,bool withCode,char delimiter,int decimals) {
            Validate(points); if(points.Count==0) throw new ArgumentException("No converted points to export."); if(decimals<0 || decimals>6) throw new ArgumentException("Choose 0 to 6 decimal places.");
            var sb=new StringBuilder(); Action<List<string>> add=values=>{ for(int i=0;i<values.Count;i++){ if(i>0)sb.Append(delimiter); sb.Append(Q(values[i],delimiter)); } sb.Append("\r\n"); };
            if(header) { var h=new List<string>{"PointID",northFirst?"Northing":"Easting",northFirst?"Easting":"Northing"}; if(withHeight)h.Add("Height"); if(withCode)h.Add("Code"); add(h); }
            // Fixed-point invariant formatting: 1234.5 with 3 decimals writes 1234.500. One point
            // without a height fails the whole export, so no partial text is returned.
            foreach(var p in points) { if(withHeight && !p.H.HasValue) throw new ArgumentException("Point "+p.Id+" has no height. Enter it or turn off the Height export column."); var v=new List<string>{p.Id,(northFirst?p.N:p.E).ToString("F"+decimals,CultureInfo.InvariantCulture),(northFirst?p.E:p.N).ToString("F"+decimals,CultureInfo.InvariantCulture)}; if(withHeight)v.Add(p.H.Value.ToString("F"+decimals,CultureInfo.InvariantCulture)); if(withCode)v.Add(p.Code??""); add(v);} return sb.ToString(); }
    }
}
