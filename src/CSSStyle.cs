/*
 * Parses one CSS rule, a selector plus its declaration block, into a table of property values that
 * suit iTextSharp layout. The selector constructor splits the selector into element, class and a
 * descendant flag, then hands the block to AddItems. AddItems turns each recognised declaration
 * into a string, a pixel count, a bool or an iTextSharp Font or Element constant, and expands
 * shorthand properties into their per-side keys. The copy constructor and Cascade merge these
 * tables, so a caller can start from one style and layer others on top, with later layers
 * overriding earlier ones.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using iTextSharp.text;

namespace PDFWriter {
	
	
	public class CSSStyle
	{
		/// <summary>
		/// Full selector text as passed in; kept for reference and not copied by the copy
		/// constructor.
		/// </summary>
		private string _name;
		/// <summary>
		/// Set when the selector holds whitespace, such as "table.grid td".
		/// </summary>
		private bool _isSubSelect;
		private string _className = String.Empty;
		private string _elementName = String.Empty;
		/// <summary>
		/// Keyed by lowercased property name; each value is a string, int or bool, depending on the
		/// property.
		/// </summary>
		private Hashtable _items = new Hashtable();

		#region Constructor
		
		/// <summary>
		/// Copies only the property table, so the new style keeps empty element and class names and
		/// is not marked as a sub-selection. A null argument gives an empty style.
		/// </summary>
		public CSSStyle(CSSStyle me){
			if (me!=null){
				foreach(DictionaryEntry item in me.Items){
					_items.Add(item.Key, item.Value);
				}
			}
		}
		
		public CSSStyle(string name, string items)
		{
			_isSubSelect = false;
			_name = name;
			// A leading dot means a class-only selector, e.g. ".note" gives class "note" and no
			// element.
			if (name.StartsWith(".")){
				_className = name.Substring(1);
			}else{
				Regex regEx = new Regex(@"\s");
				string[] arrStyles = regEx.Split(name);
				string[] arrName;
				
				if (arrStyles.Length==1){
					// For "p.note" this yields element "p" and class "note"; a third dotted part,
					// as in "p.a.b", is ignored.
					arrName = name.Split('.');
					if (arrName.Length==1){
						_elementName = name;
					}else{
						_elementName = arrName[0];
						_className = arrName[1];
					}
				}else{
					// For "table.grid td" the first word gives element "table" and class "grid".
					_isSubSelect = true;
					arrName = arrStyles[0].Split('.');
					if (arrName.Length==1){
						_elementName = name;
					}else{
						_elementName = arrName[0];
						_className = arrName[1];
					}
				}
			}
			AddItems(items);
		}
		
		#endregion

		#region Properties
		
		public string ClassName{
			get{
				return _className;
			}
		}
		
		public string ElementName{
			get{
				return _elementName;
			}
		}
		
		public bool IsSubSelect{
			get{
				return _isSubSelect;
			}
		}
		
		internal Hashtable Items{
			get{
				return _items;
			}
		}

		#endregion

		#region Public Methods
		
		/// <summary>
		/// Returns null when the property was never set, because the Hashtable indexer returns null
		/// for a missing key.
		/// </summary>
		public object CSSValue(string name){
			return _items[name];
		}
		
		/// <summary>
		/// Overwrites existing keys and adds new ones, so the last style cascaded wins for any
		/// shared property. A null style changes nothing.
		/// </summary>
		public void Cascade(CSSStyle style){
			if (style!=null){
				foreach(DictionaryEntry item in style.Items){
					if (_items.ContainsKey(item.Key)){
						_items[item.Key] = item.Value;
					}else{
						_items.Add(item.Key, item.Value);
					}
				}
			}
		}
		
		#endregion

		#region Private Methods
		
		/// <summary>
		/// Hashtable.Add throws ArgumentException on a repeated key, so a block that sets one
		/// property twice, or a shorthand plus one of its sides, such as "padding:1px;
		/// padding-top:2px", makes the constructor throw.
		/// </summary>
		private void AddItems(string items){
			string[] arrItems;
			string strItem, strLine;
			string[] arrItem, arrProps;
			int tbw, rbw, lbw, bbw, ipw;
			Regex rgxSpace;
			Regex rgxOn, rgxTo;

			arrItems = items.Split(';');
			foreach(string strLItem in arrItems){
				// The whole declaration is lowercased, so stored colours and font names are
				// lowercase too.
				strItem = strLItem.ToLower().Trim();
				rgxSpace = new Regex(@"\s+");
				if (strItem.Length>0){
					arrItem = strItem.Split(':');
					// Declarations without exactly one colon are skipped, including values that
					// contain a colon; unknown property names fall through the switch and add
					// nothing.
					if (arrItem.Length==2){
						arrItem[0] = arrItem[0].Trim();
						arrItem[1] = arrItem[1].Trim();
						switch (arrItem[0]){
							case "display":
								_items.Add(arrItem[0], arrItem[1]);
								break;
							case "padding-top":
							case "padding-right":
							case "padding-left":
							case "padding-bottom":
								_items.Add(arrItem[0], GetPxValue(arrItem[1]));
								break;
							case "padding":
								ipw = 0;
								// Runs of whitespace are collapsed to one space, so each value
								// becomes exactly one array entry.
								strLine = rgxSpace.Replace(arrItem[1]," ");
								arrProps = strLine.Split(' ');
								rbw = 0;
								foreach(string strProp in arrProps){
									ipw = GetPxValue(strProp);
									// The value count picks the CSS side rule, and rbw is the
									// position of the current value. For example, "1px 2px 3px"
									// gives top 1, right and left 2, bottom 3. With more than four
									// values nothing is stored.
									switch (arrProps.Length){
										case 1:
											_items.Add("padding-top", ipw);
											_items.Add("padding-right", ipw);
											_items.Add("padding-left", ipw);
											_items.Add("padding-bottom", ipw);
											break;
										case 2:
											switch (rbw){
												case 0:
													_items.Add("padding-top", ipw);
													_items.Add("padding-bottom", ipw);
													break;
												case 1:
													_items.Add("padding-right", ipw);
													_items.Add("padding-left", ipw);
													break;
											}
											break;
										case 3:
											switch (rbw){
												case 0:
													_items.Add("padding-top", ipw);
													break;
												case 1:
													_items.Add("padding-right", ipw);
													_items.Add("padding-left", ipw);
													break;
												case 2:
													_items.Add("padding-bottom", ipw);
													break;
											}
											break;
										case 4:
											switch (rbw){
												case 0:
													_items.Add("padding-top", ipw);
													break;
												case 1:
													_items.Add("padding-right", ipw);
													break;
												case 2:
													_items.Add("padding-bottom", ipw);
													break;
												case 3:
													_items.Add("padding-left", ipw);
													break;
											}
											break;
									}
									rbw++;
								}
								break;
							case "border-bottom":
							case "border-top":
							case "border-right":
							case "border-left":
								strLine = rgxSpace.Replace(arrItem[1]," ");
								arrProps = strLine.Split(' ');
								// These patterns are unanchored, so a token is tested for
								// containing a keyword. A style token is recognised but not
								// stored, a width token becomes the side's -width key, and any
								// other token becomes its -color key. For example, "border-top:
								// 1px solid red" stores width 1 and colour "red".
								rgxOn = new Regex(@"none|hidden|dotted|dashed|solid|double|groove|ridge|inset|outset");
								rgxTo = new Regex(@"thin|medium|thick|\d+px");
								foreach(string strProp in arrProps){
									if (rgxOn.IsMatch(strProp)){
									}else if (rgxTo.IsMatch(strProp)){
										_items.Add(arrItem[0] + "-width", GetWidth(strProp));
									}else{
										_items.Add(arrItem[0] + "-color", strProp);
									}
								}
								break;
							case "border-bottom-color":
							case "border-top-color":
							case "border-left-color":
							case "border-right-color":
							case "color":
							case "background-color":
								_items.Add(arrItem[0], arrItem[1]);
								break;
							case "border-bottom-width":
							case "border-top-width":
							case "border-left-width":
							case "border-right-width":
								_items.Add(arrItem[0], GetWidth(arrItem[1]));
								break;
							case "border-width":
								lbw = 0;
								strLine = rgxSpace.Replace(arrItem[1]," ");
								arrProps = strLine.Split(' ');
								rbw = 0;
								foreach(string strProp in arrProps){
									// Same side rule as padding, but each value goes through
									// GetWidth, so keywords such as "thin" are accepted as well as
									// "Npx".
									lbw = GetWidth(strProp);
									switch (arrProps.Length){
										case 1:
											_items.Add("border-top-width", lbw);
											_items.Add("border-right-width", lbw);
											_items.Add("border-left-width", lbw);
											_items.Add("border-bottom-width", lbw);
											break;
										case 2:
											switch (rbw){
												case 0:
													_items.Add("border-top-width", lbw);
													_items.Add("border-bottom-width", lbw);
													break;
												case 1:
													_items.Add("border-right-width", lbw);
													_items.Add("border-left-width", lbw);
													break;
											}
											break;
										case 3:
											switch (rbw){
												case 0:
													_items.Add("border-top-width", lbw);
													break;
												case 1:
													_items.Add("border-right-width", lbw);
													_items.Add("border-left-width", lbw);
													break;
												case 2:
													_items.Add("border-bottom-width", lbw);
													break;
											}
											break;
										case 4:
											switch (rbw){
												case 0:
													_items.Add("border-top-width", lbw);
													break;
												case 1:
													_items.Add("border-right-width", lbw);
													break;
												case 2:
													_items.Add("border-bottom-width", lbw);
													break;
												case 3:
													_items.Add("border-left-width", lbw);
													break;
											}
											break;
									}
									rbw++;
								}
								break;
							case "border-color":
								strLine = rgxSpace.Replace(arrItem[1]," ");
								arrProps = strLine.Split(' ');
								// Here lbw is both the position counter and the index into
								// arrProps, so each colour string is stored as written. With more
								// than four values nothing is stored.
								lbw = 0;
								foreach(string strProp in arrProps){
									switch (arrProps.Length){
										case 1:
											_items.Add("border-top-color", arrProps[lbw]);
											_items.Add("border-right-color", arrProps[lbw]);
											_items.Add("border-left-color", arrProps[lbw]);
											_items.Add("border-bottom-color", arrProps[lbw]);
											break;
										case 2:
											switch (lbw){
												case 0:
													_items.Add("border-top-color", arrProps[lbw]);
													_items.Add("border-bottom-color", arrProps[lbw]);
													break;
												case 1:
													_items.Add("border-right-color", arrProps[lbw]);
													_items.Add("border-left-color", arrProps[lbw]);
													break;
											}
											break;
										case 3:
											switch (lbw){
												case 0:
													_items.Add("border-top-color", arrProps[lbw]);
													break;
												case 1:
													_items.Add("border-right-color", arrProps[lbw]);
													_items.Add("border-left-color", arrProps[lbw]);
													break;
												case 2:
													_items.Add("border-bottom-color", arrProps[lbw]);
													break;
											}
											break;
										case 4:
											switch (lbw){
												case 0:
													_items.Add("border-top-color", arrProps[lbw]);
													break;
												case 1:
													_items.Add("border-right-color", arrProps[lbw]);
													break;
												case 2:
													_items.Add("border-bottom-color", arrProps[lbw]);
													break;
												case 3:
													_items.Add("border-left-color", arrProps[lbw]);
													break;
											}
											break;
									}
									lbw++;
								}
								break;
							case "font-size":
								_items.Add(arrItem[0], arrItem[1]);
								break;
							case "font-weight":
								// Only "bold" and "700" count as bold and are stored as 1; any
								// other weight, such as "800", is stored as 0.
								if (arrItem[1]=="bold" || arrItem[1]=="700"){
									_items.Add(arrItem[0], 1);
								}else{
									_items.Add(arrItem[0], 0);
								}
								break;
							case "text-decoration":
								strLine = rgxSpace.Replace(arrItem[1]," ");
								arrProps = strLine.Split(' ');
								// A value of -1 means no recognised keyword has been seen yet.
								// Underline and line-through are OR'd together as Font flags, and
								// "none" resets the value to 0, though later tokens still add to
								// it. For example, "underline line-through" stores UNDERLINE |
								// STRIKETHRU. If no keyword matches, no entry is made.
								tbw = -1;
								bbw = 0;
								foreach(string strProp in arrProps){
									if (arrProps[bbw]=="underline"){
										if (tbw<0) tbw = 0;
										tbw = tbw | Font.UNDERLINE;
									}else if (arrProps[bbw]=="line-through"){
										if (tbw<0) tbw = 0;
										tbw = tbw | Font.STRIKETHRU;
									}else if (arrProps[bbw]=="none"){
										tbw = 0;
									}
									bbw++;
								}
								if (tbw>=0) _items.Add(arrItem[0], tbw);
								break;
							case "font-style":
								if (arrItem[1]=="italic" || arrItem[1]=="oblique"){
									_items.Add(arrItem[0], Font.ITALIC);
								}else{
									_items.Add(arrItem[0], 0);
								}
								break;
							case "font-family":
								// Takes the first family in the comma list whose font from
								// FontFactory reports the same lowercased family name. The break
								// leaves only this inner loop. If no family matches, nothing is
								// stored.
								string[] fonts = arrItem[1].Split(',');
								foreach(string fnt in fonts){
									string family = fnt.Trim();
									Font fl = FontFactory.GetFont(family);
									if (fl.Familyname.ToLower() == family){
										_items.Add(arrItem[0], family);
										break;
									}
								}
								break;
							case "text-align":
								// Unrecognised alignment values add no entry, so CSSValue returns
								// null for them.
								switch(arrItem[1]){
									case "center":
										_items.Add(arrItem[0], Element.ALIGN_CENTER);
										break;
									case "left":
										_items.Add(arrItem[0], Element.ALIGN_LEFT);
										break;
									case "right":
										_items.Add(arrItem[0], Element.ALIGN_RIGHT);
										break;
									case "justify":
										_items.Add(arrItem[0], Element.ALIGN_JUSTIFIED);
										break;
								}
								break;
							case "vertical-align":
								switch(arrItem[1]){
									case "baseline":
										_items.Add(arrItem[0], Element.ALIGN_BASELINE);
										break;
									case "bottom":
									case "text-bottom":
										_items.Add(arrItem[0], Element.ALIGN_BOTTOM);
										break;
									case "middle":
										_items.Add(arrItem[0], Element.ALIGN_MIDDLE);
										break;
									case "top":
									case "text-top":
										_items.Add(arrItem[0], Element.ALIGN_TOP);
										break;
								}
								break;
							case "keep-together":
								// Only "always" is stored, as true; any other value leaves the key
								// absent rather than false.
								if (arrItem[1]=="always"){
									_items.Add(arrItem[0], true);
								}
								break;
							case "page-break-before":
								if (arrItem[1]=="always"){
									_items.Add(arrItem[0], true);
								}
								break;
							case "page-break-after":
								if (arrItem[1]=="always"){
									_items.Add(arrItem[0], true);
								}
								break;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Maps the border-width keywords to pixels (thin 1, medium 2, thick 4) and "Npx" to N.
		/// Anything else gives 0. Convert.ToInt16 throws FormatException for a value such as
		/// "1.5px" and OverflowException above 32767.
		/// </summary>
		private int GetWidth(string style){
			int ret = 0;
			switch (style){
				case "none":
					ret = 0;
					break;
				case "thin":
					ret = 1;
					break;
				case "medium":
					ret = 2;
					break;
				case "thick":
					ret = 4;
					break;
				default:
					if (style.EndsWith("px")){
						ret = Convert.ToInt16(style.Substring(0,style.Length-2));
					}
					break;
			}
			return ret;
		}
		
		/// <summary>
		/// Only pixel values count; "10px" gives 10, while "1em" or a bare "10" gives 0.
		/// Non-integer numbers before "px" throw, as in GetWidth.
		/// </summary>
		private int GetPxValue(string style){
			int ret = 0;
			if (style.EndsWith("px")){
				ret = Convert.ToInt16(style.Substring(0,style.Length-2));
			}
			return ret;
		}
		#endregion
	}
}
