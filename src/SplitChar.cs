/*
 * Tells iText where a line may break: at punctuation, separators, control characters, space, '-',
 * '.', ',', '+', non-breaking space, or characters in the CJK and related ranges. When chunks
 * exist, the chunk's Unicode equivalent is tested, with the index clamped to the last chunk.
 */
using System;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace PDFWriter
{
	public class SplitChar : ISplitCharacter 
	{
		public bool IsSplitCharacter(int start, int current, int end, char[] cc, PdfChunk[] ck) {
			char c;
			
			//This is copied from DefaultSplitCharacter.
			if (ck == null) 
				c = cc[current];
			else 
				c = (char)ck[Math.Min(current, ck.Length - 1)].GetUnicodeEquivalent(cc[current]);

			if (Char.IsPunctuation(c)) 
				return true;
			if (Char.IsSeparator(c)) 
				return true;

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
