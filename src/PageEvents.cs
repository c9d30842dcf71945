using System;
using System.Reflection;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace PDFWriter
{
	/// <summary>
	/// Page event handler shared with renderers so they can read where the last paragraph ended.
	/// </summary>
	public class PageEvents : PdfPageEventHelper {
		private float _pagePosition;
		public float PagePosition { get { return _pagePosition; } }
		public override void OnSectionEnd(PdfWriter writer, Document document, float position)
		{
			base.OnSectionEnd (writer, document, position);
		}
		
		public override void OnParagraphEnd(PdfWriter writer, Document document, float paragraphPosition)
		{
			// PagePosition is the distance from the last paragraph's end down to the bottom of the
			// page's body, the bottom margin plus the footer's band, which is the space left on the
			// page. The writer hands its PdfDocument here, whose IndentBottom the port keeps
			// non-public, so it is read by reflection.
			_pagePosition = paragraphPosition - (float)typeof(PdfDocument).GetProperty("IndentBottom", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(document);
			base.OnParagraphEnd (writer, document, paragraphPosition);
		}

		public override void OnGenericTag(PdfWriter writer, Document document, Rectangle rect, String text) {
			base.OnGenericTag (writer, document, rect, text);
		}
		
	}
}
