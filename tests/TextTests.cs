/*
 * Lays texts out through the stub's Text, RichText and EditableText with the mod loaded, then
 * checks the resulting Value, the placed Lines and the fields the patches touch. Laid sets width
 * and alignment before Value and then runs the layout once. With swaps SubModule.Cfg for the
 * length of one action. The tooltip test changes the active language and finishes on English.
 */
using System.Collections;
using System.Linq;
using CysaLix.Bannerlord;
using HarmonyLib;
using TaleWorlds.GauntletUI;
using TaleWorlds.GauntletUI.BaseTypes;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade.GauntletUI.Widgets.Information;
using TaleWorlds.TwoDimension;
using Xunit;

namespace CysaLix.Tests
{
    public class TextTests : Game
    {
        private static Text Laid(string value, int width, TextHorizontalAlignment align = TextHorizontalAlignment.Left)
        {
            Text t = new Text { Width = width, HorizontalAlignment = align };
            t.Value = value;
            t.UpdateMesh();
            return t;
        }

        private static RichText Laid(RichText t, string value, int width)
        {
            t.Width = width;
            t.Value = value;
            t.Update();
            return t;
        }

        private static void With(bool alignRight, bool reorder, System.Action act)
        {
            Config saved = SubModule.Cfg;
            // The old settings are restored in finally, so a failing assertion doesn't leave the
            // swapped ones for later tests.
            SubModule.Cfg = new Config { AlignRight = alignRight, Reorder = reorder };
            try { act(); }
            finally { SubModule.Cfg = saved; }
        }

        [Fact]
        public void TextValuesAreShaped()
        {
            // The mark on the first letter is dropped, lam and alef join into one final-form
            // ligature, and the parentheses are swapped.
            Assert.Equal("\uFEB3\uFEFC\uFEE1 )1(", Laid("سَلام (1)", 9).Value);
        }

        [Fact]
        public void RichTextIsShapedWithItsTagsAndEditableTextIsLeftAsTyped()
        {
            // RichText keeps its tags around the shaped ligature, while EditableText keeps its
            // Value exactly as typed.
            Assert.Equal("<b>\uFEFB</b>", Laid(new RichText(), "<b>لا</b>", 2).Value);
            Assert.Equal("لا", Laid(new EditableText(), "لا", 2).Value);
        }

        [Fact]
        public void LinesArePlacedInVisualOrder()
        {
            // The width of 8 fits the line exactly, so there is no padding. The left-to-right run
            // "12 ab" keeps its order, and the Arabic word comes last, read from the right.
            Assert.Equal(new[] { "12 ab \uFE90\uFE91" }, Laid("بب 12 ab", 8).Lines);
        }

        [Fact]
        public void LinesAreReorderedOnlyWhereTheyShould()
        {
            // An EditableText of plain letters is not reordered, but one already in presentation
            // forms is. With Reorder off, Text stays in logical order.
            Assert.Equal(new[] { "بت" }, Laid(new EditableText(), "بت", 2).Lines);
            Assert.Equal(new[] { "\uFE96\uFE91" }, Laid(new EditableText(), "\uFE91\uFE96", 2).Lines);
            With(true, false, () => Assert.Equal(new[] { "\uFE91\uFE96" }, Laid("بت", 2).Lines));

            // Builds a line by hand. Running OnLine twice must still give the reordered letters
            // once, with the newline left at the end.
            TextLineOutput line = new TextLineOutput();
            IList tokens = (IList)AccessTools.Field(typeof(TextLineOutput), "_tokens").GetValue(line);
            foreach (char c in "بت\n") tokens.Add(new TextTokenOutput(new TextToken(c == '\n' ? TextToken.TokenType.NewLine : TextToken.TokenType.Character, c)));
            Rtl.OnLine(line);
            Rtl.OnLine(line);
            Assert.Equal("تب\n", string.Concat(((IEnumerable)tokens).Cast<TextTokenOutput>().Select(t => t.Token.Token)));
        }

