/*
 * Turns an HTML ul or ol element into an iText List wrapped in a Paragraph. Each public Render
 * overload first calls the internal Render, which rebuilds _para, and then adds it to the document
 * or to an enclosing paragraph. Each direct li child gets its own Renderer, with font and style
 * resolved under an "ol" or "ul" context, and becomes one ListItem. Exceptions have their stack
 * trace printed and are rethrown.
 */
using System;
using System.Xml;
using iTextSharp.text;

namespace PDFWriter
{
	public class ListRenderer {
		private XmlNode _list;
		private bool _ordered;
		private Paragraph _para;
		
		private PageEvents _pageEvents;
		/// <summary>
		/// Set this before Render so each item's Renderer shares the page events.
		/// </summary>
		public PageEvents PageEvent {
			set { _pageEvents = value; }			
		}


		public ListRenderer(XmlNode list, bool ordered) {
			_list = list.CloneNode(true);
			_ordered = ordered;
		}
		
		public void Render(Document pdf, Font parentFont, CSSStyle parentStyle) {
			Render(parentFont, parentStyle);
			pdf.Add(_para);
		}

		public void Render(Paragraph para, Font parentFont, CSSStyle parentStyle) {
			Render(parentFont, parentStyle);
			para.Add(_para);
		}
		
		internal void Render(Font parentFont, CSSStyle parentStyle) {
			try {
				iTextSharp.text.List bullets = new iTextSharp.text.List(_ordered);
				_para = new Paragraph("", parentFont);
				XmlNodeList children = _list.SelectNodes("./li");
			
				foreach (XmlNode child in children) {
					string style = ( child.Attributes == null ? "" : ( child.Attributes["style"] == null ? "" : child.Attributes["style"].Value.ToString().ToLower() ) );
					string className = ( child.Attributes == null ? "" : ( child.Attributes["class"] == null ? "" : child.Attributes["class"].Value.ToString().ToLower() ) );

					Font font = CSSStyleMgr.GetEffectiveFont(child.Name.ToLower(), className, parentFont, _ordered ? "ol" : "ul", "", style);
					CSSStyle effectiveStyle = CSSStyleMgr.GetEffectiveStyle(child.Name.ToLower(), className, parentStyle, _ordered ? "ol" : "ul", "", style);
					Renderer renderer = new Renderer(child, 0.0f);
					renderer.PageEvent = _pageEvents;
					renderer.Render(font, effectiveStyle);
					ListItem bullet = new ListItem(renderer.PhraseValue);
					bullets.Add(bullet);
				}
				_para.Add(bullets);
			} catch (Exception e) {
				Console.WriteLine(e.StackTrace);
				throw;
			}
		}		
	}
}
