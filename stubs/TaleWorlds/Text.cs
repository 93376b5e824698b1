/*
 * Stand-in for the game (not the game's code): text laid out in a grid of character cells, one cell
 * a character, lines at most Width cells wide. Text.RecalculateTextMesh and
 * RichText.PositionTokensInTextOutput take each line from TextOutput.GetLine and place its tokens in
 * order, offset by the alignment; what they placed stays readable in Lines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TaleWorlds.TwoDimension
{
    public enum TextHorizontalAlignment
    {
        Left,
        Right,
        Center
    }

    public class TextToken
    {
        public enum TokenType
        {
            Character,
            EmptyCharacter,
            NonBreakingSpace,
            NewLine
        }

        public readonly TokenType Type;
        public readonly char Token;

        public TextToken(TokenType type, char token)
        {
            Type = type;
            Token = token;
        }
    }

    public class TextTokenOutput
    {
        public TextToken Token { get; private set; }

        public TextTokenOutput(TextToken token)
        {
            Token = token;
        }
    }

    public class TextLineOutput
    {
        internal readonly List<TextTokenOutput> _tokens = new List<TextTokenOutput>();
    }

    public class TextOutput
    {
        private static readonly char[] WordEnds = { ' ', '\n' };
        private readonly List<TextLineOutput> _lines = new List<TextLineOutput>();

        public int LineCount { get { return _lines.Count; } }

        public TextLineOutput GetLine(int index)
        {
            return _lines[index];
        }

        // Splits the text into lines of at most width cells. A word that doesn't fit on the rest of
        // a line starts the next one; a word longer than a whole line is broken at the line's end
        // only when canBreakWords is set, and otherwise overflows it. A newline ends its line.
        internal static TextOutput Wrap(string text, int width, bool canBreakWords)
        {
            TextOutput output = new TextOutput();
            TextLineOutput line = output.AddLine();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n') { Add(line, TextToken.TokenType.NewLine, c); line = output.AddLine(); continue; }
                if (c == ' ')
                {
                    if (line._tokens.Count >= width) line = output.AddLine();
                    else Add(line, TextToken.TokenType.EmptyCharacter, c);
                    continue;
                }
                int used = line._tokens.Count, length = 0;
                if (used > 0 && (i == 0 || text[i - 1] == ' ' || text[i - 1] == '\n'))
                {
                    // A word starts here; its length decides whether it moves to the next line.
                    int end = text.IndexOfAny(WordEnds, i);
                    length = (end < 0 ? text.Length : end) - i;
                }
                if ((length > 0 && used + length > width && (length <= width || !canBreakWords)) || (canBreakWords && used >= width))
                    line = output.AddLine();
                Add(line, c == '\u00A0' ? TextToken.TokenType.NonBreakingSpace : TextToken.TokenType.Character, c);
            }
            return output;
        }

        // One line as placed: a cell per token but newlines, shifted right by the free cells for
        // Right alignment and by half of them for Center.
        internal static string Place(TextLineOutput line, int width, TextHorizontalAlignment alignment)
        {
            StringBuilder b = new StringBuilder();
            foreach (TextTokenOutput t in line._tokens)
                if (t.Token.Type != TextToken.TokenType.NewLine) b.Append(t.Token.Type == TextToken.TokenType.Character ? t.Token.Token : ' ');
            int free = Math.Max(0, width - b.Length);
            return new string(' ', alignment == TextHorizontalAlignment.Right ? free : alignment == TextHorizontalAlignment.Center ? free / 2 : 0) + b;
        }

        private TextLineOutput AddLine()
        {
            TextLineOutput line = new TextLineOutput();
            _lines.Add(line);
            return line;
        }

        private static void Add(TextLineOutput line, TextToken.TokenType type, char c)
        {
            line._tokens.Add(new TextTokenOutput(new TextToken(type, c)));
        }
    }

    public class Text
    {
        private string _text = "";
        private TextHorizontalAlignment _horizontalAlignment;
        private bool _canBreakWords = true;
#pragma warning disable 169 // only the mod reads and writes it
        private bool _resizeTextOnOverflow;
#pragma warning restore 169

        public int Width = 24;
        public readonly List<string> Lines = new List<string>();

        public TextHorizontalAlignment HorizontalAlignment
        {
            get { return _horizontalAlignment; }
            set { _horizontalAlignment = value; }
        }

        public string Value
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value ?? ""; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMesh()
        {
            RecalculateTextMesh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RecalculateTextMesh()
        {
            TextOutput output = TextOutput.Wrap(_text, Width, _canBreakWords);
            Lines.Clear();
            for (int i = 0; i < output.LineCount; i++)
            {
                TextLineOutput line = output.GetLine(i);
                Lines.Add(TextOutput.Place(line, Width, _horizontalAlignment));
            }
        }
    }

    public class RichText
    {
        private string _text = "";
        private TextHorizontalAlignment _horizontalAlignment;
        private bool _canBreakWords = true;
        private TextOutput _output;

        public int Width = 24;
        public readonly List<string> Lines = new List<string>();

        public TextHorizontalAlignment HorizontalAlignment
        {
            get { return _horizontalAlignment; }
            set { _horizontalAlignment = value; }
        }

        public string Value
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value ?? ""; }
        }

        public void Update()
        {
            CalculateTextOutput();
            PositionTokensInTextOutput();
        }

        // Markup tags take no cells.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CalculateTextOutput()
        {
            _output = TextOutput.Wrap(Regex.Replace(_text, @"<[\p{L}/][^>]*>", ""), Width, _canBreakWords);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PositionTokensInTextOutput()
        {
            Lines.Clear();
            for (int i = 0; i < _output.LineCount; i++)
            {
                TextLineOutput line = _output.GetLine(i);
                Lines.Add(TextOutput.Place(line, Width, _horizontalAlignment));
            }
        }
    }

    public class EditableText : RichText
    {
    }
}
