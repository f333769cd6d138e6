// Stand-in for the ArabicSupport package: shaping of Arabic letters into their joined presentation forms, in visual order.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ArabicSupport
{
    public static class ArabicFixer
    {
        // A letter's presentation forms: the first (isolated) code point, then final, initial, medial as the count allows.
        // 1 form: joins neither side; 2: joins only the letter before it (right-joining); 4: joins both sides.
        private static readonly Dictionary<char, (char first, int forms)> s_letters = BuildLetters();

        // lam + alef (madda, hamza above, hamza below, plain) become one ligature, isolated or final.
        private static readonly Dictionary<char, char> s_lamAlef = new Dictionary<char, char>
        {
            { '\u0622', '\uFEF5' }, { '\u0623', '\uFEF7' }, { '\u0625', '\uFEF9' }, { '\u0627', '\uFEFB' },
        };

        private const string Mirrored = "()[]{}<>";

        private static Dictionary<char, (char, int)> BuildLetters()
        {
            // Presentation Forms-B hold the forms of U+0621..U+063A and U+0641..U+064A one letter after another from U+FE80.
            const string counts = "12222424244444222244444444" + "4444444224";
            var letters = Enumerable.Range(0x0621, 26).Concat(Enumerable.Range(0x0641, 10)).ToArray();
            var table = new Dictionary<char, (char, int)>();
            int firstForm = 0xFE80;
            for (int i = 0; i < letters.Length; i++)
            {
                table[(char)letters[i]] = ((char)firstForm, counts[i] - '0');
                firstForm += counts[i] - '0';
            }
            // Persian letters (peh, tcheh, jeh, gaf, keheh, farsi yeh) are in Presentation Forms-A, in the same order.
            table['\u067E'] = ('\uFB56', 4);
            table['\u0686'] = ('\uFB7A', 4);
            table['\u0698'] = ('\uFB8A', 2);
            table['\u06AF'] = ('\uFB92', 4);
            table['\u06A9'] = ('\uFB8E', 4);
            table['\u06CC'] = ('\uFBFC', 4);
            // Tatweel and the zero-width joiner join both sides and keep their own shape.
            table['\u0640'] = ('\u0640', 0);
            table['\u200D'] = ('\u200D', 0);
            return table;
        }

        private static bool IsTashkeel(char c) { return c >= '\u064B' && c <= '\u065F' || c == '\u0670'; }

        private static bool IsRtl(char c) { return c >= '\u0600' && c <= '\u06FF' && !IsDigit(c) || c >= '\uFB50' && c <= '\uFEFC'; }

        private static bool IsDigit(char c) { return char.IsDigit(c); }

        private static bool IsLtr(char c) { return IsDigit(c) || char.IsLetter(c) && !IsRtl(c); }

        private static bool JoinsNext(char c) { return s_letters.TryGetValue(c, out var l) && (l.forms == 4 || l.forms == 0); }

        private static bool Joins(char c) { return s_letters.TryGetValue(c, out var l) && l.forms != 1; }

        /// <summary>Shapes each line's letters and puts the line in visual (left-to-right display) order; lines without Arabic keep their order.</summary>
        public static string Fix(string str, bool showTashkeel, bool useHinduNumbers)
        {
            if (string.IsNullOrEmpty(str)) return str;
            var lines = str.Split('\n').Select(line =>
            {
                var cr = line.EndsWith("\r") ? "\r" : string.Empty;
                var shaped = Shape(line.Substring(0, line.Length - cr.Length), showTashkeel, useHinduNumbers);
                return (line.Any(IsRtl) ? Reorder(shaped) : shaped) + cr;
            });
            return string.Join("\n", lines);
        }

        // Logical-order shaping: every letter takes the form its joining neighbours call for; tashkeel does not break a join.
        // A letter joining neither neighbour keeps its own code point.
        private static string Shape(string line, bool showTashkeel, bool useHinduNumbers)
        {
            var chars = line.Where(c => showTashkeel || !IsTashkeel(c)).ToList();
            var sb = new StringBuilder();
            char prev = '\0';                                  // the last letter, skipping tashkeel
            for (int i = 0; i < chars.Count; i++)
            {
                char c = chars[i];
                if (IsTashkeel(c)) { sb.Append(c); continue; }
                if (c == '\u200C') { prev = '\0'; continue; }       // the zero-width non-joiner parts letters and is dropped
                int nextIndex = i + 1;
                while (nextIndex < chars.Count && IsTashkeel(chars[nextIndex])) nextIndex++;
                char next = nextIndex < chars.Count ? chars[nextIndex] : '\0';
                bool joinPrev = JoinsNext(prev) && Joins(c);
                if (c == '\u0644' && s_lamAlef.TryGetValue(next, out var ligature))
                {
                    sb.Append((char)(ligature + (joinPrev ? 1 : 0)));
                    for (int k = i + 1; k < nextIndex; k++) sb.Append(chars[k]);   // lam's marks stay with the ligature
                    i = nextIndex;
                    prev = next;
                    continue;
                }
                if (s_letters.TryGetValue(c, out var l) && l.forms > 1)
                {
                    bool joinNext = l.forms == 4 && Joins(next);
                    int form = l.forms == 2 ? (joinPrev ? 1 : 0) : (joinPrev ? (joinNext ? 3 : 1) : (joinNext ? 2 : 0));
                    sb.Append(form == 0 ? c : (char)(l.first + form));
                }
                else if (useHinduNumbers && c >= '0' && c <= '9') sb.Append((char)('\u0660' + c - '0'));
                else sb.Append(c);
                prev = c;
            }
            return sb.ToString();
        }

        // Right-to-left line: the units (a letter with its marks, a neutral, or a left-to-right run of digits and Latin
        // with what lies between them) are reversed; a run keeps its reading order; brackets are mirrored.
        private static string Reorder(string line)
        {
            var units = new List<string>();
            for (int i = 0; i < line.Length;)
            {
                int end = i + 1;
                if (IsLtr(line[i]))
                {
                    for (int k = i + 1; k < line.Length && !IsRtl(line[k]); k++)
                        if (IsLtr(line[k])) end = k + 1;
                }
                else
                {
                    while (end < line.Length && IsTashkeel(line[end])) end++;
                }
                var unit = line.Substring(i, end - i);
                int m = Mirrored.IndexOf(unit[0]);
                units.Add(unit.Length == 1 && m >= 0 ? Mirrored[m ^ 1].ToString() : unit);
                i = end;
            }
            units.Reverse();
            return string.Concat(units);
        }
    }
}
