using System.Collections.Generic;

namespace GrooveMetronom
{
    // グルーヴの定義
    internal class GrooveDef
    {
        public string Name;
        public string Style;                                    // 属する曲調の名
        public int Grid, Beats;
        public int MeterNum, MeterDen;
        public List<KeyValuePair<int, string>> Main, Var, Fill;

        public GrooveDef(string name, int grid, int beats, string[] main, string[] var, string[] fill, int meterNum = 0, int meterDen = 0)
        { Name = name; Grid = grid; Beats = beats; MeterNum = meterNum; MeterDen = meterDen; Main = Parse(main); Var = Parse(var); Fill = Parse(fill); }
        public GrooveDef In(string style) { Style = style; return this; }

        public static List<KeyValuePair<int, string>> Parse(string[] lines)
        {
            // A null array yields null rather than an empty list, so Var or Fill may be null.
            if (lines == null) return null;
            var list = new List<KeyValuePair<int, string>>();
            foreach (string ln in lines)
            {
                int colon = ln.IndexOf(':');
                string pat = ln.Substring(colon + 1).Replace("|", "").Replace(" ", "");
                // The key is the character code of the line's first character; the pattern is what
                // follows the first colon, or the whole line if there is none, with bars and
                // spaces removed.
                list.Add(new KeyValuePair<int, string>(ln[0], pat));
            }
            return list;
        }
    }
}
