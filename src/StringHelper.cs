/*
 * String extension helpers that wrap a value in marks or put it into a template by plain text
 * replacement. No format parsing or escaping is done.
 */
using System;
using System.Text;

namespace LormeDex{
    public static class StringHelper{
        //下面是一些字符串处理辅助方法
        //7个包围相关方法，对字符串两边添加一致的前后缀,前缀和后缀可以不一样
        public static string SurroundWith(this string s,string mark){
            // The same mark goes on both sides, so "ab".SurroundWith("*") gives "*ab*".
            var sb = new StringBuilder(s.Length + mark.Length * 2);
            sb.Append(mark);
            sb.Append(s);
            sb.Append(mark);
            return sb.ToString();
        }
        public static string Quot1(this string s){
            return s.SurroundWith("'");
        }
        public static string Quot2(this string s){
            return s.SurroundWith("\"");
        }
        public static string Decor(this string s, string decoration){
            // Every lowercase x in the decoration is replaced, even inside words:
            // "ab".Decor("[x]") gives "[ab]", and "box:x" gives "boab:ab".
            return decoration.Replace("x", s);
        }
        public static string AppointX(this string s, object argument){
            // {X} is lowered first so both spellings are filled: "{X}+{x}".AppointX(1) gives
            // "1+1".
            var str = s.Replace("{X}", "{x}");
            return str.Replace("{x}", argument.ToString());
        }
        public static string Appoint(this string s, string mark, object argument){
            // The match is exact and case-sensitive: "{n}".Appoint("n", 5) gives "5", while "{N}"
            // is left unchanged.
            return s.Replace("{" + mark + "}", argument.ToString());
        }
        public static string ToDecorString(this object obj,string decoration){
            return obj.ToString().Decor(decoration);
        }
    }
}
