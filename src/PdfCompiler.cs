/*
 * Builds one PDF from a contents XML file whose toc holds nested chapters and content entries,
 * each backed by an HTML page. Main reads the arguments, loads the contents, makes a footer from
 * an entry page's divFooter, and starts the recursive walk. ProcessContent and ProcessChapters
 * descend the chapter tree, and ProcessEntries handles entry pages. Every page then goes through
 * ProcessXhtml, where the native TidyFile writes output.tmp, which is loaded as XML, given a
 * banner header and a bookmark, and rendered. Main sets _sourcePath and _PDFCategorization before
 * the walk, and the first ProcessXhtml call, seen by pageNumber 0, opens the document.
 */
using System;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PDFWriter
{
	class PdfCompiler
	{
		private static string _sourcePath;
		private static string _PDFCategorization;

		/// <summary>
		/// Native call that writes a cleaned copy of the first file to the second path; on a false
		/// result the callers delete that output path.
		/// </summary>
		[DllImport("TidyCHM", SetLastError=true)] 
		private static extern bool TidyFile(string szInputFile, string szOuputFile);

		[DllImport("TidyCHM", SetLastError=true)] 
		private static extern bool LastErrorText(StringBuilder szError, long length);

		static int Main(string[] args) {
			XmlDocument htmlDoc = new XmlDocument();
			PdfWriter pdfWriter = null;
			int success = 0;
			int pageNumber = 0;
			// args[0] is the contents XML path and args[1] the PDF to write, so both are required;
			// args[2] is an optional page size.
			string contentsFileName = args[0];
			string pdfFile = args[1];
			string pagesize = (args.Length > 2 ? args[2] : "");
			Rectangle page = PageSize.Letter;

			// Only "a4" and "legal", in any letter case, change the page; any other or missing
			// value keeps Letter.
			switch (pagesize.ToLower()) {
				case "a4":
					page = PageSize.A4;
					break;
				case "legal":
					page = PageSize.Legal;
					break;
			}
			Document document = new Document(page);

			try {
				FontFactory.RegisterDirectory(Environment.GetEnvironmentVariable("windir") + "\\fonts");
				// _sourcePath keeps everything up to and including the last backslash, and every
				// HTML, CSS and temporary file is read relative to it: "docs\toc.xml" gives
				// "docs\", and a path with no backslash gives an empty prefix.
				int i = contentsFileName.LastIndexOf("\\"); 
				_sourcePath = contentsFileName.Substring(0, i+1);
				string sourceFileName = contentsFileName.Substring(i+1); 
				Console.WriteLine("Starting compilation of [" + sourceFileName + "] to [" + pdfFile + "].");

				document.AddCreator("DBDocumentor");
				pdfWriter = PdfWriter.GetInstance(document, new FileStream(pdfFile, FileMode.Create));
				pdfWriter.PageEvent = new PageEvents();
				XmlDocument docSrc = new XmlDocument();
				docSrc.XmlResolver = null;
				XmlNode body = null;
				XmlNode cssFile = null;
				Font baseFont = null;
				CSSStyle baseStyle = null;
				XmlNode div = null;
				// Read in contents file.
				docSrc.Load(_sourcePath + sourceFileName);
				// Add footer.
				XmlNode newPage = docSrc.DocumentElement.SelectSingleNode("//toc/chapter/content/Entry[1][@FixedContent='False']");
				// The footer comes from the first Entry, in document order, of a chapter directly
				// under a toc, provided it is not fixed content; if there is none, the PDF has no
				// footer.
				if (newPage != null) {
					// If Tidy fails, output.tmp is deleted and the Load below then throws an
					// IOException, which Main reports.
					if (!TidyFile(_sourcePath + newPage.Attributes["IndexKey"].Value + ".html", _sourcePath + "output.tmp")) {
						File.Delete(_sourcePath + "output.tmp");
					}
					htmlDoc.Load(_sourcePath + "output.tmp");
					
					body = htmlDoc.DocumentElement.LastChild;
					cssFile = body.SelectSingleNode("//link[@rel='stylesheet' or @type='text/css']");
					if (cssFile != null) {
						TextReader sr = new StreamReader(_sourcePath + cssFile.Attributes["href"].Value.ToString());
						string css = sr.ReadToEnd();
						sr.Close();
						CSSStyleMgr.LoadCSSStyles(css);
					}
					baseFont = FontFactory.GetFont("Helvetica");
					baseFont = CSSStyleMgr.GetElementFont("body", baseFont);
					baseStyle = CSSStyleMgr.GetEffectiveStyle("body", "");
					// The div with id divFooter, searched for anywhere in the page, is rendered
					// once and becomes the footer under a thin silver top rule.
					div = body.SelectSingleNode("//div[@id='divFooter']");
					Renderer renderer = new Renderer(div);
					renderer.Render(baseFont, baseStyle);
					HeaderFooter footer = new HeaderFooter(renderer.PhraseValue, false);
					footer.BorderWidthTop = 0.1f;
					footer.BorderColorTop = CSSStyleMgr.GetColorValue("silver");
					footer.Border = Rectangle.TOP_BORDER;
					document.Footer = footer;
				} 
				PdfOutline toc = null;
				XmlNode titleNode = docSrc.DocumentElement.SelectSingleNode("//Settings/PDFCategorization");
				// The Settings/PDFCategorization node is required; its text titles the bookmark
				// that groups non-PDF subchapters.
				_PDFCategorization = titleNode.InnerText;

				// The walk starts at the toc node with an empty chapter title, puts its entries
				// first and does no non-PDF grouping at the top level; toc starts null and becomes
				// the root outline once the first page opens the document.
				ProcessContent(ref document, ref pageNumber, "", docSrc.DocumentElement.SelectSingleNode("//toc"), ref toc, ref pdfWriter, true, false);
			} catch (System.Xml.XPath.XPathException xpe) {
				Console.WriteLine(xpe.Message);
				success = 1;
			} catch (DocumentException de) {
				Console.WriteLine(de.Message);
				success = 1;
			} catch (System.IO.IOException ioe) {
				Console.WriteLine(ioe.Message);
				success = 1;
			} catch (XmlException xe) {
				Console.WriteLine(xe.Message);
				success = 1;
			}
			// The document is open only if a page was processed, so a run that fails after its
			// first page still closes and writes what was rendered, yet returns 1.
			if (document.IsOpen()) {
				Console.WriteLine("Writing PDF outout.");
				document.ResetHeader();
				document.ResetFooter();
				document.Close();
				Console.WriteLine("Compilation of [" + pdfFile + "] completed.");
			}
			return success;
		}

		/// <summary>
		/// contentLeads decides whether a chapter's own entries come before or after its PDF
		/// subchapters. Its own subchapters marked not for PDF are gathered under one extra bookmark
		/// titled with the categorization.
		/// </summary>
		internal static void ProcessContent(ref Document document, ref int pageNumber, string chapterTitle, XmlNode chapterNode, ref PdfOutline toc, ref PdfWriter writer, bool contentLeads, bool processNonPDFSubChapters) {
			if (contentLeads) {
				ProcessEntries(ref document, ref pageNumber, chapterTitle, chapterNode, ref toc, ref writer);
			}
			// Chapters with no PDF attribute, or with "yes" or "True", are processed fully,
			// including their own entries and subchapters.
			ProcessChapters(ref document, ref pageNumber, chapterTitle, chapterNode.SelectNodes("./chapter[not(@PDF) or @PDF='yes' or @PDF='True']"), ref toc, ref writer, true);

			if (!contentLeads) {
				ProcessEntries(ref document, ref pageNumber, chapterTitle, chapterNode, ref toc, ref writer);
			}

			if (processNonPDFSubChapters){
				XmlNodeList subchapters = chapterNode.SelectNodes("./chapter[@PDF='no' or @PDF='False']");
				if (subchapters.Count > 0) {
					// The grouping bookmark starts with no destination, and ProcessXhtml later
					// gives it the first grouped chapter's page. With outputEntries false, grouped
					// chapters add only their own _at.html page.
					PdfOutline _outline = new PdfOutline(toc, (PdfDestination)null, _PDFCategorization, false);

					ProcessChapters(ref document, ref pageNumber, chapterTitle, subchapters, ref _outline, ref writer, false);
				}
			}
		}

		internal static void ProcessChapters(ref Document document, ref int pageNumber, string chapterTitle, XmlNodeList chapters, ref PdfOutline toc, ref PdfWriter writer, bool outputEntries) {
			string fileName;
			string bookmark;
			int count = 0;
			int chapterCount = chapters.Count;
			PdfOutline _outline;
			foreach (XmlNode chapter in chapters) {
				_outline = null;
				// The bookmark joins ancestor names with "__", and its lower-cased form plus
				// "_at.html" names the chapter's page: name "Intro" under title "guide" gives
				// "guide__intro_at.html".
				if (chapterTitle.Length == 0){
					bookmark = chapter.Attributes["name"].Value;
				} else {
					bookmark = chapterTitle + "__" + chapter.Attributes["name"].Value;
				}
				
				if (bookmark.Length > 0) {
					fileName = bookmark.ToLower() + "_at.html";
					// _outline receives the outline that ProcessXhtml creates for this chapter,
					// and it becomes the parent of everything nested under the chapter.
					ProcessXhtml(ref document, fileName, ref pageNumber, chapter, ref toc, ref _outline, ref writer, true, (count == 0 ? true : false), false);
				}
				if (outputEntries) {
					// Nested content gets the lower-cased bookmark as its chapter title, so names
					// build up down the tree.
					ProcessContent(ref document, ref pageNumber, bookmark.ToLower(), chapter, ref _outline, ref writer, true, true);
				}
				count++;
				if (count < chapterCount) {
					document.NewPage();
				}
			}
		}

		internal static void ProcessEntries(ref Document document, ref int pageNumber, string chapterTitle, XmlNode chapterNode, ref PdfOutline toc, ref PdfWriter writer) {
			XmlNodeList entries = chapterNode.SelectNodes("./content/Entry");
			foreach (XmlNode entry in entries) {
				string fixedContent = entry.Attributes["FixedContent"].Value;
				string htmlName = string.Empty;
				htmlName = entry.Attributes["file"].Value;
				PdfOutline _outline = null;
				// Each entry's file attribute names its HTML page, which starts a new page as a
				// main page; the outline it gets is dropped, so an entry never parents other
				// bookmarks.
				ProcessXhtml(ref document, htmlName, ref pageNumber, entry, ref toc, ref _outline, ref writer, true, false, true);
			}
		}

		internal static void ProcessXhtml(ref Document document, string fileName, ref int pageNumber, XmlNode page, ref PdfOutline currentToc, ref PdfOutline insertedToc, ref PdfWriter writer, bool newPage, bool appendToParentToC, bool mainPage) {
			if (fileName.Length > 0) {
				XmlNode body = null;
				XmlNode cssFile = null;
				Font baseFont = null;
				CSSStyle baseStyle = null;
				XmlNode div = null;
				XmlDocument htmlDoc = new XmlDocument();
				try {
					Console.WriteLine("Cleansing the HTML of file [" + fileName + "]");
					htmlDoc.PreserveWhitespace = true;
					// A page Tidy can't read leaves no output.tmp, so no earlier page is read in its
					// place.
					if (!TidyFile(_sourcePath + fileName, _sourcePath + "output.tmp")) {
						File.Delete(_sourcePath + "output.tmp");
					}
					
					StringBuilder tidyError = new StringBuilder(65536);
					// Tidy's warnings and errors are only printed; conversion goes on with output.tmp.
					LastErrorText(tidyError, tidyError.Capacity);
					if (tidyError.Length > 0) {
						Console.WriteLine(tidyError);
					}

					htmlDoc.Load(_sourcePath + "output.tmp");
				} catch (XmlException) {
					// A page that is not well-formed XML ends the run; Main prints why.
					throw;
				}
				Console.WriteLine("Adding content to PDF for file [" + fileName + "]");
				// The body is taken to be the root's last child, but the '//' lookups below search
				// the whole cleaned document.
				body = htmlDoc.DocumentElement.LastChild;
				cssFile = body.SelectSingleNode("//link[@rel='stylesheet' or @type='text/css']");
				if (cssFile != null) {
					TextReader sr = new StreamReader(_sourcePath + cssFile.Attributes["href"].Value.ToString());
					string css = sr.ReadToEnd();
					sr.Close();
					CSSStyleMgr.LoadCSSStyles(css);
				}
				baseFont = FontFactory.GetFont("Helvetica");
				baseFont = CSSStyleMgr.GetElementFont("body", baseFont);
				baseStyle = CSSStyleMgr.GetEffectiveStyle("body", "");
				div = body.SelectSingleNode("//div[@id='divBanner']");
				Renderer renderer = new Renderer(div);
				renderer.Render(baseFont, baseStyle);
				HeaderFooter header = new HeaderFooter(renderer.TableWrappedPhraseValue(Renderer.GetBookmark(fileName)), false);
				header.UseVariableBorders = true;
				header.BorderWidthBottom = 0.1f;
				header.BorderColorBottom = CSSStyleMgr.GetColorValue("silver");
				header.Border = Rectangle.BOTTOM_BORDER;
				// The first call sets the header before Open so the first page carries it, and it
				// points the caller's outline at the root outline; later calls swap the header
				// before NewPage so the new page shows this file's banner.
				if (pageNumber == 0) {
					document.ResetHeader();
					document.Header = header;
					document.Open();
					currentToc = writer.DirectContent.RootOutline;
				} else if (newPage) {
					document.ResetHeader();
					document.Header = header;
					document.NewPage();
				}
				// Add HTML to TOC for easy navigation.
				PdfDestination pdfDest = new PdfDestination(PdfDestination.FIT);
				string innerText = (page.Attributes["DisplayText"] == null ? page.Attributes["name"].Value : page.Attributes["DisplayText"].Value);
				insertedToc = new PdfOutline(currentToc, pdfDest, innerText, false);
				writer.DirectContent.AddOutline(insertedToc, Renderer.CleanDestination(fileName));
				// Only append TOC contents if this is part of a legit child node and not the header of family declarations.
				if (currentToc.Parent != null) {
					// The parent's newest child takes this page's destination if it has none. The
					// categorization bookmark is such a case: it is made without a destination, so
					// the first grouped chapter's page becomes its target.
					PdfOutline whichOutline = (PdfOutline)currentToc.Parent.Kids[currentToc.Parent.Kids.Count - 1];
					if (whichOutline.PdfDestination == null && whichOutline.Get(PdfName.Dest) == null) {
						whichOutline.Put(PdfName.Dest, pdfDest);
					}
					
				}
				div = body.SelectSingleNode("//div[@id='divContent']");
				renderer = new Renderer(div, fileName);
				// The writer's PageEvents is shared so the content renderer can read how much
				// space is left on the page.
				renderer.PageEvent = (PageEvents)writer.PageEvent;
				renderer.MainPage = mainPage;
				if (!newPage) {
					document.Add(Renderer.GetBookmark(fileName));
				}
				renderer.Render(document, baseFont, baseStyle);
				// pageNumber counts only calls that started a new page; once it is past 0, no
				// later call reopens the document.
				if (newPage) {
					pageNumber++;
				}
			}
		}
	}
}
