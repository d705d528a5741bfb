using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GTA;

public partial class GarriBex : Script {
 // The JSON of the studio link, one message per line. Parse gives Dictionary<string,object> for objects,
 // List<object> for arrays, string, long for whole numbers, double for the rest, bool and null; text that is
 // not valid JSON gives null, so the caller can skip the line. Stringify writes dictionaries, lists, strings,
 // numbers and booleans; anything else is written as its text.
 static class MiniJson {
  public static object Parse(string json) {
   if(json==null) return null;
   // The whole text must be one value; trailing text such as "1 2" gives null, and any
   // FormatException thrown while reading also becomes null.
   try { int i=0; object value=ReadValue(json,ref i); SkipSpace(json,ref i); return i==json.Length?value:null; } catch(FormatException) { return null; }
  }
  static void SkipSpace(string s,ref int i) { while(i<s.Length&&char.IsWhiteSpace(s[i])) i++; }
  static FormatException Bad(int i) { return new FormatException("invalid JSON at " + i.ToString(CultureInfo.InvariantCulture)); }
  static object ReadValue(string s,ref int i) {
   SkipSpace(s,ref i); if(i>=s.Length) throw Bad(i);
   char c=s[i];
   if(c=='{') {
    Dictionary<string,object> d=new Dictionary<string,object>(); i++; SkipSpace(s,ref i);
    if(i<s.Length&&s[i]=='}'){ i++; return d; }
    while(true) {
     // After a comma a key must follow, so a trailing comma as in {"a":1,} throws.
     SkipSpace(s,ref i); if(i>=s.Length||s[i]!='"') throw Bad(i);
     string key=ReadString(s,ref i); SkipSpace(s,ref i); if(i>=s.Length||s[i]!=':') throw Bad(i); i++;
     // A repeated key keeps its last value.
     d[key]=ReadValue(s,ref i); SkipSpace(s,ref i); if(i>=s.Length) throw Bad(i);
     if(s[i]==','){ i++; continue; } if(s[i]=='}'){ i++; return d; } throw Bad(i);
    }
   }
   if(c=='[') {
    List<object> list=new List<object>(); i++; SkipSpace(s,ref i);
    if(i<s.Length&&s[i]==']'){ i++; return list; }
    while(true) {
     list.Add(ReadValue(s,ref i)); SkipSpace(s,ref i); if(i>=s.Length) throw Bad(i);
     if(s[i]==','){ i++; continue; } if(s[i]==']'){ i++; return list; } throw Bad(i);
    }
   }
   if(c=='"') return ReadString(s,ref i);
   if(string.CompareOrdinal(s,i,"true",0,4)==0){ i+=4; return true; }
   if(string.CompareOrdinal(s,i,"false",0,5)==0){ i+=5; return false; }
   if(string.CompareOrdinal(s,i,"null",0,4)==0){ i+=4; return null; }
   // The scan takes any mix of digits, signs, dots and exponents, and the parse below rejects bad
   // runs such as "1-2". A character that starts no value leaves the text empty and throws.
   int start=i; if(s[i]=='-') i++;
   while(i<s.Length&&(char.IsDigit(s[i])||s[i]=='.'||s[i]=='e'||s[i]=='E'||s[i]=='+'||s[i]=='-')) i++;
   string number=s.Substring(start,i-start); long whole; double real;
   // Only digit runs with no '.', 'e' or 'E' that fit a long come back as long, so "12" gives 12L
   // and "12.0" gives 12.0. An integer too large for long falls through to double.
   if(number.IndexOfAny(new[]{'.','e','E'})<0&&long.TryParse(number,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out whole)) return whole;
   if(double.TryParse(number,NumberStyles.Float,CultureInfo.InvariantCulture,out real)) return real;
   throw Bad(start);
  }
  static string ReadString(string s,ref int i) {
   StringBuilder sb=new StringBuilder(); i++;
   while(i<s.Length) {
    char c=s[i++];
    if(c=='"') return sb.ToString();
    if(c!='\\'){ sb.Append(c); continue; }
    if(i>=s.Length) break;
    char e=s[i++];
    switch(e) {
     case '"': sb.Append('"'); break; case '\\': sb.Append('\\'); break; case '/': sb.Append('/'); break;
     case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break; case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break; case 't': sb.Append('\t'); break;
     // Takes exactly four hex digits as one UTF-16 unit, so a surrogate pair arrives as two
     // escapes. Non-hex digits throw FormatException, which Parse turns into null.
     case 'u': if(i+4>s.Length) throw Bad(i); sb.Append((char)int.Parse(s.Substring(i,4),NumberStyles.HexNumber,CultureInfo.InvariantCulture)); i+=4; break;
     default: throw Bad(i-1);
    }
   }
   // Reached when the closing quote is missing.
   throw Bad(i);
  }
  public static string Stringify(object value) { StringBuilder sb=new StringBuilder(); Write(sb,value); return sb.ToString(); }
  static void Write(StringBuilder sb,object value) {
   if(value==null){ sb.Append("null"); return; }
   if(value is string text){ WriteString(sb,text); return; }
   if(value is bool flag){ sb.Append(flag?"true":"false"); return; }
   // NaN and infinities have no JSON form and are written as null. "R" gives text that parses back
   // to the same value.
   if(value is float f){ if(float.IsNaN(f)||float.IsInfinity(f)) sb.Append("null"); else sb.Append(f.ToString("R",CultureInfo.InvariantCulture)); return; }
   if(value is double d){ if(double.IsNaN(d)||double.IsInfinity(d)) sb.Append("null"); else sb.Append(d.ToString("R",CultureInfo.InvariantCulture)); return; }
   if(value is Enum){ WriteString(sb,value.ToString()); return; }
   if(value is sbyte||value is byte||value is short||value is ushort||value is int||value is uint||value is long||value is ulong||value is decimal){ sb.Append(Convert.ToString(value,CultureInfo.InvariantCulture)); return; }
   if(value is IDictionary map) {
    sb.Append('{'); bool first=true;
    foreach(DictionaryEntry entry in map){ if(!first) sb.Append(','); first=false; WriteString(sb,Convert.ToString(entry.Key,CultureInfo.InvariantCulture)); sb.Append(':'); Write(sb,entry.Value); }
    sb.Append('}'); return;
   }
   // Strings and dictionaries are enumerable too, so their checks must come before this one, or
   // they would be written as arrays.
   if(value is IEnumerable items) {
    sb.Append('['); bool first=true;
    foreach(object item in items){ if(!first) sb.Append(','); first=false; Write(sb,item); }
    sb.Append(']'); return;
   }
   WriteString(sb,Convert.ToString(value,CultureInfo.InvariantCulture));
  }
  static void WriteString(StringBuilder sb,string s) {
   sb.Append('"');
   foreach(char c in s) {
    switch(c) {
     case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break; case '\n': sb.Append("\\n"); break; case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break;
     default: if(c<' ') sb.Append("\\u").Append(((int)c).ToString("x4",CultureInfo.InvariantCulture)); else sb.Append(c); break;
    }
   }
   sb.Append('"');
  }
 }
}
