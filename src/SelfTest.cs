/*
 * Runs in-process checks of INI parsing, quoting, atomic file writes and form configuration, and
 * stops at the first failure. Results are written only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PalworldHost {
    static class SelfTest {
        public static void Run(){
            var results=new List<string>();Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("FAIL "+name);results.Add("PASS "+name);};
            // The sample covers comments outside the entry, a quoted comma and escaped quote, a
            // nested tuple and an empty value.
            string sample="; preserved\r\n[/Script/Pal.PalGameWorldSettings]\r\nOptionSettings=(ServerName=\"中文,服\\\"务器\",CrossplayPlatforms=(Steam,Xbox),ExpRate=1.000000,RESTAPIEnabled=False,Unknown=)\r\n; tail";
            var ini=Ini.Parse(sample);check(ini.Values.Count==5,"nested tuple and quoted comma");check(ini.Render()==sample,"lossless roundtrip");
            ini.Set("ExpRate","2.5");check(ini.Render().EndsWith("\r\n; tail")&&ini.Render().StartsWith("; preserved"),"preserve outside settings");check(Ini.Parse(ini.Render()).Get("ExpRate")=="2.5","save and reload");
            string value="中文\\路径\"名称";check(Ini.Display(Ini.Quote(value))==value,"unicode escape roundtrip");
            // Each input must throw: a duplicate key, an unclosed quote, an unclosed parenthesis
            // and crossed brackets.
            foreach(var bad in new[]{"OptionSettings=(A=1,A=2)","OptionSettings=(A=\"bad)","OptionSettings=(A=(X,Y)","OptionSettings=(A=([)])"}){bool failed=false;try{Ini.Parse(bad);}catch{failed=true;}check(failed,"reject malformed "+bad);}
            // For a numeric template, values that would add an entry, close the list early, or are
            // not finite must be refused.
            foreach(var number in new[]{"1,B=2","1)\nOther=2","NaN"}){bool failed=false;try{Ini.ConvertValue(number,"1.0");}catch{failed=true;}check(failed,"reject number injection "+number);}
            // The scratch folder gets a unique name and is deleted in the finally block whatever
            // the outcome.
            string root=Path.Combine(Path.GetTempPath(),"PalworldHost_Test_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);try{string target=Path.Combine(root,"test.ini");MainForm.Atomic(target,"original");MainForm.Atomic(target,"updated");check(File.ReadAllText(target)=="updated","atomic file replace");
            using(var form=new MainForm(Path.Combine(root,"Manager"))) form.TestConfig(check,Path.Combine(root,"服务器 空格 & 中文"));
            }finally{Directory.Delete(root,true);}
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"自测结果.txt"),results,Encoding.UTF8);
        }
    }
}
