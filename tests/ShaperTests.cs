/*
 * Calls CysaLix.Core's ArabicShaper directly: how characters are classed by direction, how Arabic
 * is detected, the joining forms letters take, bracket mirroring, and the visual order of mixed
 * runs.
 */
using System.Linq;
using CysaLix.Core;
using Xunit;

namespace CysaLix.Tests
{
    public class ShaperTests : Game
    {
        [Fact]
        public void LibraryClassifiesAndFindsArabic()
        {
            Assert.Equal(new[] { Dir.R, Dir.L, Dir.N, Dir.L, Dir.N }, new[] { 'ب', '٣', '،', 'a', ' ' }.Select(ArabicShaper.Classify).ToArray());
            Assert.True(ArabicShaper.HasArabic("x \uFEFB"));
            Assert.False(ArabicShaper.HasArabic(null));
            Assert.Equal((false, true), (ArabicShaper.HasPresentationForms("ب"), ArabicShaper.HasPresentationForms("\uFEFB")));
            Assert.Equal((true, false), (ArabicShaper.IsArabicAny('\uFEFB'), ArabicShaper.IsArabicBase('\uFEFB')));
        }

        [Fact]
        public void LettersTakeTheirFormFromTheNeighboursTheyJoin()
        {
            // Three joined letters take initial, medial and final forms; the lone letter after the
            // space stays isolated.
            Assert.Equal("\uFE91\uFE92\uFE90 \uFE8F", ArabicShaper.Shape("ببب ب"));
            Assert.Equal("\uFE91\uFEAA\uFE8F", ArabicShaper.Shape("بدب"));
            Assert.Equal("\uFEFB \uFE91\uFEFC", ArabicShaper.Shape("لا بلا"));
            Assert.Equal("\uFE91\uFE90", ArabicShaper.Shape("بَب"));
            Assert.Equal("\uFE8F<b>\uFE8F</b> a < b", ArabicShaper.Shape("ب<b>ب</b> a < b", true));
        }

        [Fact]
        public void BracketsAreMirroredUnlessLatinStandsOnBothSides()
        {
            // A bracket keeps its shape only when the nearest letters on both sides, spaces
            // skipped, are Latin. The ")" after x faces "a" across the space, and the "(" in a(b
            // sits between a and b; the other two brackets are swapped.
            Assert.Equal("\uFE8F )x) a(b(", ArabicShaper.Shape("ب (x) a(b)"));
        }

        [Fact]
        public void NumbersAndLatinRunsKeepTheirOrder()
        {
            // Each entry is the source index shown at that visual position. In this case "3.5%"
            // keeps indices 2 to 5 in order, then the space and the Arabic letter follow.
            Assert.Equal(new[] { 2, 3, 4, 5, 1, 0 }, ArabicShaper.VisualOrder("ب 3.5%".ToCharArray()));
            Assert.Equal(new[] { 2, 3, 4, 1, 0 }, ArabicShaper.VisualOrder("ب ١٫٥".ToCharArray()));
            Assert.Equal(new[] { 2, 3, 1, 0 }, ArabicShaper.VisualOrder("ب ۱۲".ToCharArray()));
            Assert.Equal(new[] { 6, 5, 2, 3, 4, 1, 0 }, ArabicShaper.VisualOrder("ب a b ب".ToCharArray()));
            Assert.Empty(ArabicShaper.VisualOrder(new char[0]));
        }
    }
}
