/*
 * Unit tests for the style layer: CSSStyle turns declaration text into typed values read back with
 * CSSValue, CSSStyleMgr loads stylesheet text and answers effective styles, fonts and colours, and
 * Renderer and TableRenderer build iTextSharp elements from XML fragments using those rules. The
 * two classes in the "Style tables" collection share CSSStyleMgr's static tables, so xUnit runs
 * them one at a time; every rule loaded stays visible to later tests, which is why each test's
 * selectors use names no other test uses.
 */
using System.Linq;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace PDFWriter.Tests
{
	/// <summary>
	/// CSSStyle's parsing of declarations.
	/// </summary>
	public class CSSStyleTests
	{
		private static string Sides(CSSStyle style, string name) {
			// Fills each side name into the property pattern, so "padding-{0}" reads padding-top,
			// padding-right, padding-bottom and padding-left, joined by spaces.
			return string.Join(" ", new[] { "top", "right", "bottom", "left" }.Select(side => style.CSSValue(string.Format(name, side))));
		}

		[Fact]
		public void Shorthands_SetTopRightBottomLeftFromOneToFourValues() {
			Assert.Equal("2 2 2 2", Sides(new CSSStyle("td", "padding: 2px"), "padding-{0}"));
			// Two values give top and bottom, then right and left; three give top, right and left,
			// and bottom.
			Assert.Equal("1 2 1 2", Sides(new CSSStyle("td", "padding: 1px 2px"), "padding-{0}"));
			Assert.Equal("1 2 3 2", Sides(new CSSStyle("td", "padding: 1px 2px 3px"), "padding-{0}"));
			// The test expects 1em to read as 0 while px values keep their number.
			Assert.Equal("1 2 3 0", Sides(new CSSStyle("td", "padding: 1px 2px 3px 1em"), "padding-{0}"));
			// The keywords read as widths: thin 1, medium 2, thick 4, none 0.
			Assert.Equal("1 2 4 0", Sides(new CSSStyle("td", "border-width: thin medium thick none"), "border-{0}-width"));
			Assert.Equal("3 3 3 3", Sides(new CSSStyle("td", "border-width: 3px"), "border-{0}-width"));
			Assert.Equal("red blue red blue", Sides(new CSSStyle("td", "border-color: red blue"), "border-{0}-color"));
			Assert.Equal("red blue green blue", Sides(new CSSStyle("td", "border-color: red blue green"), "border-{0}-color"));
			// A per-side shorthand splits into a numeric width and the colour string as written.
			CSSStyle side = new CSSStyle("td", "border-bottom: 2px solid #ff0000");
			Assert.Equal(2, side.CSSValue("border-bottom-width"));
			Assert.Equal("#ff0000", side.CSSValue("border-bottom-color"));
		}

		[Fact]
		public void FontDeclarations_BecomeStyleFlags() {
			Assert.Equal(1, new CSSStyle("p", "font-weight: bold").CSSValue("font-weight"));
			Assert.Equal(1, new CSSStyle("p", "font-weight: 700").CSSValue("font-weight"));
			// Only bold and 700 read as 1; bolder reads as 0.
			Assert.Equal(0, new CSSStyle("p", "font-weight: bolder").CSSValue("font-weight"));
			Assert.Equal(Font.ITALIC, new CSSStyle("p", "font-style: oblique").CSSValue("font-style"));
			Assert.Equal(0, new CSSStyle("p", "font-style: normal").CSSValue("font-style"));
			// Decoration keywords OR together into one flag value; none adds nothing, and a value
			// with no known keyword stores null.
			Assert.Equal(Font.UNDERLINE | Font.STRIKETHRU, new CSSStyle("p", "text-decoration: underline line-through").CSSValue("text-decoration"));
			Assert.Equal(Font.UNDERLINE, new CSSStyle("p", "text-decoration: none underline").CSSValue("text-decoration"));
			Assert.Null(new CSSStyle("p", "text-decoration: blink").CSSValue("text-decoration"));
		}

		[Fact]
		public void LayoutDeclarations_StoreKnownKeywordsOnly() {
			// Property names and keywords match in any letter case, and the colour is stored
			// lowercase.
			CSSStyle style = new CSSStyle("p", "Text-Align: JUSTIFY; vertical-align: text-bottom; keep-together: always; page-break-before: always; page-break-after: auto; color: Navy");
			Assert.Equal(Element.ALIGN_JUSTIFIED, style.CSSValue("text-align"));
			Assert.Equal(Element.ALIGN_BOTTOM, style.CSSValue("vertical-align"));
			Assert.Equal(true, style.CSSValue("keep-together"));
			Assert.Equal(true, style.CSSValue("page-break-before"));
			// auto stores nothing, so a missing value and auto read the same.
			Assert.Null(style.CSSValue("page-break-after"));
			Assert.Equal("navy", style.CSSValue("color"));
			// Unknown keywords leave the property unset.
			Assert.Null(new CSSStyle("p", "text-align: start; vertical-align: sub; keep-together: auto").CSSValue("text-align"));
		}
	}

	/// <summary>
	/// CSSStyleMgr keeps its rules in static tables, so each test names its own classes and
	/// elements, and the tests that load rules run one at a time.
	/// </summary>
	[Collection("Style tables")]
	public class CSSStyleMgrTests
	{
		private static readonly Font Base = new Font(Font.HELVETICA, 10, Font.NORMAL);

		/// <summary>
		/// FontFactory moves bold and italic into the font's face, so the face tells them.
		/// </summary>
		private static string Face(Font font) {
			// PostscriptFontName shows bold and italic; underline is not part of the face, so it
			// is added by hand.
			return font.GetCalculatedBaseFont(false).PostscriptFontName + (font.IsUnderlined() ? " underlined" : "");
		}

		/// <summary>
		/// Components on the 0 to 255 scale; internal so the renderer tests reuse it.
		/// </summary>
		internal static string Rgb(BaseColor color) {
			return color.R + " " + color.G + " " + color.B;
		}

		[Fact]
		public void LoadCSSStyles_DropsDeviceMediaKeepsFirstRuleAndMergesPrintAndPdf() {
			// Within plain rules the first .mfirst wins completely: its later duplicate adds
			// neither colour nor font size. The tv block is dropped, and print rules merge in,
			// adding italic to .mfirst and replacing the colour of .mprint.
			CSSStyleMgr.LoadCSSStyles(".mfirst { color: red } .mfirst { color: blue; font-size: 9pt } .mprint { color: red }"
				+ " @media tv { .mtv { color: red } } @media print { .mfirst { font-style: italic } .mprint { color: green } }");
			Assert.Null(CSSStyleMgr.GetEffectiveStyle("p", "mtv", "").CSSValue("color"));
			CSSStyle first = CSSStyleMgr.GetEffectiveStyle("p", "mfirst", "");
			Assert.Equal("red", first.CSSValue("color"));
			Assert.Null(first.CSSValue("font-size"));
			Assert.Equal(Font.ITALIC, first.CSSValue("font-style"));
			Assert.Equal("green", CSSStyleMgr.GetEffectiveStyle("p", "mprint", "").CSSValue("color"));

			CSSStyleMgr.LoadCSSStyles(".mpdf { color: red } @media pdf { .mpdf { color: blue } } @media print { .mpdf { color: green } }");
			// Where pdf and print both style a class, the pdf rule wins.
			Assert.Equal("blue", CSSStyleMgr.GetEffectiveStyle("p", "mpdf", "").CSSValue("color"));
		}

		[Fact]
		public void Cascades_PutClassOverElementAndParentSelectorsOverBoth() {
			CSSStyleMgr.LoadCSSStyles("ordel { font-size: 8pt; text-align: left } .ordcl { font-size: 9pt; text-align: right } ordel.ordx { font-size: 10pt }"
				+ " table.ordtb ordel { font-size: 11pt } table.ordtb ordel.ordx { font-size: 12pt } table ordel.ordx { text-align: center }"
				+ " table ordel { font-size: 14pt; text-align: justify }");
			// Traced sizes: element 8, class 9, element with class 10, parent-qualified element
			// 11, parent-qualified element with class 12, inline 13, and an unqualified parent
			// selector 14 over the element's own 8.
			Assert.Equal(8, CSSStyleMgr.GetEffectiveFont("ordel", "", Base, "").Size);
			Assert.Equal(9, CSSStyleMgr.GetEffectiveFont("ordel", "ordcl", Base, "").Size);
			Assert.Equal(10, CSSStyleMgr.GetEffectiveFont("ordel", "ordx", Base, "").Size);
			Assert.Equal(11, CSSStyleMgr.GetEffectiveFont("ordel", "", Base, "table", "ordtb", "").Size);
			Assert.Equal(12, CSSStyleMgr.GetEffectiveFont("ordel", "ordx", Base, "table", "ordtb", "").Size);
			Assert.Equal(13, CSSStyleMgr.GetEffectiveFont("ordel", "ordx", Base, "table", "ordtb", "font-size: 13pt").Size);
			Assert.Equal(14, CSSStyleMgr.GetEffectiveFont("ordel", "", Base, "table", "", "").Size);
			Assert.Equal(Element.ALIGN_RIGHT, CSSStyleMgr.GetEffectiveStyle("ordel", "ordcl", "").CSSValue("text-align"));
			// The parent selector's justify beats the element's left, and the parent selector with
			// class beats both.
			Assert.Equal(Element.ALIGN_JUSTIFIED, CSSStyleMgr.GetEffectiveStyle("ordel", "", null, "table", "", "").CSSValue("text-align"));
			Assert.Equal(Element.ALIGN_CENTER, CSSStyleMgr.GetEffectiveStyle("ordel", "ordx", null, "table", "", "").CSSValue("text-align"));
			Assert.Equal(Element.ALIGN_RIGHT, CSSStyleMgr.GetEffectiveStyle("ordel", "ordx", null, "table", "", "text-align: right").CSSValue("text-align"));
		}

		[Fact]
		public void GetEffectiveFont_ScalesSizesAndCombinesStyleBitsWithTheParent() {
			CSSStyleMgr.LoadCSSStyles(".fpct { font-size: 150% } .fbold { font-weight: bold } .fital { font-style: italic } .fboth { font-weight: bold; font-style: italic; text-decoration: underline }"
				+ " .fhalf { font-size: 10.5pt; text-decoration: underline }");
			// 150% of the base 10 points gives 15.
			Assert.Equal(15, CSSStyleMgr.GetEffectiveFont("p", "fpct", Base, "").Size);
			Assert.Equal(10.5f, CSSStyleMgr.GetEffectiveFont("p", "fhalf", Base, "").Size);
			// An underline from the rule still combines with the parent's underline.
			Assert.Equal("Helvetica underlined", Face(CSSStyleMgr.GetEffectiveFont("p", "fhalf", new Font(Font.HELVETICA, 10, Font.UNDERLINE), "")));
			Assert.Equal("Helvetica-Bold", Face(CSSStyleMgr.GetEffectiveFont("p", "fbold", Base, "")));
			// Style bits OR with the parent's: a bold rule on an italic parent gives bold oblique.
			Assert.Equal("Helvetica-BoldOblique", Face(CSSStyleMgr.GetEffectiveFont("p", "fbold", new Font(Font.HELVETICA, 10, Font.ITALIC), "")));
			// The inline normal weight leaves only the class's italic.
			Assert.Equal("Helvetica-Oblique", Face(CSSStyleMgr.GetEffectiveFont("p", "fital", Base, "font-weight: normal")));
			Assert.Equal("Helvetica-BoldOblique", Face(CSSStyleMgr.GetEffectiveFont("p", "fital", new Font(Font.HELVETICA, 10, Font.BOLD), "")));
			Assert.Equal("Helvetica-BoldOblique underlined", Face(CSSStyleMgr.GetEffectiveFont("p", "fboth", Base, "")));
			// With no rule, the parent's bold and italic both carry through.
			Assert.Equal("Helvetica-BoldOblique", Face(CSSStyleMgr.GetEffectiveFont("p", "", new Font(Font.HELVETICA, 10, Font.BOLDITALIC), "")));
		}

		[Fact]
		public void ClassAndElementFonts_IgnoreAnUndefinedParentStyle() {
			CSSStyleMgr.LoadCSSStyles("undefw { font-weight: normal } undefi { font-style: italic; font-size: 8pt } .undefw { font-weight: normal } .undefi { font-style: italic }");
			// A font built by name with no explicit style or size.
			Font undefined = FontFactory.GetFont("Helvetica");
			Assert.Equal("Helvetica", Face(CSSStyleMgr.GetElementFont("undefw", undefined)));
			Assert.Equal("Helvetica-Oblique", Face(CSSStyleMgr.GetElementFont("undefi", undefined)));
			Assert.Equal(8, CSSStyleMgr.GetElementFont("undefi", undefined).Size);
			Assert.Equal("Helvetica", Face(CSSStyleMgr.GetClassFont("undefw", undefined)));
			Assert.Equal("Helvetica-Oblique", Face(CSSStyleMgr.GetClassFont("undefi", undefined)));
			// With no matching class rule, the same font instance comes back.
			Assert.Same(undefined, CSSStyleMgr.GetClassFont("nosuchclass", undefined));
		}

		[Fact]
		public void GetColorValue_ReadsHexShortHexRgbAndNamesElseBlack() {
			// Each hex pair is one component: 33, 66 and 99 hex are 51, 102 and 153.
			Assert.Equal("51 102 153", Rgb(CSSStyleMgr.GetColorValue("#336699")));
			Assert.Equal("1 2 3", Rgb(CSSStyleMgr.GetColorValue("rgb(1, 2, 3)")));
			Assert.Equal("0 0 128", Rgb(CSSStyleMgr.GetColorValue("navy")));
			Assert.Equal("0 0 0", Rgb(CSSStyleMgr.GetColorValue("nosuchcolour")));
			// Each short hex digit counts twice, so f becomes ff, 255.
			Assert.Equal("255 255 255", Rgb(CSSStyleMgr.GetColorValue("#fff")));
		}
	}

	/// <summary>
	/// The renderers' own rules for font elements and table columns; they read the style tables.
	/// </summary>
	[Collection("Style tables")]
	public class RendererRuleTests
	{
		private static readonly Font Base = new Font(Font.HELVETICA, 10, Font.NORMAL);

		[Fact]
		public void FontElement_SetsSizeAndColourOnTheCodeScale() {
			Renderer renderer = Rendered("<p><font size=\"-1\" color=\"red\">a</font><font size=\"small\">b</font><font size=\"0\">c</font><font size=\"+1\">d</font><font size=\"14pt\">e</font><font size=\"10.5pt\">f</font></p>");
			// Traced sizes: -1 and small give 9, 0 gives 12, +1 gives 18, and point sizes such as
			// 14pt and 10.5pt are kept as written.
			Assert.Equal("a9 b9 c12 d18 e14 f10.5", string.Join(" ", renderer.PhraseValue.Chunks.Select(chunk => chunk.Content + chunk.Font.Size)));
			Assert.Equal("255 0 0", CSSStyleMgrTests.Rgb(renderer.PhraseValue.Chunks[0].Font.Color));
		}

		[Fact]
		public void NamedAnchors_RenderTheirTextInAndOutOfAParagraph() {
			// Both anchors' texts appear in order in the rendered phrase.
			Assert.Equal("TopEnd", Rendered("<div><a name=\"top\">Top</a><a name=\"end\">End</a></div>").PhraseValue.Content);
		}

		[Fact]
		public void HeaderAndCellContent_IgnorePageBreaksAndKeepTogetherWithNoDocument() {
			// With no document to break or keep on, these styles leave only the text.
			Assert.Equal("Kept", Rendered("<div><p style=\"keep-together: always\">Kept</p></div>").PhraseValue.Content.Trim());
			Assert.Equal("Broken", Rendered("<div><p style=\"page-break-before: always; page-break-after: always\">Broken</p></div>").PhraseValue.Content.Trim());
		}

		[Fact]
		public void TableRender_KeepsCellsWithALoneBreakOrARuleBeforeANestedTable() {
			PdfPRow row = RenderedTable("<tr><td><br/></td><td><hr/><table><tr><td>in</td></tr></table></td></tr>").Rows[0];
			// A cell holding only a break renders as an empty phrase.
			Assert.Equal("", row.GetCells()[0].Phrase.Content);
			// The cell with a rule and a nested table is expected to hold a table of two rows.
			Assert.Equal(2, row.GetCells()[1].Table.Rows.Count);
		}

		private static Renderer Rendered(string content) {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(content);
			// Renders with the shared 10-point Helvetica and a CSSStyle built from null; tests
			// read the result through PhraseValue.
			Renderer renderer = new Renderer(doc.DocumentElement);
			renderer.Render(Base, new CSSStyle(null));
			return renderer;
		}

		[Fact]
		public void TableParse_TakesWidthsFromColgroupOrFirstRowAndSharesTheRest() {
			// The unsized column takes the remaining 70 of 100.
			Assert.Equal(new[] { 30f, 70f }, RenderedTable("<colgroup><col width=\"30%\"/><col/></colgroup><tr><td>a</td><td>b</td></tr>").RelativeWidths);
			// The first row sets widths: 30%, a bare 20 counted as 20, and the remaining 50 split
			// into 25 each for the two cells with no width.
			Assert.Equal(new[] { 30f, 20f, 25f, 25f }, RenderedTable("<tr><td width=\"30%\">a</td><td width=\"20\">b</td><td/><td/></tr><tr><td/><td/><td/><td/></tr>").RelativeWidths);
		}

		private static PdfPTable RenderedTable(string rows) {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<table>" + rows + "</table>");
			TableRenderer table = new TableRenderer(doc.DocumentElement, false);
			table.Parse("");
			Paragraph para = new Paragraph();
			table.Render(para, Base, new CSSStyle(null));
			// Render adds the table to the paragraph, so its first element is the PdfPTable.
			return (PdfPTable)para[0];
		}
	}
}
