/*
 * Converts the children of an XHTML-like XmlNode into iTextSharp elements, either writing each
 * finished top-level paragraph to a Document or collecting everything in one Paragraph that
 * callers read back through PhraseValue or the table-wrapping methods. Render resolves each
 * child's font and style through CSSStyleMgr, applies display, page-break and keep-together rules,
 * then dispatches on the element name. Nested containers are handled by child Renderers that share
 * the same Paragraph and indentation list, while TableRenderer and ListRenderer handle tables and
 * lists. A list of indentation values is kept parallel to the Paragraph's elements so cells can be
 * padded later.
 */
using System;
using System.Collections;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PDFWriter
{
    /// <summary>
    /// Holds the open paragraph and indentation state for one level of the node tree. A top-level
    /// instance starts at recursion level 1 through Load, and each nested container gets its own
    /// instance at the next level.
    /// </summary>
    public class Renderer
    {
        /// <summary>
        /// Points added to the current indentation for each blockquote level that is entered, and
        /// taken off again when that blockquote's rendering ends.
        /// </summary>
        private const float BQ_INDENTATION = 20.0f;

        /// <summary>
        /// True while _para is open and receiving content. A top-level Render writes the paragraph
        /// and clears this after each child whenever a Document is given.
        /// </summary>
        bool _inPara                     = false;
        /// <summary>
        /// When set, line breaks are kept in text and br elements add nothing. Passed down to child
        /// renderers inside pre elements.
        /// </summary>
        bool _isPre                      = false;
        bool _inBlockQuote               = false;
        string _anchorName               = String.Empty;
        /// <summary>
        /// Deep clone of the node being rendered. Render iterates its children, so changes to the
        /// caller's node after Load do not reach this renderer.
        /// </summary>
        XmlNode _contentArea             = null;
        /// <summary>
        /// Paragraph being built. Child renderers receive the same object, so elements they add
        /// land in the caller's paragraph.
        /// </summary>
        Paragraph _para                  = null;
        /// <summary>
        /// 1 for a top-level renderer and one more for each nested level. Paragraphs are started,
        /// and written to the Document, only at level 1.
        /// </summary>
        int _recursionLevel              = 0;
        /// <summary>
        /// Supplies PagePosition for the page-break estimates in Render. When null, those estimates
        /// are skipped entirely.
        /// </summary>
        PageEvents _pageEvents           = null;
        /// <summary>
        /// Enables the rule in Render that drops the trailing line break and leading of a p element
        /// that is the last child.
        /// </summary>
        bool _isMainPage                 = false;
        /// <summary>
        /// Current left indentation in points. It grows by BQ_INDENTATION inside blockquotes and is
        /// recorded in _indentGroup for every element added.
        /// </summary>
        float _indentation               = 0;
        /// <summary>
        /// Indentation values parallel to _para's elements. Entry i is the indentation that was
        /// current when element i was added, and TableWrappedContents reads it by position, so
        /// every add to _para must be matched by exactly one add here.
        /// </summary>
        ArrayList _indentGroup           = new ArrayList();

        public Renderer(XmlNode content) {
            Load(content);
        }

        /// <summary>
        /// Load leaves _indentation unchanged, so the value set after it survives and becomes the
        /// base subtracted from every cell's padding in TableWrappedContents.
        /// </summary>
        public Renderer(XmlNode content, float indentation) {
            Load(content);
            _indentation = indentation;
        }

        /// <summary>
        /// The anchor name is normalised through CleanDestination the same way as link targets, so
        /// a name like "My Part" is stored as "my%20part".
        /// </summary>
        public Renderer(XmlNode content, string anchorName) {
            _anchorName = CleanDestination(anchorName);
            Load(content);
        }

        /// <summary>
        /// Builds a nested renderer for one child container. The ref parameters are only read here:
        /// the child shares the caller's Paragraph and ArrayList objects, but if the child later
        /// assigns new objects to its own fields, the caller's variables do not see that change.
        /// </summary>
        public Renderer(XmlNode content, ref bool inPara, ref Paragraph para, ref ArrayList indentGroup, 
            int recursionLevel, float indentation, bool isPre, bool inBlockQuote)
        {
            _contentArea  = content.CloneNode(true);
            _inPara       = inPara;
            _para         = para;
            // Pre-increment stores the caller's level plus one, so a child of a top-level renderer
            // gets level 2 and never writes paragraphs to the Document itself.
            _recursionLevel = ++recursionLevel;
            _indentation  = indentation;
            _indentGroup  = indentGroup;
            _isPre        = isPre;
            _inBlockQuote = inBlockQuote;
        }

        /// <summary>
        /// Resets the renderer for new content at level 1 with no open paragraph. _indentGroup,
        /// _indentation and the flags are not reset here.
        /// </summary>
        public void Load(XmlNode content) {
            _contentArea  = content.CloneNode(true);
            _inPara       = false;
            _para         = null;
            _recursionLevel = 1;
        }

        public PageEvents PageEvent {
            set { _pageEvents = value; }
        }

        public bool MainPage {
            set { _isMainPage = value; }
        }

        /// <summary>
        /// Looks only at _para's direct elements and compares exact types, so a subclass of
        /// PdfPTable, or a table nested inside another element, is not counted. Returns false when
        /// no paragraph exists.
        /// </summary>
        public bool ContainsTable {
            get {
                 for (int i = 0; _para != null && i < _para.Count;  i++) {
                     if (_para[i].GetType() == typeof(PdfPTable)) {
                        return true;
                     }
                 }
                 return false;
            }
        }

        /// <summary>
        /// Same direct-element scan as ContainsTable, matching only elements whose exact type is
        /// iTextSharp.text.List.
        /// </summary>
        public bool ContainsList {
            get {
                for (int i = 0; _para != null && i < _para.Count; i++) {
                    if (_para[i].GetType() == typeof(iTextSharp.text.List)) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Lays the collected content out as a single-column, borderless, full-width table inside a
        /// new Paragraph. The first cell holds the given chunk with no padding. After that, each
        /// nested table gets its own cell, and chunks are grouped into text cells. Elements that
        /// are neither a PdfPTable nor a Chunk are not placed in any cell.
        /// </summary>
        public Phrase TableWrappedPhraseValue(Chunk anchorName)
        {
            PdfPTable table = new PdfPTable(1);
            table.WidthPercentage = 100;
            PdfPCell cell = new PdfPCell(new Phrase(anchorName));
            cell.Padding = 0;
            cell.BorderWidth = 0;
            cell.VerticalAlignment = Element.ALIGN_TOP;
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            table.AddCell(cell);

            // Trims blank elements from both ends first, so no empty cells are produced at the
            // start or end. Passing true also zeroes SpacingBefore on a leading table.
            CleanPara(true);

            // Records which elements print as a lone newline. A new text cell starts at the first
            // non-newline chunk after a newline: chunks "a", "\n", "b" give one cell "a\n" and a
            // second cell "b".
            bool[] lastCharIsLineBreak = new bool[_para.Count];
            for (int i = 0; i < _para.Count; i++) {
                if (_para[i].ToString() == "\n") {
                    lastCharIsLineBreak[i] = true;
                } else {
                    lastCharIsLineBreak[i] = false;
                }
            }
            bool lastCharIsLineBreakPrev = false;
            Phrase phrase = null;
            // Each nested table ends the current run of text. Pending text is emitted as its own
            // cell first, so the vertical order of text and tables stays the same as in _para.
            for (int i = 0; i < _para.Count; i++) {
                if (_para[i].GetType() == typeof(PdfPTable)) {
                    if (phrase != null) {
                        cell = new PdfPCell(phrase);
                        cell.VerticalAlignment = Element.ALIGN_TOP;
                        cell.HorizontalAlignment = Element.ALIGN_LEFT;
                        cell.BorderWidth = 0;
                        table.AddCell(cell); 
                        phrase = null;
                    }
                    cell = new PdfPCell((PdfPTable)_para[i]);
                    cell.BorderWidth = 0;
                    cell.VerticalAlignment = Element.ALIGN_TOP;
                    cell.HorizontalAlignment = Element.ALIGN_LEFT;
                    table.AddCell(cell);
                }
                else if (_para[i].GetType() == typeof(Chunk)) {
                    // Reached only after the first chunk, because lastCharIsLineBreakPrev starts
                    // false. It closes the accumulated phrase before the chunk that follows a line
                    // break.
                    if (lastCharIsLineBreakPrev && !lastCharIsLineBreak[i]) {
                        cell = new PdfPCell(phrase);
                        cell.BorderWidth = 0;
                        cell.VerticalAlignment = Element.ALIGN_TOP;
                        cell.HorizontalAlignment = Element.ALIGN_LEFT;
                        table.AddCell(cell);
                        phrase = null;
                    }

                    if (phrase == null) {
                        phrase = new Phrase((Chunk)_para[i]);
                    } else {
                        phrase.Add((Chunk)_para[i]);
                    }
                    lastCharIsLineBreakPrev = lastCharIsLineBreak[i];
                }
            }
            if (phrase != null) {
                cell = new PdfPCell(phrase);
                cell.BorderWidth = 0;
                cell.VerticalAlignment = Element.ALIGN_TOP;
                cell.HorizontalAlignment = Element.ALIGN_LEFT;
                table.AddCell(cell);
                phrase = null;
            }
            // The table is returned wrapped in an empty Paragraph so the caller can add it
            // wherever a Phrase is expected.
            Paragraph subPara = new Paragraph("");
            subPara.Add(table);
            return subPara;
        }

        /// <summary>
        /// Like TableWrappedPhraseValue, but returns the bare table, places List elements in their
        /// own cells, and pads each cell by its indentation relative to this renderer's base. Text
        /// cells split on line breaks and also wherever the recorded indentation changes. This
        /// relies on _indentGroup having an entry at every index of _para.
        /// </summary>
        public PdfPTable TableWrappedContents()
        {
            PdfPTable table = new PdfPTable(1);
            table.WidthPercentage = 100;
            // With SplitLate false, a row that does not fit on the page starts on the current page
            // and is split onto the next, instead of being moved whole to the next page.
            table.SplitLate       = false;
            float rmIndent        = 0.0f;

            // Unlike PhraseValue, this passes false, so a leading table keeps its own
            // SpacingBefore.
            CleanPara(false);

            bool[] lastCharIsLineBreak = new bool[_para.Count];
            for (int i = 0; i < _para.Count; i++) {
                if (_para[i].ToString() == "\n") {
                    lastCharIsLineBreak[i] = true;
                } else {
                    lastCharIsLineBreak[i] = false;
                }
            }
            bool lastCharIsLineBreakPrev = false;
            Phrase phrase = null;
            PdfPCell cell;
            for (int i = 0; i < _para.Count; i++) {
                if (_para[i].GetType() == typeof(PdfPTable)) {
                    if (phrase != null) {
                        cell = new PdfPCell(phrase);
                        cell.VerticalAlignment = Element.ALIGN_TOP;
                        cell.HorizontalAlignment = Element.ALIGN_LEFT;
                        cell.BorderWidth = 0;
                        cell.PaddingLeft = rmIndent;
                        table.AddCell(cell);
                        phrase = null;
                    }

                    cell = new PdfPCell((PdfPTable)_para[i]);
                    cell.BorderWidth = 0;
                    cell.VerticalAlignment = Element.ALIGN_TOP;
                    cell.HorizontalAlignment = Element.ALIGN_LEFT;
                    // Padding comes from the indentation recorded for this element minus the
                    // renderer's base. With base 20 and a recorded value of 40, the table's cell
                    // is padded 20 points.
                    cell.PaddingLeft = (float)_indentGroup[i] - _indentation;
                    table.AddCell(cell);
                }
                else if (_para[i].GetType() == typeof(Chunk)) {
                    // Besides the line-break rule, a change in relative indentation also closes
                    // the text cell. For example, with base 0 and recorded indents [0, 20], the
                    // first chunk gets a cell padded 0 and the second starts a new phrase padded
                    // 20.
                    if ((lastCharIsLineBreakPrev && !lastCharIsLineBreak[i]) || (rmIndent != ((float)_indentGroup[i] - _indentation))) {
                        cell = new PdfPCell(phrase);
                        cell.BorderWidth = 0;
                        cell.VerticalAlignment = Element.ALIGN_TOP;
                        cell.HorizontalAlignment = Element.ALIGN_LEFT;
                        cell.PaddingLeft = rmIndent;
                        table.AddCell(cell);
                        phrase = null;
                    }

                    if (phrase == null) {
                        phrase = new Phrase((Chunk)_para[i]);
                        // The padding is fixed when a phrase starts, so every chunk merged into
                        // this phrase is rendered at the first chunk's indentation.
                        rmIndent = ((float)_indentGroup[i] - _indentation);
                    } else {
                        phrase.Add((Chunk)_para[i]);
                    }
                    lastCharIsLineBreakPrev = lastCharIsLineBreak[i];
                } else {
                    // Any element that is neither a table nor a chunk is cast to List here, so
                    // another element type would throw InvalidCastException. The list is added
                    // with AddElement and takes the padding of the last text run.
                    if (phrase != null) {
                        cell = new PdfPCell(phrase);
                        cell.BorderWidth = 0;
                        cell.VerticalAlignment = Element.ALIGN_TOP;
                        cell.HorizontalAlignment = Element.ALIGN_LEFT;
                        cell.PaddingLeft = rmIndent;
                        table.AddCell(cell);
                        phrase = null;
                    }
                    cell = new PdfPCell();
                    cell.BorderWidth = 0;
                    cell.VerticalAlignment = Element.ALIGN_TOP;
                    cell.HorizontalAlignment = Element.ALIGN_LEFT;
                    cell.PaddingLeft = rmIndent;
                    cell.AddElement((iTextSharp.text.List)_para[i]);
                    table.AddCell(cell);
                }
            }
            if (phrase != null) {
                cell = new PdfPCell(phrase);
                cell.BorderWidth = 0;
                cell.VerticalAlignment = Element.ALIGN_TOP;
                cell.HorizontalAlignment = Element.ALIGN_LEFT;
                cell.PaddingLeft = rmIndent;
                table.AddCell(cell);
                phrase = null;
            }
            return table;
        }

        /// <summary>
        /// Removes leading and trailing elements that print as "\n" or as an empty string, together
        /// with their _indentGroup entries, so both lists stay aligned.
        /// </summary>
        internal void CleanPara(bool adjustSpacing)
        {
            if (_para != null) {
                // The loop stops at index 1, leaving element 0 for the forward pass below. For "",
                // "x", "\n", "" the trailing two are removed, then the leading empty one, leaving
                // just "x".
                for (int i = _para.Count - 1; i > 0; i--) {
                    if (_para[i].ToString() != "\n" && _para[i].ToString().Length != 0) {
                        break;
                    }
                    _para.RemoveAt(i);
                    _indentGroup.RemoveAt(i);
                }
                // Uses a while loop because each removal shifts the next element to index 0. An
                // all-blank paragraph ends up with no elements.
                while (_para.Count > 0)
                {
                   if (_para[0].ToString() != "\n" && _para[0].ToString().Length != 0)
                       break;
                    _para.RemoveAt(0);
                    _indentGroup.RemoveAt(0);
                }

                // A table at the top of the wrapped content loses its space above when
                // adjustSpacing is set, so it sits flush with the content around it.
                if (_para.Count > 0 && _para[0].GetType() == typeof(iTextSharp.text.pdf.PdfPTable)) {
                    if (adjustSpacing) {
                        ((PdfPTable)_para[0]).SpacingBefore = 0.0f;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the collected paragraph itself, trimmed of blank ends, so later changes to this
        /// renderer's _para appear in what the caller holds. Without any content it returns a new
        /// empty Phrase.
        /// </summary>
        public Phrase PhraseValue {
            get {
                if (_para != null) {
                    CleanPara(true);

                    return _para;
                }
                else {
                    return new Phrase("");
                }
            }
        }

        /// <summary>
        /// Passing no Document makes every branch collect into _para instead of writing pages, and
        /// all page-break actions that require a Document are skipped.
        /// </summary>
        public void Render(Font parentFont, CSSStyle parentStyle) {
            Render(null, parentFont, parentStyle);
        }

        public void Render(Font parentFont, CSSStyle parentStyle, bool allowTable) {
            Render(null, parentFont, parentStyle, allowTable);
        }

        public void Render(Document pdf, Font parentFont, CSSStyle parentStyle) {
            Render(pdf, parentFont, parentStyle, true);
        }

        /// <summary>
        /// Processes each child of the content node in order. With a Document and at level 1, each
        /// finished paragraph is added to the Document and the state is reset after each child.
        /// Without a Document, everything accumulates in _para for PhraseValue or the wrapping
        /// methods. allowTable false makes table elements produce nothing.
        /// </summary>
        public void Render(Document pdf, Font parentFont, CSSStyle parentStyle, bool allowTable) {
            foreach (XmlNode node in _contentArea.ChildNodes) {
                // Class and inline style are lowercased before lookup, so CSS matching is
                // case-insensitive. A missing attribute becomes an empty string.
                string className = (node.Attributes == null ? "" : (node.Attributes["class"] == null ? "" : node.Attributes["class"].Value.ToString().ToLower()));
                string style     = (node.Attributes == null ? "" : (node.Attributes["style"] == null ? "" : node.Attributes["style"].Value.ToString().ToLower()));
                Font effectiveFont       = CSSStyleMgr.GetEffectiveFont(node.Name.ToLower(), className, parentFont, style);
                CSSStyle effectiveStyle  = CSSStyleMgr.GetEffectiveStyle(node.Name.ToLower(), className, parentStyle, style);

                // display:none skips the node, and the page-break-after check at the end of the
                // loop is skipped with it.
                object display = effectiveStyle.CSSValue("display");
                if (display != null) {
                    if ("none" == ((string)display)) {
                        continue;
                    }
                }

                // When a page break before is requested and a Document is present, a new page is
                // started and the node is skipped by continue, so none of its content is rendered.
                object pageBreakBefore = effectiveStyle.CSSValue("page-break-before");
                if (pageBreakBefore != null) {
                    if ((bool)pageBreakBefore && pdf != null) {
                        pdf.NewPage();
                        continue;
                    }
                }

                // If fewer than 54 points of page position remain (PagePosition minus 36 below
                // 18), a new page is started first. For example, PagePosition 50 gives 14, which
                // triggers a break. The flag is later copied onto the paragraph.
                bool keepTogether = false;
                object keepTogetherVal = effectiveStyle.CSSValue("keep-together");
                if (keepTogetherVal != null) {
                    if ((bool)keepTogetherVal) {
                        if (_pageEvents != null && (_pageEvents.PagePosition - 36) < 18
                        && (pdf != null)) {
                            pdf.NewPage();
                        }
                        keepTogether = true;
                    }
                }

                // The space chunk is used only as a tagged marker when no Document is available to
                // break the page directly.
                Chunk space  = new Chunk(" ");
                // Before a section header, estimates the height of the header plus up to five rows
                // of the following blockquote's first table, and breaks the page if less than 18
                // points would remain. Whitespace nodes appear as "#whitespace" siblings only when
                // the XML was loaded with whitespace preserved.
                if (_pageEvents != null && className.Trim() == "clssectionheader") {
                    if (node.NextSibling != null) {
                        if (node.NextSibling.Name == "#whitespace") {
                            if (node.NextSibling.NextSibling != null
                                && node.NextSibling.NextSibling.Name.ToLower() == "blockquote") {
                                XmlNodeList subNodes = node.NextSibling.NextSibling.SelectNodes("./table[1]/tr");
                                int numRecords       = Math.Min(subNodes.Count, 5);
                                // Needed height is 18 points per counted row plus one, plus 2.5
                                // times the font size. With 3 rows and a 10-point font that is
                                // 18*4+25 = 97, so a PagePosition of 110 leaves 13 and triggers a
                                // break.
                                if ((_pageEvents.PagePosition - (18 * (numRecords + 1) + 2.5 * effectiveFont.CalculatedSize)) < 18) {
                                    if (pdf != null) {
                                        pdf.NewPage();
                                    } else {
                                        // Without a Document, the break is marked by a space chunk
                                        // tagged with the class name, added straight to _para. No
                                        // _indentGroup entry is added for it.
                                        space.SetGenericTag(className);
                                        _para.Add(space);
                                    }
                                }
                            }
                        } else if (node.NextSibling.Name.ToLower() == "blockquote") {
                            XmlNodeList subNodes = node.NextSibling.SelectNodes("./table[1]/tr");
                            int numRecords       = Math.Min(subNodes.Count, 5);
                            // A blockquote without table rows is checked for a nested section
                            // header instead. The XPath attribute match is case-sensitive, and [1]
                            // limits the count to 0 or 1.
                            if (numRecords == 0) {
                                subNodes = node.NextSibling.SelectNodes("./p[@class = 'clsSectionHeader'][1]");
                                numRecords       = subNodes.Count;
                                if ((_pageEvents.PagePosition - (18 * (numRecords + 1) + 2.5 * effectiveFont.CalculatedSize)) < 18
                                && (pdf != null)) {
                                    pdf.NewPage();
                                }
                            } else if ((_pageEvents.PagePosition - (18 * (numRecords + 1) + 2.5 * effectiveFont.CalculatedSize)) < 18
                            && (pdf != null)) {
                                pdf.NewPage();
                            }
                        }
                    } else if ((_pageEvents.PagePosition - 2.5 * effectiveFont.CalculatedSize) < 36
                            && (pdf != null)) {
                        // A section header with no following sibling only needs room for itself:
                        // 2.5 times the font size must leave at least 36 points.
                        pdf.NewPage();
                    }
                } else if (_pageEvents != null && className.Trim() == "innerblock"
                    && node.NextSibling == null) {
                    // For the last inner block, rows are counted from the first table of any
                    // descendant blockquote, capped at five, and the same 18-point threshold
                    // applies.
                    XmlNodeList subNodes = node.SelectNodes(".//blockquote/table[1]/tr");
                    int numRecords       = Math.Min(subNodes.Count, 5);
                    if ((_pageEvents.PagePosition - (18 * (numRecords + 1) + 2.5 * effectiveFont.CalculatedSize)) < 18
                    && (pdf != null)) {
                        pdf.NewPage();
                    }
                }

                // A p that is the last child, or is followed only by trailing whitespace, on the
                // main page gets no trailing line break and zero leading. Every other node keeps
                // its spacing.
                bool spacingAfter = true;
                if (node.NextSibling != null && _isMainPage && node.Name == "p") {
                    if (node.NextSibling.Name == "#whitespace" 
                        && node.NextSibling.NextSibling == null) {
                        spacingAfter = false;
                    }
                } else if (node.NextSibling == null && _isMainPage && node.Name == "p") {
                    spacingAfter = false;
                }

                // Element names are matched case-sensitively here, unlike the lowercase lookups
                // above, so an uppercase tag falls through without rendering anything.
                switch (node.Name) {
                    case "br":
                    // Inside pre, br adds nothing. Elsewhere it adds a newline in a 1-point font,
                    // so the break adds almost no extra line height, and records one indentation
                    // entry.
                    if (!_isPre) {
                        effectiveFont.Size = 1.0f;
                        if (_inPara) {
                            _para.Add(new Phrase("\n", effectiveFont));
                            _indentGroup.Add(_indentation);
                        } else {
                            _para = new Paragraph("\n", effectiveFont);
                            _indentGroup.Add(_indentation);
                            _inPara = true;
                        }
                    }
                    break;

                    // A horizontal rule is drawn as a 99%-wide, single-cell table whose only
                    // border is a 1-point bottom line. The colour comes from CSS, or gray if none
                    // is set. The 1-point font keeps the cell's newline low.
                    case "hr":
                    effectiveFont.Size = 1.0f;
                    BaseColor hrColor;
                    object effectiveColor = effectiveStyle.CSSValue("color");
                    if (effectiveColor != null) {
                        hrColor = CSSStyleMgr.GetColorValue(effectiveColor.ToString());
                    } else {
                        hrColor = CSSStyleMgr.GetColorValue("gray");
                    }
                    PdfPTable hr = new PdfPTable(1);
                    hr.HorizontalAlignment = Element.ALIGN_CENTER;
                    hr.SplitLate = false;
                    hr.WidthPercentage = 99;
                    PdfPCell hrCell = new PdfPCell(new Phrase("\n", effectiveFont));
                    hrCell.BorderWidth = 0;
                    hrCell.BorderWidthBottom = 1.0f;
                    hrCell.BorderColorBottom = hrColor;
                    hr.AddCell(hrCell);
                    if (_inPara) {
                        _para.Add(new Phrase("", effectiveFont));
                    } else {
                        _para = new Paragraph("", effectiveFont);
                        _inPara = true;
                    }
                    _para.Add(hr);
                    _indentGroup.Add(_indentation);
                    break;

                    // Converts a table through TableRenderer, starting from the paragraph's
                    // current left indentation.
                    case "table":
                    if (allowTable) {
                        float para_leftIndent = (_para != null ? _para.IndentationLeft : 0.0f);
                        float saveLeftIndent = para_leftIndent;
                        TableRenderer tr = new TableRenderer(node, (_para != null));
                        // When writing to a Document, the text collected so far is added to the
                        // Document first and the paragraph emptied, so the table follows that text
                        // on the page. Only when no paragraph exists is a new one created, with
                        // the indent list cleared to match.
                        if (_inPara && (pdf != null)) {
                            pdf.Add(_para);
                            _para.RemoveRange(0, _para.Count);
                        } else if (_para == null) {
                            _para = new Paragraph("", effectiveFont);
                            _indentGroup.Clear();
                            _inPara = true;
                        }
                        tr.PageEvent = _pageEvents;
                        tr.Parse(className);
                        tr.Indentation = saveLeftIndent;
                        // With a Document, the table renders with the caller's font and style.
                        // When collecting, it uses the resolved ones, and two entries at the
                        // current indentation are appended to the indent list that
                        // TableWrappedContents reads by position.
                        if (pdf != null) {
                            tr.Render(_para, parentFont, parentStyle);
                        } else {
                            tr.Render(_para, effectiveFont, effectiveStyle);
                            _indentGroup.Add(_indentation);
                            _indentGroup.Add(_indentation);
                        }
                    }
                    break;

                    // Width and height attributes are lowercased, but src keeps its case because
                    // it is used as a path or URI.
                    case "img":
                    string src = (node.Attributes == null ? "" : (node.Attributes["src"] == null ? "" : node.Attributes["src"].Value.ToString()));
                    string width   = (node.Attributes == null ? "" : (node.Attributes["width"] == null ? "" : node.Attributes["width"].Value.ToString().ToLower()));
                    string height  = (node.Attributes == null ? "" : (node.Attributes["height"] == null ? "" : node.Attributes["height"].Value.ToString().ToLower()));
                    string border  = (node.Attributes == null ? "" : (node.Attributes["border"] == null ? "" : node.Attributes["border"].Value.ToString().ToLower()));
                    if (src.Length > 0) {
                        iTextSharp.text.Image img = null;
                        // Any src starting with "http" is loaded as a URI. Anything else is
                        // resolved with Path.GetFullPath, so relative paths depend on the
                        // process's current directory.
                        if (src.StartsWith("http")) {
                            img = iTextSharp.text.Image.GetInstance(new System.Uri(src));
                        } else {
                            img = iTextSharp.text.Image.GetInstance(System.IO.Path.GetFullPath(src));
                        }

                        float imgWidthFactor  = 0.0f;
                        float imgHeightFactor = 0.0f;
                        float imgWidth        = 0.0f;
                        float imgHeight       = 0.0f;
                        // A value containing "%" after its first character becomes a fraction (for
                        // example, "50%" becomes 0.5). Otherwise "px" or "em" is stripped and the
                        // number is used as an absolute size. Single.Parse throws on any other
                        // unit.
                        if (width.Length > 0) {
                            if (width.IndexOf("%") > 0) {
                                imgWidthFactor = Single.Parse(width.Replace("%", "")) / 100;
                            } else {
                                imgWidth = Single.Parse(width.Replace("px", "").Replace("em", ""));
                            }
                        }
                        if (height.Length > 0) { 
                            if (height.IndexOf("%") > 0) {
                                imgHeightFactor = Single.Parse(height.Replace("%", "")) / 100;
                            } else {
                                imgHeight = Single.Parse(height.Replace("px", "").Replace("em", ""));
                            }
                        }
                        // Percentages scale the image's own size and convert its dots per inch to
                        // 72, with a dpi of 0 treated as 72. Width 200 at 144 dpi with "50%" gives
                        // 200*0.5*(72/144) = 50. The *100/100 cancels out. Mixing a percentage
                        // with an absolute value matches no branch, so the image keeps its natural
                        // size.
                        if (imgWidthFactor > 0 && imgHeightFactor == 0 && imgHeight == 0) {
                            img.ScaleAbsoluteWidth(img.Width * imgWidthFactor * ((72 / (float)(img.DpiX == 0 ? 72 : img.DpiX)) * 100) / 100);
                        } else if (imgHeightFactor > 0 && imgWidthFactor == 0 && imgWidth == 0) {
                            img.ScaleAbsoluteHeight(img.Height * imgHeightFactor * ((72 / (float)(img.DpiY == 0 ? 72 : img.DpiY)) * 100) / 100);
                        } else if (imgHeightFactor > 0 && imgWidthFactor > 0) {
                            img.ScaleAbsoluteWidth(img.Width * imgWidthFactor * ((72 / (float) (img.DpiX == 0 ? 72 : img.DpiX)) * 100) / 100);
                            img.ScaleAbsoluteHeight(img.Height * imgHeightFactor * ((72 / (float)(img.DpiY == 0 ? 72 : img.DpiY)) * 100) / 100);
                        } else if (imgHeight > 0 && imgWidthFactor == 0 && imgWidth == 0) {
                            img.ScaleAbsoluteHeight(imgHeight);
                        } else if (imgWidth > 0 && imgWidthFactor == 0 && imgHeight == 0) {
                            img.ScaleAbsoluteWidth(imgWidth);
                        } else if (imgWidth > 0 && imgHeight > 0) {
                            img.ScaleAbsoluteWidth(imgWidth);
                            img.ScaleAbsoluteHeight(imgHeight);
                        }
                        // Any non-empty border attribute, even "0", draws a 1-point box around the
                        // image.
                        if (border.Length > 0) {
                            img.Border = Rectangle.BOX;
                            img.BorderWidth = 1.0f;
                        }
                        // The image is wrapped in a Chunk with zero offsets, and its final
                        // argument lets the line leading grow to fit the image.
                        img.Alignment = iTextSharp.text.Image.TEXTWRAP;
                        Chunk imgChunk = new Chunk(img, 0, 0, true);
                        if (_para == null) {
                            _inPara = true;
                            _para = new Paragraph("", effectiveFont);
                            _indentGroup.Add(_indentation);
                        } else {
                            _indentGroup.Add(_indentation);
                        }
                        _para.Add(imgChunk);
                    }
                    break;

                    // Lists render through ListRenderer with the caller's font and style. The
                    // ordered flag is set only for ol. Two indentation entries are appended
                    // afterwards, the same as for collected tables.
                    case "ol": case "ul":
                    ListRenderer lr = new ListRenderer(node, (node.Name.Equals("ol") ? true : false));
                    if (_para == null) {
                        _para = new Paragraph("", effectiveFont);
                        _indentGroup.Clear();
                        _inPara = true;
                    }
                    lr.PageEvent = _pageEvents;
                    lr.Render(_para, parentFont, parentStyle);
                    _indentGroup.Add(_indentation);
                    _indentGroup.Add(_indentation);
                    break;

                    // Formatting and inline elements adjust the resolved font and then add their
                    // text or recurse. Attribute-based formatting is ignored when the container
                    // being rendered is itself a pre element.
                    case "font": case "i": case "b": case "em": case "strong": case "div": case "a":
                    // Checks the name of this renderer's own container, not the node's ancestors.
                    bool inPre = (_contentArea.Name == "pre" ? true : false);
                    if (!inPre) {
                        string color = (node.Attributes == null ? "" : (node.Attributes["color"] == null ? "" : node.Attributes["color"].Value.ToString().ToLower()));
                        if (color.Length > 0) {
                            effectiveFont.Color = CSSStyleMgr.GetColorValue(color);
                        }

                        string fontSize = (node.Attributes == null ? "" : (node.Attributes["size"] == null ? "" : node.Attributes["size"].Value.ToString().ToLower()));
                        // HTML size values map to fixed point sizes. For example, "-1" or "small"
                        // gives 9 and "+2" gives 27. A value like "10.5pt" is parsed with the
                        // invariant culture, and any other value leaves the size unchanged.
                        switch (fontSize) {
                            case "-3": case "xx-small":
                            effectiveFont.Size = 3;
                            break;
                            case "-2": case "x-small":
                            effectiveFont.Size = 6;
                            break;
                            case "-1": case "small":
                            effectiveFont.Size = 9;
                            break;
                            case "0": case "medium":
                            effectiveFont.Size = 12;
                            break;
                            case "1": case "+1": case "large":
                            effectiveFont.Size = 18;
                            break;
                            case "2": case "+2": case "x-large":
                            effectiveFont.Size = 27;
                            break;
                            case "3": case "+3": case "xx-large":
                            effectiveFont.Size = 40;
                            break;
                            default:
                            if (fontSize.EndsWith("pt")) {
                                effectiveFont.Size = Convert.ToSingle(fontSize.Substring(0, fontSize.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            break;
                        }

                        // Italic and bold are combined with any style already on the font, so
                        // nested b inside i yields bold italic.
                        if (node.Name == "i" || node.Name == "em") {
                            if (effectiveFont.Style == Font.UNDEFINED) {
                                effectiveFont.SetStyle(Font.ITALIC);
                            } else {
                                effectiveFont.SetStyle(Font.ITALIC | effectiveFont.Style);
                            }
                        } else if (node.Name == "b" || node.Name == "strong") {
                            if (effectiveFont.Style == Font.UNDEFINED) {
                                effectiveFont.SetStyle(Font.BOLD);
                            } else {
                                effectiveFont.SetStyle(Font.BOLD | effectiveFont.Style);
                            }
                        }

                        // A div starts with a newline, either as the first content of a new
                        // paragraph or appended to the open one, with one indentation entry
                        // recorded.
                        if (node.Name == "div") {
                            if (_para == null) {
                                _inPara = true;
                                _para = new Paragraph("\n", effectiveFont);
                                _indentGroup.Add(_indentation);
                            } else {
                                _para.Add(new Phrase("\n", effectiveFont));
                                _indentGroup.Add(_indentation);
                            }
                        }
                    }

                    // Leaf nodes add their text directly, with CRLF pairs kept inside pre.
                    // Containers recurse with a child renderer that shares the paragraph. A link
                    // with an href is flattened to its plain inner text, so any markup nested
                    // inside it is dropped.
                    if (_inPara) {
                        if (!node.HasChildNodes) {
                            AddInnerText(node.InnerText, effectiveFont, (inPre ? false : true));
                        } else {
                            if (node.Name != "a" || node.Attributes["href"] == null) {
                                Renderer renderer = new Renderer(node, ref _inPara, ref _para, ref _indentGroup, 
                                    _recursionLevel, _indentation, (inPre || _isPre ? true : false), false);
                                renderer.PageEvent = _pageEvents;
                                renderer.Render(pdf, effectiveFont, effectiveStyle);
                            } else {
                                // The entry is recorded before the chunk is added, because
                                // AddAnchor does not touch _indentGroup.
                                _indentGroup.Add(_indentation);
                                AddAnchor(node.InnerText, effectiveFont, node.Attributes["href"].Value);
                            }
                        }
                    } else {
                        // Only the top level opens a new paragraph here. A deeper renderer relies
                        // on the paragraph its caller passed in.
                        if (_recursionLevel == 1) {
                            _inPara = true;
                            _para   = new Paragraph("", effectiveFont);
                        }
                        if (!node.HasChildNodes) {
                            AddInnerText(node.InnerText, effectiveFont, (inPre ? false : true));
                        } else {
                            if (node.Name != "a" || node.Attributes["href"] == null) {
                                Renderer renderer = new Renderer(node, ref _inPara, ref _para, ref _indentGroup, 
                                    _recursionLevel, _indentation, (inPre || _isPre ? true : false), false);
                                renderer.PageEvent = _pageEvents;
                                renderer.Render(pdf, effectiveFont, effectiveStyle);
                            } else {
                                _indentGroup.Add(_indentation);
                                AddAnchor(node.InnerText, effectiveFont, node.Attributes["href"].Value);
                            }
                        }
                    }
                    break;

                    // Text and whitespace use the caller's font, not the resolved one, and CRLF
                    // pairs are stripped unless inside pre.
                    case "#text": case "#whitespace":
                    if (!_inPara) {
                        _para = new Paragraph("", parentFont);
                        _inPara = true;
                    }
                    AddInnerText(node.InnerText, parentFont, (_isPre ? false : true));
                    break;

                    // The indentation is saved before the blockquote and restored after it. While
                    // inside, it is raised by 20 points and applied to the paragraph's left
                    // indent, so nested blockquotes stack: the second level sits at 40.
                    case "blockquote":
                    float bqIndentation = _indentation;
                    if (_inPara) {
                        if (!node.HasChildNodes) {
                            AddInnerText(node.InnerText, effectiveFont, true);
                        } else {
                            // In this branch the increase happens only when the blockquote has
                            // child nodes. A text-only blockquote inside an open paragraph is not
                            // indented.
                            _indentation += BQ_INDENTATION;
                            _para.IndentationLeft = _indentation;
                            Renderer renderer = new Renderer(node, ref _inPara, ref _para, ref _indentGroup, 
                                _recursionLevel, _indentation, false, true);
                            renderer.PageEvent = _pageEvents;
                            renderer.Render(pdf, effectiveFont, effectiveStyle);
                        }
                    } else {
                        if (_recursionLevel == 1) {
                            _inPara = true;
                            _para = new Paragraph("", effectiveFont);
                            _indentation += BQ_INDENTATION;
                            _para.IndentationLeft = _indentation;
                        }
                        if (!node.HasChildNodes) {
                            AddInnerText(node.InnerText, effectiveFont, true);
                        } else {
                            Renderer renderer = new Renderer(node, ref _inPara, ref _para, ref _indentGroup, 
                                _recursionLevel, _indentation, false, true);
                            renderer.PageEvent = _pageEvents;
                            renderer.Render(pdf, effectiveFont, effectiveStyle);
                        }
                    }
                    // The last non-whitespace child decides whether a line break follows. For
                    // children p, whitespace, table, whitespace it is table, so no break is added,
                    // since the table already ends the block.
                    bool needsReturns = true;
                    foreach (XmlNode childNode in node.ChildNodes) {
                        switch (childNode.Name.ToLower()) {
                            case "#whitespace":
                            break;
                            case "table":
                            needsReturns = false;
                            break;
                            default:
                            needsReturns = true;
                            break;
                        }
                    }
                    if (needsReturns) {
                        _para.Add(new Phrase("\n", effectiveFont));
                    }
                    // Appends at most one entry to realign the indent list with the paragraph's
                    // elements, covering the newline just added.
                    if (_para.Count != _indentGroup.Count) {
                        _indentGroup.Add(_indentation);
                    }
                    // Restores the saved value rather than subtracting, which also undoes
                    // increases made by nested blockquotes.
                    _indentation = bqIndentation;
                    break;

                    // Block elements add their text or recurse with a shared paragraph. pre, or an
                    // enclosing pre, makes the child keep line breaks.
                    case "p": case "h1": case "h2": case "h3": case "h4": case "h5": case "pre":
                    if (_inPara) {
                        if (!node.HasChildNodes) {
                            AddInnerText(node.InnerText, effectiveFont, (node.Name == "pre" ? false : true));
                        } else {
                            if (node.Name == "blockquote") {
                                _indentation += BQ_INDENTATION;
                                _para.IndentationLeft = _indentation;
                            }
                            Renderer renderer = new Renderer(node, ref _inPara, ref _para, ref _indentGroup, 
                                _recursionLevel, _indentation, (node.Name == "pre" || _isPre ? true : false), 
                                (node.Name == "blockquote"));
                            renderer.PageEvent = _pageEvents;
                            renderer.Render(pdf, effectiveFont, effectiveStyle);
                        }
                    } else {
                        // At the top level a new paragraph is opened. When the p is last on the
                        // main page, leading is set to 0 so no blank line height trails the page
                        // content.
                        if (_recursionLevel == 1) {
                            _inPara = true;
                            _para   = new Paragraph("", effectiveFont);
                            if (!spacingAfter) {
                                _para.Leading = 0;
                            }
                            if (node.Name == "blockquote") {
                                _indentation += BQ_INDENTATION;
                                _para.IndentationLeft = _indentation;
                            }
                        }
                        // Takes the keep-together flag computed from CSS. This is done on both new
                        // and inherited paragraphs.
                        _para.KeepTogether = keepTogether;
                        if (!node.HasChildNodes) {
                            AddInnerText(node.InnerText, effectiveFont, (node.Name == "pre" ? false : true));
                        } else {
                            Renderer renderer = new Renderer(node, ref _inPara, ref _para, ref _indentGroup, 
                                _recursionLevel, _indentation, (node.Name == "pre" || _isPre ? true : false), 
                                (node.Name == "blockquote"));
                            renderer.PageEvent = _pageEvents;
                            renderer.Render(pdf, effectiveFont, effectiveStyle);
                        }
                    }

                    bool ntr = spacingAfter;
                    if (node.Name == "blockquote") {
                        foreach (XmlNode childNode in node.ChildNodes) {
                            switch (childNode.Name.ToLower()) {
                                case "#whitespace":
                                break;
                                case "table":
                                ntr = false;
                                break;
                                default:
                                ntr = spacingAfter;
                                break;
                            }
                        }
                    }
                    // Headings add neither a trailing newline nor an indentation entry. p and pre
                    // add the newline when spacing after applies, and always add one indentation
                    // entry.
                    if (!node.Name.StartsWith("h")) {
                        if (ntr) {
                            _para.Add(new Phrase("\n", effectiveFont));
                        }
                        _indentGroup.Add(_indentation);
                    }
                    if (node.Name == "blockquote") {
                        _indentation -= BQ_INDENTATION;
                    }
                    break;
                }

                // At the top level with a Document, each child's finished paragraph is written and
                // the state reset, so the next child starts a fresh paragraph with an empty indent
                // list.
                if ((pdf != null) && (_inPara) && (_recursionLevel == 1)) {
                    pdf.Add(_para);
                    _inPara = false;
                    _para   = null;
                    _indentGroup.Clear();
                }

                // Page-break-after is applied after the node's content has been written, and only
                // when a Document is present.
                object pageBreakAfter = effectiveStyle.CSSValue("page-break-after");
                if (pageBreakAfter != null) {
                    if ((bool)pageBreakAfter && pdf != null) {
                        pdf.NewPage();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a one-character non-breaking-space chunk at 0.1 points that serves as a nearly
        /// invisible link target. The name passes through CleanDestination, so it matches local
        /// links built by AddAnchor.
        /// </summary>
        public static Chunk GetBookmark(string anchorName) {
            char nbsp      = '\u00A0';
            Chunk bookmark = new Chunk(new string(nbsp, 1));
            bookmark.SetLocalDestination(CleanDestination(anchorName));
            bookmark.Font.Size = 0.1f;
            return bookmark;
        }

        /// <summary>
        /// Replaces spaces with "%20" and lowercases, so "Top Part" becomes "top%20part".
        /// Destinations and local link targets are both built this way, which makes matching
        /// case-insensitive.
        /// </summary>
        public static string CleanDestination(string input) {
            return input.Replace(" ", "%20").ToLower();
        }

        /// <summary>
        /// Adds nothing when no paragraph is open. An href starting with "http:" or "https:"
        /// becomes an external URI link. Anything else becomes a local jump to the cleaned href, so
        /// "#Intro" targets "#intro", including the '#'.
        /// </summary>
        internal void AddAnchor(string innerText, Font parentFont, string href) {
            if (_para != null) {
                if (href.StartsWith("http:") || href.StartsWith("https:")) {
                    Chunk anchor = new Chunk(CleanString(innerText, true), parentFont);
                    anchor.SetSplitCharacter(new SplitChar());
                    anchor.SetHyphenation(new HyphenationRule());
                    anchor.SetAnchor(new System.Uri(href));
                    _para.Add(anchor);
                }
                else {
                    Chunk anchor = new Chunk(CleanString(innerText, true), parentFont);
                    anchor.SetSplitCharacter(new SplitChar());
                    anchor.SetHyphenation(new HyphenationRule());
                    anchor.SetLocalGoto(CleanDestination(href));
                    _para.Add(anchor);
                }
            }
        }

        /// <summary>
        /// Wraps the text in one chunk with the shared split and hyphenation rules. An indentation
        /// entry is recorded only if the paragraph's element count actually grew, which keeps
        /// _indentGroup aligned with _para. Requires an open paragraph.
        /// </summary>
        internal void AddInnerText(string innerText, Font parentFont, bool cleanCRLF) {
            int paraCnt = _para.Count;
            Chunk chunk = new Chunk(CleanString(innerText, cleanCRLF), parentFont);
            chunk.SetSplitCharacter(new SplitChar());
            chunk.SetHyphenation(new HyphenationRule());
            _para.Add(new Phrase(chunk));
            if (paraCnt != _para.Count) {
                _indentGroup.Add(_indentation);
            }
        }

        internal string CleanString(string innerText, bool cleanCRLF)
        {
            if (cleanCRLF) {
                innerText = innerText.Replace("\r\n", "");
            }
            char[] cleaned = innerText.ToCharArray();
            for (int i = 0; i < cleaned.Length; i++) {
                if (cleaned[i] == ((char)160)) {
                    cleaned[i] = ' ';
                }
            }
            return new string(cleaned);
        }
    }
}
