/*
 * Reads and writes the small S-expression format used for form data: lists in parentheses, quoted
 * strings with backslash escapes, nil, T, numbers and bare words. Parse must consume the whole
 * text or it throws. List and Text read parsed values loosely, turning anything else into an empty
 * list or into text.
 */
using System.Collections.Generic; using System.Globalization; using System.Text;
using System;
namespace RenraRel.Workspace {
public class SExpression { string s; int i;
 public static object Parse(string text){var r=new SExpression{s=text};var x=r.Read();r.Space();if(r.i!=text.Length)throw new ArgumentException("Unexpected form data.");return x;}
 void Space(){while(i<s.Length&&char.IsWhiteSpace(s[i]))i++;}
 object Read(){Space();if(i>=s.Length)throw new ArgumentException("Incomplete form data.");
  if(s[i]=='('){i++;var l=new List<object>();while(true){Space();if(i>=s.Length)throw new ArgumentException("Unclosed form list.");if(s[i]==')'){i++;return l;}l.Add(Read());}}
  // Only \n, \r and \t are translated. Any other escaped character is kept as written, so \" gives
  // a quote mark and \\ gives a backslash, matching what Quote writes.
  if(s[i]=='"'){i++;var b=new StringBuilder();while(i<s.Length){char c=s[i++];if(c=='"')return b.ToString();if(c=='\\'&&i<s.Length){c=s[i++];if(c=='n')c='\n';else if(c=='r')c='\r';else if(c=='t')c='\t';}b.Append(c);}throw new ArgumentException("Unclosed form text.");}
  // An atom ends at whitespace or ')'. Nil becomes null and T becomes true, in any case.
  // Invariant-culture numbers become doubles, and anything else stays a string, so "(a 2 nil)"
  // reads as ["a", 2.0, null].
  int a=i;while(i<s.Length&&!char.IsWhiteSpace(s[i])&&s[i]!=')')i++;string t=s.Substring(a,i-a);if(t.Equals("nil",StringComparison.OrdinalIgnoreCase))return null;if(t.Equals("T",StringComparison.OrdinalIgnoreCase))return true;double d;if(double.TryParse(t,NumberStyles.Float,CultureInfo.InvariantCulture,out d))return d;return t;}
 public static string Quote(string s){return "\""+(s??"").Replace("\\","\\\\").Replace("\"","\\\"").Replace("\n","\\n").Replace("\r","\\r").Replace("\t","\\t")+"\"";}
 /// <summary>
 /// Null and non-list values give a new empty list.
 /// </summary>
 public static List<object> List(object o){return o as List<object>??new List<object>();}
 public static string Text(object o){return Convert.ToString(o,CultureInfo.InvariantCulture)??"";}
}}
