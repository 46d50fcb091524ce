/*
 * Parses the single OptionSettings=(...) entry of an INI-style text into ordered key/value pairs,
 * lets callers read and change them, and renders the text back with only the part inside those
 * parentheses rewritten. Parse locates the entry, Split cuts its body at top-level commas, and
 * Render rebuilds the text around the saved Start and End offsets. Quote, Display and ConvertValue
 * turn user input into value text and back, and ConvertValue reparses its result to keep it a
 * single entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PalworldHost {
    public class Ini {
        public string Text; public int Start,End;
        public static List<string> Split(string s){
            var a=new List<string>();int st=0;bool q=false,esc=false;var k=new Stack<char>();
            // Commas split only at bracket depth zero and outside quotes, and a backslash inside
            // quotes skips the next character. A closer must match the last opener by its position
            // in the two lists, so ([)] throws.
            for(int i=0;i<s.Length;i++){var c=s[i];if(esc){esc=false;continue;}if(q&&c=='\\'){esc=true;continue;}if(c=='"'){q=!q;continue;}if(!q){if("([{".Contains(c))k.Push(c);if(")]}".Contains(c)&&(k.Count==0||"([{_".IndexOf(k.Pop())!=")]}_".IndexOf(c)))throw new Exception("配置括号不匹配。");if(c==','&&k.Count==0){a.Add(s.Substring(st,i-st));st=i+1;}}}
            if(q||esc||k.Count>0)throw new Exception("配置字符串或括号未闭合。");
            a.Add(s.Substring(st));return a;
        }
        public static Ini Parse(string text){
            var m=System.Text.RegularExpressions.Regex.Matches(text,@"(?m)^\s*OptionSettings\s*=\s*\(");
            if(m.Count!=1)throw new Exception("配置必须包含且只包含一个 OptionSettings=(...)。");
            // Start points just past the opening parenthesis. End becomes the index of the
            // matching closing parenthesis, counting only round brackets outside quotes.
            var ini=new Ini{Text=text,Start=m[0].Index+m[0].Length};int depth=1;bool q=false,esc=false;ini.End=-1;
            for(int i=ini.Start;i<text.Length;i++){var c=text[i];if(esc){esc=false;continue;}if(q&&c=='\\'){esc=true;continue;}if(c=='"'){q=!q;continue;}if(q)continue;if(c=='(')depth++;if(c==')'&&--depth==0){ini.End=i;break;}}
            if(ini.End<0)throw new Exception("OptionSettings 缺少右括号。");var body=text.Substring(ini.Start,ini.End-ini.Start);
            // Blank parts are skipped. A key must be non-empty word characters and unique, and
            // values are kept as raw trimmed text.
            foreach(string part in Split(body)){if(string.IsNullOrWhiteSpace(part))continue;int e=part.IndexOf('=');if(e<1)throw new Exception("无效配置项："+part);var k=part.Substring(0,e).Trim();var v=part.Substring(e+1).Trim();if(!System.Text.RegularExpressions.Regex.IsMatch(k,@"^\w+$")||ini.Values.ContainsKey(k))throw new Exception("无效或重复参数："+k);ini.Order.Add(k);ini.Values.Add(k,v);}            
            return ini;
        }
        public Dictionary<string,string> Values=new Dictionary<string,string>(StringComparer.Ordinal);
        public List<string> Order=new List<string>();
        public string Get(string k,string fallback=""){return Values.ContainsKey(k)?Values[k]:fallback;}
        public void Set(string k,string v){if(!Values.ContainsKey(k))Order.Add(k);Values[k]=v;}
        /// <summary>
        /// Entries are rejoined with bare commas in Order, so keys added by Set come last.
        /// </summary>
        public string Render(){return Text.Substring(0,Start)+string.Join(",",Order.Select(k=>k+"="+Values[k]))+Text.Substring(End);}
        public static string Quote(string s){if(s.IndexOfAny(new char[]{'\r','\n','\0'})>=0)throw new Exception("文本不能包含换行。");return "\""+s.Replace("\\","\\\\").Replace("\"","\\\"")+"\"";}
        public static string Display(string s){if(s.StartsWith("\"")&&s.EndsWith("\"")){var b=new StringBuilder();for(int i=1;i<s.Length-1;i++){if(s[i]=='\\'&&i+1<s.Length-1)i++;b.Append(s[i]);}return b.ToString();}return s;}
        /// <summary>
        /// The current value decides the kind: a quoted template gets Quote, True/False is
        /// normalized, and numbers must be finite. Unquoted results are then reparsed on their own,
        /// so 1,B=2 yields two entries and throws.
        /// </summary>
        public static string ConvertValue(string s,string template){if(template.StartsWith("\"")){return Quote(s);}s=s.Trim();if(System.Text.RegularExpressions.Regex.IsMatch(template,@"^(True|False)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase)){bool b;if(!bool.TryParse(s,out b))throw new Exception("开关请填写 True 或 False。");return b?"True":"False";}if(System.Text.RegularExpressions.Regex.IsMatch(template,@"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$")){double n;if(!double.TryParse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out n)||double.IsNaN(n)||double.IsInfinity(n))throw new Exception("请输入有效数字。");}var tmp=Parse("OptionSettings=(Test="+s+")");if(tmp.Values.Count!=1||tmp.End!=tmp.Text.Length-1)throw new Exception("参数不能引入额外配置项。");return s;}
    }
}
