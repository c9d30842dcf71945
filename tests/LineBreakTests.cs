/*
 * Unit tests for the hyphenation and split-character rules iTextSharp consults when a line of text
 * overflows.
 */
using iTextSharp.text.pdf;
using Xunit;

namespace PDFWriter.Tests
{
	/// <summary>
	/// The rules iTextSharp calls when a line is full.
	/// </summary>
	public class LineBreakTests
	{
		/// <summary>
		/// Standard Helvetica in CP1252, not embedded, so widths come from the built-in metrics.
		/// </summary>
		private static readonly BaseFont Helvetica = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);

		private static string Pre(HyphenationRule rule, string word, string fits) {
			// Allows exactly the width of fits plus a hyphen, plus 0.1 point, so fits is the
			// longest prefix that may stay.
			return rule.GetHyphenatedWordPre(word, Helvetica, 10, Helvetica.GetWidthPoint(fits + "-", 10) + 0.1f);
		}

		[Fact]
		public void HyphenationRule_SplitsAtCapitalsOrSplitCharactersElseAtTheLastFittingCharacter() {
			HyphenationRule rule = new HyphenationRule();
			// Room reaches "GetValueFr-", yet the cut falls at the capital F.
			Assert.Equal("GetValue-", Pre(rule, "GetValueFromTable", "GetValueFr"));
			Assert.Equal("FromTable", rule.HyphenatedWordPost);
			Assert.Equal("order.", Pre(rule, "order.lineitem", "order.lin"));
			Assert.Equal("lineitem", rule.HyphenatedWordPost);
			// With no capital or split character, the cut falls after the last fitting character.
			Assert.Equal("abcde-", Pre(rule, "abcdefghij", "abcde"));
			Assert.Equal("fghij", rule.HyphenatedWordPost);
			// One point fits nothing, so the whole word carries to the next line.
			Assert.Equal("", rule.GetHyphenatedWordPre("abcdefghij", Helvetica, 10, 1));
			Assert.Equal("abcdefghij", rule.HyphenatedWordPost);
		}

		[Fact]
		public void SplitChar_BreaksAtPunctuationSpacesAndCjkOnly() {
			char[] text = "a,b c\u4e00\u00e9+".ToCharArray();
			SplitChar split = new SplitChar();
			bool[] breaks = new bool[text.Length];
			for (int i = 0; i < text.Length; i++) {
				breaks[i] = split.IsSplitCharacter(0, i, text.Length, text, null);
			}
			Assert.Equal(new[] { false, true, false, true, false, true, false, true }, breaks);
		}
	}
}
