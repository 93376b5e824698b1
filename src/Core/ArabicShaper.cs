/*
 * Converts Arabic text for a renderer that draws code points exactly as given. Shape replaces base
 * letters with contextual presentation forms from the Forms table and the LamAlef map, and mirrors
 * brackets whose surroundings resolve right-to-left. Classify gives every character a direction,
 * and both ResolveNeutral and VisualOrder build on it. VisualOrder turns one line of shaped
 * characters into a map from visual position to logical index. Both tables are filled during type
 * initialization and only read afterwards.
 */
using System.Collections.Generic;
using System.Text;

namespace CysaLix.Core
{
    public static partial class ArabicShaper
    {
        /// <summary>
        /// Maps each base letter to four forms, in the order Shape uses them: [0] standing alone,
        /// [1] joined only to the previous letter, [2] joined only to the next, [3] joined on both
        /// sides. A 0 entry means that form does not exist, and Shape then falls back to another
        /// form.
        /// </summary>
        private static readonly Dictionary<char, ushort[]> Forms = new Dictionary<char, ushort[]>();
        /// <summary>
        /// Keyed by the letter that follows a lam. The value is the ligature used when the lam does
        /// not join the previous letter; value+1 is used when it does.
        /// </summary>
        private static readonly Dictionary<char, ushort> LamAlef = new Dictionary<char, ushort>
        {
            { '\u0622', 0xFEF5 }, { '\u0623', 0xFEF7 }, { '\u0625', 0xFEF9 }, { '\u0627', 0xFEFB }
        };

        static ArabicShaper()
        {
            // Each row holds the base code point followed by its four forms in Forms order. Rows
            // ending in two zeros are letters that never connect to the following letter.
            ushort[,] rows = new ushort[,]
            {
                {1569,65152,0,0,0},{1570,65153,65154,0,0},{1571,65155,65156,0,0},{1572,65157,65158,0,0},{1573,65159,65160,0,0},{1574,65161,65162,65163,65164},{1575,65165,65166,0,0},{1576,65167,65168,65169,65170},{1577,65171,65172,0,0},{1578,65173,65174,65175,65176},{1579,65177,65178,65179,65180},{1580,65181,65182,65183,65184},{1581,65185,65186,65187,65188},{1582,65189,65190,65191,65192},{1583,65193,65194,0,0},{1584,65195,65196,0,0},{1585,65197,65198,0,0},{1586,65199,65200,0,0},{1587,65201,65202,65203,65204},{1588,65205,65206,65207,65208},{1589,65209,65210,65211,65212},{1590,65213,65214,65215,65216},{1591,65217,65218,65219,65220},{1592,65221,65222,65223,65224},{1593,65225,65226,65227,65228},{1594,65229,65230,65231,65232},{1601,65233,65234,65235,65236},{1602,65237,65238,65239,65240},{1603,65241,65242,65243,65244},{1604,65245,65246,65247,65248},{1605,65249,65250,65251,65252},{1606,65253,65254,65255,65256},{1607,65257,65258,65259,65260},{1608,65261,65262,0,0},{1609,65263,65264,0,0},{1610,65265,65266,65267,65268},{1662,64342,64343,64344,64345},{1670,64378,64379,64380,64381},{1688,64394,64395,0,0},{1705,64398,64399,64400,64401},{1711,64402,64403,64404,64405},{1740,64508,64509,64510,64511},{1700,64362,64363,64364,64365},{1649,64336,64337,0,0}
            };
            // Each row is copied into its own array, so a repeated base code point would overwrite
            // the earlier row.
            for (int i = 0; i < rows.GetLength(0); i++)
                Forms[(char)rows[i, 0]] = new ushort[] { rows[i, 1], rows[i, 2], rows[i, 3], rows[i, 4] };
        }

        /// <summary>
        /// Only the main block counts here. Shape therefore returns unchanged any string that holds
        /// only supplement letters or presentation forms, so already shaped text passes through a
        /// second Shape call as is.
        /// </summary>
        public static bool IsArabicBase(char c)
        {
            return c >= '\u0600' && c <= '\u06FF';
        }

