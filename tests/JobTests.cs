/*
 * End-to-end tests that run the built program on a copy of the example folder and inspect the PDF
 * it writes through iTextSharp's PdfReader. xUnit builds one ExampleRun for the whole class and
 * hands it to the constructor, so most tests read the same output, exit code and reader. Tests
 * that need changed input copy the example again, edit files there and run the program once more.
 * Text is found by searching a page's raw content stream for the literal "(text)Tj", so only
 * strings written as one show-text operator are seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using iTextSharp.text.pdf;
using Xunit;
using Bookmark = System.util.INullValueDictionary<string, object>;

namespace PDFWriter.Tests
{
	/// <summary>
	/// One test a job of the program, each on the PDF that the program writes for example/.
	/// </summary>
	public class JobTests : IClassFixture<ExampleRun>
	{
		private readonly ExampleRun _run;

		/// <summary>
		/// xUnit passes in the fixture it created once for this class; no test writes to it.
		/// </summary>
		public JobTests(ExampleRun run) {
			_run = run;
		}

		private string Page(int page) {
			return ProgramRun.PageText(_run.Reader, page);
		}

		/// <summary>
		/// Scans pages from 1 upward and returns the first whose stream holds the text; First
		/// throws InvalidOperationException when no page matches, which the pagination test relies
		/// on.
		/// </summary>
		private int PageShowing(string text) {
			return Enumerable.Range(1, _run.Reader.NumberOfPages).First(page => Page(page).Contains("(" + text + ")Tj"));
		}

		/// <summary>
		/// A bookmark's Page value starts with the page number followed by a space, so a value
		/// beginning "3 " gives 3.
		/// </summary>
		private static int PageOf(Bookmark bookmark) {
			return int.Parse(((string)bookmark["Page"]).Split(' ')[0]);
		}

		/// <summary>
		/// Prints titles comma-separated, with each bookmark's children in brackets after it,
		/// recursing while Kids is not null: a parent A with kids B and C prints "A [B, C]".
		/// </summary>
		private static string Tree(IList<Bookmark> bookmarks) {
			return string.Join(", ", bookmarks.Select(b => b["Title"] + (b["Kids"] == null ? "" : " [" + Tree((IList<Bookmark>)b["Kids"]) + "]")));
		}

		/// <summary>
		/// Walks the outline depth-first, each bookmark before its descendants, so Single can
		/// search every level at once.
		/// </summary>
		private static IEnumerable<Bookmark> Flatten(IList<Bookmark> bookmarks) {
			return bookmarks.SelectMany(b => new[] { b }.Concat(b["Kids"] == null ? new Bookmark[0] : Flatten((IList<Bookmark>)b["Kids"])));
		}

		[Fact]
		public void Compile_ReportsEachPageAndWritesThemInContentsOrder() {
			string[] pages = { "guide_at.html", "index.html", "lists.html", "guide__tables_at.html", "customers.html", "guide__drafts_at.html", "reference_at.html", "breaks.html" };
			Assert.Equal(0, _run.ExitCode);
			Assert.StartsWith("Starting compilation of [contents.xml] to [out.pdf].", _run.Output);
			Assert.Contains("Compilation of [out.pdf] completed.", _run.Output);
			// The captured group is the bracketed file name; both the cleansing and the adding
			// step must log the same files in contents order.
			Assert.Equal(pages, Regex.Matches(_run.Output, @"Cleansing the HTML of file \[(.*)\]").Select(m => m.Groups[1].Value));
			Assert.Equal(pages, Regex.Matches(_run.Output, @"Adding content to PDF for file \[(.*)\]").Select(m => m.Groups[1].Value));
			// Sorted order plus eight distinct values means each chapter title first shows on a
			// later page than the one before it.
			int[] firstPages = new[] { "User guide", "Overview", "Lists and links", "Tables", "Customers", "Drafts", "Reference", "Page breaks" }.Select(PageShowing).ToArray();
			Assert.Equal(firstPages.OrderBy(p => p), firstPages);
			Assert.Equal(8, firstPages.Distinct().Count());
		}

		[Fact]
		public void PageSize_IsLetterByDefaultAndA4OrLegalInAnyCase() {
			// 612 by 792 points is US Letter.
			Assert.Equal(new[] { 612f, 792f }, new[] { _run.Reader.GetPageSize(1).Width, _run.Reader.GetPageSize(1).Height });
			// Each run writes A4.pdf or Legal.pdf into the shared folder beside out.pdf; 842 and
			// 1008 points are the A4 and Legal heights.
			foreach ((string size, float height) in new[] { ("A4", 842f), ("Legal", 1008f) }) {
				ProgramRun.Run(_run.Folder, out int exitCode, "contents.xml", size + ".pdf", size);
				PdfReader reader = new PdfReader(Path.Combine(_run.Folder, size + ".pdf"));
				Assert.Equal(0, exitCode);
				Assert.Equal(height, reader.GetPageSize(reader.NumberOfPages).Height);
			}
		}

		[Fact]
		public void HeaderAndFooter_StandOnEveryPageWithSilverRules() {
			for (int page = 1; page <= _run.Reader.NumberOfPages; page++) {
				Assert.Contains("(Example documentation set)Tj", Page(page));
				// RG sets the stroke colour; 192/255 gives 0.75294, and each page must stroke in
				// it exactly twice.
				Assert.Equal(2, Regex.Matches(Page(page), "0.75294 0.75294 0.75294 RG").Count);
			}
			foreach (string banner in new[] { "User guide", "Customers", "Drafts", "Page breaks" }) {
				// The banner must follow a switch to font F1 at 10 points, checked on the first
				// page showing each banner.
				Assert.Contains("/F1 10 Tf\n(" + banner + ")Tj", Page(PageShowing(banner)));
			}
		}

		[Fact]
		public void Bookmarks_NestAsChaptersWithNotForPdfChaptersUnderTheCategorization() {
			IList<Bookmark> bookmarks = SimpleBookmark.GetBookmark(_run.Reader);
			Assert.Equal("User guide [Overview, Lists and links, Tables [Customers], Other objects [Drafts]], Reference [Page breaks]", Tree(bookmarks));
			// The grouping bookmark has no page file of its own; it must point to the page where
			// Drafts first shows.
			Bookmark group = Flatten(bookmarks).Single(b => (string)b["Title"] == "Other objects");
			Assert.Equal(PageShowing("Drafts"), PageOf(group));
			Assert.Equal(PageShowing("Customers"), PageOf(Flatten(bookmarks).Single(b => (string)b["Title"] == "Customers")));

			// A not-for-PDF chapter two levels down is gathered once, by its own parent.
			string folder = ProgramRun.CopyExample();
			XmlDocument contents = new XmlDocument();
			contents.Load(Path.Combine(folder, "contents.xml"));
			// AppendChild on a node already in the document moves it, so Drafts now sits only
			// under Tables.
			contents.SelectSingleNode("//chapter[@name='Tables']").AppendChild(contents.SelectSingleNode("//chapter[@name='Drafts']"));
			contents.Save(Path.Combine(folder, "contents.xml"));
			// The page file is renamed to match the chapter's new place before the run.
			File.Move(Path.Combine(folder, "guide__drafts_at.html"), Path.Combine(folder, "guide__tables__drafts_at.html"));
			ProgramRun.Run(folder, out _, "contents.xml", "out.pdf");
			Assert.Equal("User guide [Overview, Lists and links, Tables [Customers, Other objects [Drafts]]], Reference [Page breaks]",
				Tree(SimpleBookmark.GetBookmark(new PdfReader(Path.Combine(folder, "out.pdf")))));
		}

		[Fact]
		public void HtmlContent_LinksToTheWebAndToOtherPagesAndShowsImages() {
			int listsPage = PageShowing("Lists and links");
			// Collects the action dictionary (A) of every annotation on the lists page.
			List<PdfDictionary> actions = _run.Reader.GetPageN(listsPage).GetAsArray(PdfName.Annots).ArrayList
				.Select(a => ((PdfDictionary)PdfReader.GetPdfObject(a)).GetAsDict(PdfName.A)).ToList();
			Assert.Contains(actions, a => PdfName.Uri.Equals(a.Get(PdfName.S)) && a.Get(PdfName.Uri).ToString() == "https://www.example.com/");
			// Exactly one GoTo action must exist; its destination array starts with a reference to
			// the target page.
			PdfArray target = (PdfArray)PdfReader.GetPdfObject(actions.Single(a => PdfName.Goto.Equals(a.Get(PdfName.S))).Get(PdfName.D));
			// Compares object numbers, since the page reference in the destination is an indirect
			// object.
			Assert.Equal(_run.Reader.GetPageOrigRef(PageShowing("Customers")).Number, ((PdfIndirectReference)target[0]).Number);

			PdfDictionary images = _run.Reader.GetPageN(PageShowing("Overview")).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
			// Single also requires the Overview page to hold exactly one XObject.
			Assert.Equal(PdfName.Image, images.GetAsStream(images.Keys.Single()).Get(PdfName.Subtype));
		}

		[Fact]
		public void Tables_RenderWithAnEmptyCellAndStyledHeaderCells() {
			string page = Page(PageShowing("Customers"));
			// [\s\S]* spans newlines, so header texts must come before the row values in stream
			// order.
			Assert.Matches(@"\(Id\)Tj[\s\S]*\(Name\)Tj[\s\S]*\(Ann\)Tj[\s\S]*\(2\)Tj", page);
			// Lowercase rg sets the fill colour, here silver.
			Assert.Contains("0.75294 0.75294 0.75294 rg", page);
			// A .NET stack trace has lines starting with " at " and the method's full name, so no
			// exception from the program's namespace was printed.
			Assert.DoesNotContain(" at PDFWriter.", _run.Output);
		}

		[Fact]
		public void Lists_ShowBulletsAndNumbersInTheItemStyle() {
			string page = Page(PageShowing("Lists and links"));
			foreach (string item in new[] { "-", "Apples", "Pears", "1.", "First", "2.", "Second" }) {
				// 0 0 0.50196 is RGB 0, 0, 128 out of 255, navy, set right before each marker and
				// item text.
				Assert.Contains("0 0 0.50196 rg\n(" + item + ")Tj", page);
			}
		}

		[Fact]
		public void Stylesheet_AppliesRulesAndDropsTvSections() {
			// The heading is set at 16 points with fill RGB 0, 51, 102 out of 255.
			Assert.Contains("16 Tf\n0 0.2 0.4 rg\n(Overview)Tj", Page(PageShowing("Overview")));
			PdfDictionary fonts = _run.Reader.GetPageN(PageShowing("Overview")).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Font);
			Assert.Contains(fonts.Keys, key => fonts.GetAsDict(key).Get(PdfName.Basefont).ToString() == "/Helvetica-Oblique");
			for (int page = 1; page <= _run.Reader.NumberOfPages; page++) {
				// 1 0 0 rg is a pure red fill, which no page may use.
				Assert.DoesNotContain("1 0 0 rg", Page(page));
			}
		}

		[Fact]
		public void Pagination_HidesDisplayNoneAndBreaksPages() {
			// The exception from First shows the hidden text stands on no page.
			Assert.Throws<InvalidOperationException>(() => PageShowing("This paragraph is hidden."));
			int ends = PageShowing("This page ends here.");
			Assert.Equal(ends + 1, PageShowing("This text starts a new page."));
			Assert.Equal(ends + 2, PageShowing("So does this one."));

			// A section header with its table moves to a new page when the room above the footer is too little.
			string folder = ProgramRun.CopyExample();
			// Thirty-four filler paragraphs leave too little room for the section header with its
			// six-row table.
			File.WriteAllText(Path.Combine(folder, "breaks.html"), "<html><body><div id=\"divBanner\">Page breaks</div><div id=\"divContent\">"
				+ string.Concat(Enumerable.Range(1, 34).Select(line => "<p>Filler " + line + "</p>"))
				+ "<p class=\"clsSectionHeader\">Section</p>\n<blockquote><table border=\"1\">"
				+ string.Concat(Enumerable.Range(1, 6).Select(row => "<tr><td>Row " + row + "</td></tr>"))
				+ "</table></blockquote></div></body></html>");
			ProgramRun.Run(folder, out _, "contents.xml", "out.pdf");
			PdfReader reader = new PdfReader(Path.Combine(folder, "out.pdf"));
			Assert.Contains("(Filler 34)Tj", ProgramRun.PageText(reader, reader.NumberOfPages - 1));
			// The header and every row must all land on the last page, after the page holding the
			// last filler.
			Assert.Matches(@"\(Section\)Tj[\s\S]*\(Row 1\)Tj[\s\S]*\(Row 6\)Tj", ProgramRun.PageText(reader, reader.NumberOfPages));
		}

		[Fact]
		public void LineBreaking_HyphenatesALongWordAtACapital() {
			// The string closing with a hyphen shows the word was cut just before a capital
			// letter.
			Assert.Contains("AndRegionalPricing-)Tj", Page(PageShowing("Reference")));
		}

		[Fact]
		public void Errors_PrintTidyWarningsAndStopOnAnUnreadablePage() {
			Assert.Contains("Warning: <img> lacks \"alt\" attribute", _run.Output);
			// The run with a warning still completes: PageShowing would throw if the Overview page
			// were missing.
			Assert.True(PageShowing("Overview") > 0);

			string folder = ProgramRun.CopyExample();
			File.Delete(Path.Combine(folder, "lists.html"));
			// Reuses the copied folder, now without lists.html; the output must hold both the
			// program's own message and the .NET file-not-found text.
			string output = ProgramRun.Run(folder, out int exitCode, "contents.xml", "out.pdf");
			Assert.Equal(1, exitCode);
			Assert.Contains("lists.html\" is not a file", output);
			Assert.Contains("Could not find file", output);

			// A page whose cleaned HTML is not well-formed XML stops the run in the same way.
			File.WriteAllText(Path.Combine(folder, "lists.html"), "<html><body><div id=\"divBanner\">Lists</div><div id=\"divContent\"><p v:shapes=\"s1\">Text</p></div></body></html>");
			// lists.html exists again, but the undeclared v prefix makes the XML parser fail, and
			// the run still ends with exit code 1.
			output = ProgramRun.Run(folder, out exitCode, "contents.xml", "out.pdf");
			Assert.Equal(1, exitCode);
			Assert.Contains("'v' is an undeclared prefix", output);
		}
	}
}
