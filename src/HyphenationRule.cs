using System;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace PDFWriter
{
	/// <summary>
	/// Hyphenation callback: picks how much of a word fits the remaining width and keeps the rest
	/// in HyphenatedWordPost for the next line.
	/// </summary>
	public class HyphenationRule : IHyphenationEvent 
	{
		protected string post;
		public string HyphenSymbol { get { return "-"; } }
		public string GetHyphenatedWordPre(string word, BaseFont font, float fontSize, float remainingWidth) {
			// Until a split is chosen the whole word carries over, so the early empty return moves
			// all of it to the next line.
			post = word;
			string hyphen = HyphenSymbol;
			float hyphenWidth = font.GetWidthPoint(hyphen, fontSize);
			// If not even the hyphen fits, nothing of the word is placed on this line.
			if (hyphenWidth > remainingWidth) {
				return ""; 
			}
			int len = word.Length;

			int j;
			int wordSegEndPos = 0;
			int lastSplitChar = 0; // if > 0, split here if all fail.
			float w = 0;
			w = hyphenWidth;
			string lower = word.ToLower();
			// Tracks whether the previous character was lowercase so a lower-to-upper change marks
			// a camel-case boundary.
			bool aWordSeg = (word[0] == lower[0] ? true : false);
			for ( j=0; j<len; ++j ) {
				w += font.GetWidthPoint( word[j], fontSize );
				if (w > remainingWidth) {
					break;
				}
				// A split at a capital is preferred over a plain cut when the word overflows, e.g.
				// "GetValue" splits before "V".
				if (word[j] != lower[j] // uppercase is true
					&& aWordSeg != false ) { // while last one in uppercase is false. 
					// That is, word segment end here.
					wordSegEndPos = j;

					aWordSeg = false;  // Consider the first one in lower as a new word segment
				} else if (word[j] == lower[j] && !aWordSeg) { // Use a lower case, 
					aWordSeg = true;
				}
				if (IsSplitCharacter(word[j])) {
					lastSplitChar = j;
				}
			}			

			// Not one character fit, so the word moves whole to the next line.
			if (j <= 0) {
				return "";
			}
			// Only on overflow does a capital or split-character boundary override the raw cut
			// position; the split character wins when it comes later.
			if(w > remainingWidth) {
				if (j > wordSegEndPos && wordSegEndPos > 0 ) {
					j = wordSegEndPos;
					wordSegEndPos--;
				}
				if (lastSplitChar > wordSegEndPos && lastSplitChar > 0) {
					j = lastSplitChar;
				}
			}

			
			post = word.Substring(j);
			// A split character stays on this line and, like the full word, needs no hyphen.
			if (j == lastSplitChar) {
				post = word.Substring(j + 1);
				return word.Substring(0, j + 1);
			}
			if (j == len) {
				return word.Substring(0, j);
			}
			return word.Substring(0, j) + hyphen;
		}

		public string HyphenatedWordPost { get { return post; } }
		private bool IsSplitCharacter(char c) {
			if (c <= ' ' || c == '-' || c == '.' || c == ',' || c == '+' || c == 160) {
				return true;
			}
			if (c < 0x2e80)
				return false;

			if ((c >= 0x2e80 && c < 0xd7a0) // Unified-CJK range...
				|| (c >= 0xf900 && c < 0xfb00) // Compat-CJK...
				|| (c >= 0xfe30 && c < 0xfe50) // Vertical forms...
				|| (c >= 0xff61 && c < 0xffa0)) // Fullwidth katakana...
				return true;

			return false;
		}
	}
}