        [Fact]
        public void LeftAlignedArabicIsLaidOutRightAlignedAndSetBack()
        {
            Text text = Laid("بت", 6);
            // Four free cells put ahead of the two letters mean the line was laid out
            // right-aligned, yet the alignment reads Left again afterwards.
            Assert.Equal(new[] { "    \uFE96\uFE91" }, text.Lines);
            Assert.Equal(TextHorizontalAlignment.Left, text.HorizontalAlignment);
            RichText rich = Laid(new RichText(), "بت", 6);
            Assert.Equal(new[] { "    \uFE96\uFE91" }, rich.Lines);
            Assert.Equal(TextHorizontalAlignment.Left, rich.HorizontalAlignment);
        }

        [Fact]
        public void CentredTextAndAlignRightOffAreLeftAlone()
        {
            // In a Center layout, 4 free cells give 2 spaces of padding. With AlignRight off, a
            // Left layout is not padded at all.
            Assert.Equal(new[] { "  \uFE96\uFE91" }, Laid("بت", 6, TextHorizontalAlignment.Center).Lines);
            With(false, true, () => Assert.Equal(new[] { "\uFE96\uFE91" }, Laid("بت", 6).Lines));
        }

        [Fact]
        public void ArabicWordsAreKeptWholeAndTheFlagsSetBack()
        {
            // The stub's wrap with _canBreakWords set would split these four letters over two
            // lines at a width of 3. One line means the word was kept whole, and both flags read
            // back as they were.
            Text text = Laid("بتثج", 3);
            Assert.Single(text.Lines);
            Assert.Equal((true, false), ((bool)AccessTools.Field(typeof(Text), "_canBreakWords").GetValue(text), (bool)AccessTools.Field(typeof(Text), "_resizeTextOnOverflow").GetValue(text)));
            RichText rich = Laid(new RichText(), "بتثج", 3);
            Assert.Single(rich.Lines);
            Assert.Equal(true, AccessTools.Field(typeof(RichText), "_canBreakWords").GetValue(rich));
            // EditableText is wrapped as the stub does it: 3 cells, then 1.
            Assert.Equal(2, Laid(new EditableText(), "بتثج", 3).Lines.Count);
        }

        [Fact]
        public void SearchPlaceholderIsShaped()
        {
            EditableTextWidget search = new EditableTextWidget();
            search.DefaultSearchText = "لا";
            Assert.Equal("\uFEFB", search.DefaultSearchText);
        }

        [Fact]
        public void TooltipRowsAreLaidOutRightToLeftInArabicOnly()
        {
            foreach (string language in new[] { "Arabic", "English" })
            {
                MBTextManager.ActiveTextLanguage = language;
                TooltipPropertyWidget row = new TooltipPropertyWidget { ValueBackgroundSpriteWidget = new ListPanel(), DefinitionLabelContainer = new Widget { MarginLeft = 10 }, ValueLabel = new RichTextWidget() };
                // This row has only a margin set, so Update must run without the stack panel or
                // the value label. Its margin of 20 is expected unchanged in both languages.
                TooltipPropertyWidget wide = new TooltipPropertyWidget { DefinitionLabelContainer = new Widget { MarginLeft = 20 } };
                row.Update(0);
                wide.Update(0);
                bool arabic = language == "Arabic";
                Assert.Equal(arabic ? TaleWorlds.GauntletUI.Layout.LayoutMethod.HorizontalRightToLeft : TaleWorlds.GauntletUI.Layout.LayoutMethod.HorizontalLeftToRight, row.ValueBackgroundSpriteWidget.StackLayout.LayoutMethod);
                Assert.Equal((arabic ? 14f : 10f, 20f), (row.DefinitionLabelContainer.MarginLeft, wide.DefinitionLabelContainer.MarginLeft));
                Assert.Equal(arabic ? HorizontalAlignment.Center : HorizontalAlignment.Left, row.ValueLabel.HorizontalAlignment);
            }
        }
    }
}
