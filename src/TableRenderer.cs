/*
 * Converts an HTML table of tr and td elements into an iText PdfPTable wrapped in an indented
 * Paragraph. Parse must run first, since it fixes the column count, border, padding and relative
 * widths that prim_Render relies on. prim_Render renders each td with its own Renderer, with CSS
 * resolved under a "table" context and the table's class, and copies borders, background, padding
 * and alignment onto a PdfPCell. The Render overloads add the result to the document or to an
 * enclosing paragraph.
 */
using System;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PDFWriter
{
	public class TableRenderer {
		private XmlNode _table;
		private int _colCount;
		private int _cellPadding;
		private int _cellSpacing;
		private int _border;
		private float _indentation;
		private string _className;
		private Paragraph _para;
		private PageEvents _pageEvents;
		private float _spaceBefore;
		private int[] _cellWidths;
		private int _widthPercentage = 100;

		/// <summary>
		/// Constructor
		/// </summary>
		public TableRenderer(XmlNode table, bool needsSpaceBefore) {
			// A deep copy, so later changes to the source tree do not alter the table being
			// rendered.
			_table = table.CloneNode(true);
			// Only tables that ask for it get 4 points of space above; otherwise SpacingBefore
			// stays 0.
			if (needsSpaceBefore) 
				_spaceBefore = 4.0f;
		}

		public float Indentation {
			set { _indentation = value; }
		}
		public PageEvents PageEvent 
		{
			set { _pageEvents = value; }
		}

		public void Parse(string className) {
			XmlNodeList children = null;
			_className = className;
			// The first row's td count is the starting column count; cells in later rows are not
			// counted.
			_colCount = _table.SelectSingleNode("./tr[1]").SelectNodes("./td").Count;
			// For simplicity, ignore (or hope) that no child has the "border" attribute valued 0.
			_border = Convert.ToInt32(_table.Attributes["border"] == null ? "1" : _table.Attributes["border"].Value.ToString());
			_cellSpacing = Convert.ToInt32(_table.Attributes["cellspacing"] == null ? "0" : _table.Attributes["cellspacing"].Value.ToString());
			_cellPadding = Convert.ToInt32(_table.Attributes["cellpadding"] == null ? "0" : _table.Attributes["cellpadding"].Value.ToString());

			// Widths come from colgroup col elements when present, else from the first row's
			// cells.
			children = _table.SelectNodes("./colgroup/col");
			if (children.Count == 0) {
				children = _table.SelectSingleNode("./tr[1]").SelectNodes("./td");
			}

			// The larger count wins, so a colgroup listing more columns than the first row widens
			// the table.
			_colCount = children.Count > _colCount ? children.Count : _colCount;
			_cellWidths = new int[_colCount];

			int totalConfiguredWidth = 0;
			int colsWithNotConfiguredWidth = 0;
			int col = 0;
			int value;
			foreach (XmlNode child in children) {
				// A '%' is stripped and the number kept; SetWidths treats widths as relative, so
				// 200 and 100 give the same 2:1 split as 66% and 33%. A missing width counts as 0,
				// which means not configured.
				value = Convert.ToInt32(child.Attributes["width"] == null ? "0" : child.Attributes["width"].Value.ToString().Replace("%", ""));
				totalConfiguredWidth += value;
				_cellWidths[col] = value;
				col++;
				if (value == 0)
					colsWithNotConfiguredWidth++;
			}
			if (colsWithNotConfiguredWidth > 0) {
				// Unconfigured columns share what is left of 100 evenly, with integer division:
				// widths 50, none, none give 50, 25, 25, and 40 plus three unset columns gives 40,
				// 20, 20, 20.
				int remainingWidth = (100 - totalConfiguredWidth) / colsWithNotConfiguredWidth;
				col = 0;
				while (col < _colCount) {
					if (_cellWidths[col] < 1) {
						_cellWidths[col] = remainingWidth;
					}
					col++;
				}
			}
		}

		public void Render(Document pdf, Font parentFont, CSSStyle parentStyle) {
			prim_Render(pdf, parentFont, parentStyle);
			pdf.Add(_para);
		}
		public void Render(Paragraph para, Font parentFont, CSSStyle parentStyle) {
			prim_Render(null, parentFont, parentStyle);
			para.Add(_para);

		}

		internal void prim_Render(Document pdf, Font parentFont, CSSStyle parentStyle) {
			try {
				PdfPTable table = new PdfPTable(_colCount);
				_para = new Paragraph("", parentFont);
				_para.IndentationLeft = _indentation;
				table.HorizontalAlignment = Element.ALIGN_LEFT;
				// A row that does not fit the rest of the page is split there instead of first
				// being moved whole to the next page.
				table.SplitLate = false;
				table.WidthPercentage = _widthPercentage;
				table.SpacingBefore = _spaceBefore;
				table.SetWidths(_cellWidths);
				
				XmlNodeList rows = _table.SelectNodes("./tr");
				
				int rowCount = 0;
				// The first row repeats as a header on later pages unless one of its cells holds a
				// nested table.
				bool hasTheadSection = true;
				foreach(XmlNode row in rows) {
					XmlNodeList cells = row.SelectNodes("./td");

					foreach (XmlNode cell in cells) {
						string halign = ( cell.Attributes == null ? "" : ( cell.Attributes["align"] == null ? "" : cell.Attributes["align"].Value.ToString() ) );
						string valign = ( cell.Attributes == null ? "" : ( cell.Attributes["valign"] == null ? "" : cell.Attributes["valign"].Value.ToString() ) );
						string style = ( cell.Attributes == null ? "" : ( cell.Attributes["style"] == null ? "" : cell.Attributes["style"].Value.ToString().ToLower() ) );
						string className = ( cell.Attributes == null ? "" : ( cell.Attributes["class"] == null ? "" : cell.Attributes["class"].Value.ToString().ToLower() ) );
						Font font = CSSStyleMgr.GetEffectiveFont(cell.Name.ToLower(), className, parentFont, "table", _className, style);
						CSSStyle effectiveStyle = CSSStyleMgr.GetEffectiveStyle(cell.Name.ToLower(), className, parentStyle, "table", _className, style);
						// Each cell gets a new Renderer that shares the table's indentation and
						// page events; through the Paragraph overload, pdf is null here.
						Renderer renderer = new Renderer(cell, _indentation);
						renderer.PageEvent = _pageEvents;
						renderer.Render(pdf, font, effectiveStyle);
						PdfPCell renderedCell;

						// Cells holding a nested table or list take the renderer's table-wrapped
						// contents; other cells take its plain phrase.
						if (renderer.ContainsTable) {
							renderedCell = new PdfPCell(renderer.TableWrappedContents());
							if (rowCount == 0) {
								hasTheadSection = false;
							}
						} else if (renderer.ContainsList) {
							renderedCell = new PdfPCell(renderer.TableWrappedContents());
						} else {
							renderedCell = new PdfPCell(renderer.PhraseValue);
						}

						// The table's border attribute, 1 by default, sets all four sides first;
						// any per-side CSS width or colour below overrides it for that side.
						renderedCell.BorderWidth = _border;
						Object effectiveStyleValue = null;
						effectiveStyleValue = effectiveStyle.CSSValue("background-color");
						if (effectiveStyleValue != null) renderedCell.BackgroundColor = CSSStyleMgr.GetColorValue((string)effectiveStyleValue);

						effectiveStyleValue = effectiveStyle.CSSValue("border-bottom-width");
						// These casts unbox, so the style manager must store widths, padding and
						// alignments as boxed ints and colours as strings.
						if (effectiveStyleValue != null) renderedCell.BorderWidthBottom = (int)effectiveStyleValue;
						effectiveStyleValue = effectiveStyle.CSSValue("border-bottom-color");
						if (effectiveStyleValue != null) renderedCell.BorderColorBottom = CSSStyleMgr.GetColorValue((string)effectiveStyleValue);
						
						effectiveStyleValue = effectiveStyle.CSSValue("border-top-width");
						if (effectiveStyleValue != null) renderedCell.BorderWidthTop = (int)effectiveStyleValue;
						effectiveStyleValue = effectiveStyle.CSSValue("border-top-color");
						if (effectiveStyleValue != null) renderedCell.BorderColorTop = CSSStyleMgr.GetColorValue((string)effectiveStyleValue);
						
						effectiveStyleValue = effectiveStyle.CSSValue("border-right-width");
						if (effectiveStyleValue != null) renderedCell.BorderWidthRight = (int)effectiveStyleValue;
						effectiveStyleValue = effectiveStyle.CSSValue("border-right-color");
						if (effectiveStyleValue != null) renderedCell.BorderColorRight = CSSStyleMgr.GetColorValue((string)effectiveStyleValue);
						
						effectiveStyleValue = effectiveStyle.CSSValue("border-left-width");
						if (effectiveStyleValue != null) renderedCell.BorderWidthLeft = (int)effectiveStyleValue;
						effectiveStyleValue = effectiveStyle.CSSValue("border-left-color");
						if (effectiveStyleValue != null) renderedCell.BorderColorLeft = CSSStyleMgr.GetColorValue((string)effectiveStyleValue);
						
						// A positive cellpadding attribute sets all four sides, and the CSS
						// padding properties are then ignored.
						if (_cellPadding > 0) {
							renderedCell.Padding = _cellPadding;
						} else {
							effectiveStyleValue = effectiveStyle.CSSValue("padding-top");
							if (effectiveStyleValue != null) renderedCell.PaddingTop = (int)effectiveStyleValue;
							effectiveStyleValue = effectiveStyle.CSSValue("padding-right");
							if (effectiveStyleValue != null) renderedCell.PaddingRight = (int)effectiveStyleValue;
							effectiveStyleValue = effectiveStyle.CSSValue("padding-bottom");
							if (effectiveStyleValue != null) renderedCell.PaddingBottom = (int)effectiveStyleValue;
							effectiveStyleValue = effectiveStyle.CSSValue("padding-left");
							if (effectiveStyleValue != null) renderedCell.PaddingLeft = (int)effectiveStyleValue;
						}

						// An align attribute of center, left or right wins; any other value falls
						// back to the CSS text-align value.
						switch (halign) {
							case "center":
								renderedCell.HorizontalAlignment = PdfPCell.ALIGN_CENTER;
								break;
							case "left":
								renderedCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
								break;
							case "right":
								renderedCell.HorizontalAlignment = PdfPCell.ALIGN_RIGHT;
								break;
							default:
								effectiveStyleValue = effectiveStyle.CSSValue("text-align");
								if (effectiveStyleValue != null) renderedCell.HorizontalAlignment = (int)effectiveStyleValue;
								break;
						}
						
						// valign treats text-bottom and text-top as bottom and top; other values
						// fall back to CSS vertical-align.
						switch (valign) {
							case "baseline":
								renderedCell.VerticalAlignment = PdfPCell.ALIGN_BASELINE;
								break;
							case "bottom":
							case "text-bottom":
								renderedCell.VerticalAlignment = PdfPCell.ALIGN_BOTTOM;
								break;
							case "middle":
								renderedCell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
								break;
							case "top":
							case "text-top":
								renderedCell.VerticalAlignment = PdfPCell.ALIGN_TOP;
								break;
							default:
								effectiveStyleValue = effectiveStyle.CSSValue("vertical-align");
								if (effectiveStyleValue != null) renderedCell.VerticalAlignment = (int)effectiveStyleValue;
								break;
						}
						switch (halign) {
							case "center":
								renderedCell.HorizontalAlignment = PdfPCell.ALIGN_CENTER;
								break;
							case "left":
								renderedCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
								break;
							case "right":
								renderedCell.HorizontalAlignment = PdfPCell.ALIGN_RIGHT;
								break;
							default:
								effectiveStyleValue = effectiveStyle.CSSValue("text-align");
								if (effectiveStyleValue != null) renderedCell.HorizontalAlignment = (int)effectiveStyleValue;
								break;
						}


						table.AddCell(renderedCell);
					}
					rowCount++;
					// This holds only right after the first row: that row becomes the repeating
					// header when none of its cells held a table and the table has at least two
					// rows, so a one-row table gets no header.
					if ( (hasTheadSection == true) && (rowCount == 1) && (rows.Count > 1) ) {
						table.HeaderRows = 1;
					}
				}
				_para.Add(table);
			} catch (Exception e) {
				Console.WriteLine(e.StackTrace);
				throw;
			}
		}		
	}
}