        // Base-letter ranges (0600-06FF, 0750-077F) plus the two presentation
        // form blocks.
        public static bool IsArabicAny(char c)
        {
            return (c >= '\u0600' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F')
                || (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        public static bool HasArabic(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (IsArabicAny(c)) return true;
            return false;
        }

        /// <summary>
        /// Unlike HasArabic, this ignores base letters, so typed text that is still in logical form
        /// returns false.
        /// </summary>
        public static bool HasPresentationForms(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if ((c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF'))
                    return true;
            return false;
        }

        /// <summary>
        /// No null check is needed because its only caller, Shape, tests IsNullOrEmpty first.
        /// </summary>
        private static bool HasArabicBase(string s)
        {
            foreach (char c in s) if (IsArabicBase(c)) return true;
            return false;
        }

        // Arabic marks (tashkeel, superscript alef, Quranic marks) are skipped
        // when looking for joining neighbours and dropped from shaped text.
        private static bool IsMark(char c)
        {
            return (c >= '\u064B' && c <= '\u065F') || c == '\u0670'
                || (c >= '\u06D6' && c <= '\u06ED');
        }

        /// <summary>
        /// True when the letter has a form that joins the next letter (non-zero [2]), which lets a
        /// following letter take a joined form. U+0640 counts as joining both ways although it is
        /// not in the table.
        /// </summary>
        private static bool JoinsBoth(char c)
        {
            ushort[] f;
            return c == '\u0640' || (Forms.TryGetValue(c, out f) && f[2] != 0);
        }

        /// <summary>
        /// Any tabled letter except U+0621 accepts a join from the letter before it, including
        /// letters whose [2] and [3] are zero.
        /// </summary>
        private static bool JoinsRight(char c)
        {
            return c == '\u0640' || (Forms.ContainsKey(c) && c != '\u0621');
        }

        /// <summary>
        /// Arabic-Indic digits, standard and extended, are left-to-right so numbers keep their digit
        /// order. Four Arabic punctuation marks are neutral and take their side from neighbours, and
        /// the rest of the Arabic ranges are right-to-left. Outside Arabic, letters and digits of any
        /// script are left-to-right and everything else is neutral.
        /// </summary>
        public static Dir Classify(char c)
        {
            if (IsArabicAny(c))
            {
                if (IsDigit(c)) return Dir.L;
                if (c == '\u060C' || c == '\u061B' || c == '\u061F' || c == '\u066A') return Dir.N;
                return Dir.R;
            }
            return char.IsLetterOrDigit(c) ? Dir.L : Dir.N;
        }

        /// <summary>
        /// Returns the paired bracket or angle quote; when there is no pair, m is the input itself.
        /// </summary>
        private static bool IsMirrored(char c, out char m)
        {
            switch (c)
            {
                case '(': m = ')'; return true;
                case ')': m = '('; return true;
                case '[': m = ']'; return true;
                case ']': m = '['; return true;
                case '{': m = '}'; return true;
                case '}': m = '{'; return true;
                case '<': m = '>'; return true;
                case '>': m = '<'; return true;
                case '\u00AB': m = '\u00BB'; return true;
                case '\u00BB': m = '\u00AB'; return true;
                case '\u2039': m = '\u203A'; return true;
                case '\u203A': m = '\u2039'; return true;
                default: m = c; return false;
            }
        }

        public static string Shape(string s)
        {
            return Shape(s, false);
        }

        // Replaces Arabic letters with their contextual presentation forms and
        // lam-alef ligatures; in rich text, markup tags are copied untouched.
        public static string Shape(string s, bool richText)
        {
            // Null or empty input, or input with no main-block letter, is returned as the same
            // instance.
            if (string.IsNullOrEmpty(s) || !HasArabicBase(s)) return s;
            StringBuilder b = new StringBuilder(s.Length);
            int n = s.Length;
            bool[] inTag = new bool[n];
            // A '<' opens a tag only when a letter or '/' follows it, so 'a < b' stays plain text.
            // Every index up to and including the closing '>' is marked.
            if (richText)
            {
                bool open = false;
                for (int i = 0; i < n; i++)
                {
                    if (s[i] == '<' && i + 1 < n && (char.IsLetter(s[i + 1]) || s[i + 1] == '/')) open = true;
                    inTag[i] = open;
                    if (open && s[i] == '>') open = false;
                }
            }
            // prev and next skip marks to find the letter a character actually touches. They
            // return -1 at either end of the string or at a tag, so letters never join across
            // markup.
            System.Func<int, int> prev = at =>
            {
                for (int k = at - 1; k >= 0; k--)
                {
                    if (inTag[k]) return -1;
                    if (!IsMark(s[k])) return k;
                }
                return -1;
            };
            System.Func<int, int> next = at =>
            {
                for (int k = at + 1; k < n; k++)
                {
                    if (inTag[k]) return -1;
                    if (!IsMark(s[k])) return k;
                }
                return -1;
            };
            for (int i = 0; i < n; i++)
            {
                char c = s[i];
                // Tag characters are copied before the mark test, so marks inside a tag survive.
                if (inTag[i]) { b.Append(c); continue; }
                if (IsMark(c)) continue;
                ushort[] f;
                if (Forms.TryGetValue(c, out f))
                {
                    int p = prev(i), q = next(i);
                    // Whether this letter joins backwards depends on whether the previous letter
                    // joins forwards. A letter with a zero [2] therefore ends a joined group.
                    bool joinPrev = p >= 0 && JoinsBoth(s[p]);
                    ushort lig;
                    // A lam followed by an alef listed in LamAlef becomes one ligature, with any
                    // marks between them skipped by next. The +1 variant is used when the lam
                    // joins the previous letter, and setting i to q consumes the alef so it is not
                    // written again.
                    if (c == '\u0644' && q >= 0 && LamAlef.TryGetValue(s[q], out lig))
                    {
                        b.Append((char)(joinPrev ? lig + 1 : lig));
                        i = q;
                    }
                    else
                    {
                        // Trace for three letters that all join both ways: the first has no
                        // previous letter and gets [2], the middle gets [3], and the last gets
                        // [1]. A letter whose [2] is 0 never joins forward.
                        bool joinNext = f[2] != 0 && q >= 0 && JoinsRight(s[q]);
                        // Each branch checks that its form exists, so a wanted but missing form
                        // drops to the next choice and finally to [0].
                        ushort g = joinPrev && joinNext && f[3] != 0 ? f[3]
                            : joinPrev && f[1] != 0 ? f[1]
                            : joinNext && f[2] != 0 ? f[2]
                            : f[0];
                        b.Append((char)g);
                    }
                }
                else
                {
                    char m;
                    // A bracket is swapped unless left-to-right characters lie on both sides of
                    // it. A '(' inside Latin text stays as is; one next to Arabic, or at either
                    // end of the string, is mirrored.
                    if (IsMirrored(c, out m) && ResolveNeutral(s, i, inTag) == Dir.R) b.Append(m);
                    else b.Append(c);
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Finds the nearest strong character on each side, skipping tags and neutrals. A missing
        /// side counts as right-to-left, so the result is L only when both sides are L.
        /// </summary>
        private static Dir ResolveNeutral(string s, int i, bool[] inTag)
        {
            Dir before = Dir.R, after = Dir.R;
            for (int k = i - 1; k >= 0; k--)
            {
                if (inTag[k]) continue;
                Dir d = Classify(s[k]);
                if (d != Dir.N) { before = d; break; }
            }
            for (int k = i + 1; k < s.Length; k++)
            {
                if (inTag[k]) continue;
                Dir d = Classify(s[k]);
                if (d != Dir.N) { after = d; break; }
            }
            return before == Dir.L && after == Dir.L ? Dir.L : Dir.R;
        }

        /// <summary>
        /// Signs and separators that stay inside a number's run when they touch a digit, such as
        /// the '.' in 3.5 or the '%' after 50.
        /// </summary>
        private static bool IsNumberJoiner(char c)
        {
            return c == '%' || c == '+' || c == '-' || c == '.' || c == ',' || c == ':' || c == '/'
                || c == '$' || c == '#' || c == '\u066A' || c == '\u066B' || c == '\u066C';
        }

        private static bool IsDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= '\u0660' && c <= '\u0669') || (c >= '\u06F0' && c <= '\u06F9');
        }

        // Visual position -> logical index for a right-to-left line; runs of
        // left-to-right characters keep their own order.
        public static int[] VisualOrder(IList<char> chars)
        {
            int n = chars.Count;
            Dir[] raw = new Dir[n];
            // A '\0' entry is treated as neutral.
            for (int i = 0; i < n; i++) raw[i] = chars[i] == '\0' ? Dir.N : Classify(chars[i]);
            for (int i = 0; i < n; i++)
            {
                // A joiner touching a digit on either side becomes left-to-right, so '10%' or '3.5',
                // also with the Arabic separators U+066B and U+066C, forms one left-to-right run
                // instead of being split.
                if (!IsNumberJoiner(chars[i])) continue;
                bool before = i > 0 && IsDigit(chars[i - 1]);
                bool after = i + 1 < n && IsDigit(chars[i + 1]);
                if (before || after) raw[i] = Dir.L;
            }
            Dir[] res = new Dir[n];
            // Neutrals follow the same rule as ResolveNeutral, applied to the raw directions, with
            // a missing side counting as right-to-left.
            for (int i = 0; i < n; i++)
            {
                if (raw[i] != Dir.N) { res[i] = raw[i]; continue; }
                Dir before = Dir.R, after = Dir.R;
                for (int k = i - 1; k >= 0; k--) if (raw[k] != Dir.N) { before = raw[k]; break; }
                for (int k = i + 1; k < n; k++) if (raw[k] != Dir.N) { after = raw[k]; break; }
                res[i] = before == Dir.L && after == Dir.L ? Dir.L : Dir.R;
            }
            // Start with the whole line reversed, then flip each maximal left-to-right run back
            // into reading order. Trace for two Arabic letters followed by '1','2': the reversed
            // order is 3,2,1,0. Positions 0-1 form a left-to-right run and become 2,3, giving
            // 2,3,1,0.
            int[] order = new int[n];
            for (int i = 0; i < n; i++) order[i] = n - 1 - i;
            int at = 0;
            while (at < n)
            {
                if (res[order[at]] != Dir.L) { at++; continue; }
                int end = at;
                while (end + 1 < n && res[order[end + 1]] == Dir.L) end++;
                System.Array.Reverse(order, at, end - at + 1);
                at = end + 1;
            }
            // order[v] is the logical index shown at visual position v; an empty list yields an
            // empty array.
            return order;
        }
    }
}
