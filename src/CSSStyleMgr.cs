/*
 * Parses stylesheet text into three static tables of CSSStyle rules (bare class, bare element, and
 * compound or sub-selection selectors), then builds iTextSharp fonts, merged CSSStyle objects and
 * colors from those tables. LoadCSSStyles must run before any getter, because the getters only
 * read what it stored. The tables are shared by all callers and never cleared, so each further
 * load adds to them. When a selector repeats, the first rule is kept, and later ones are merged
 * into it only under the media rules LoadCSSStyles checks. The getters layer rules from least to
 * most specific, end with an inline style string, and fall back to the parent font for anything
 * left unset.
 */
namespace PDFWriter
{
	using System;
	using System.Globalization;
	using System.Text.RegularExpressions;
	using System.Collections;
	using iTextSharp.text;

	/// <summary>
	/// All state is static, so every caller shares the rules loaded by any earlier LoadCSSStyles
	/// call.
	/// </summary>
	public class CSSStyleMgr
	{
		#region Private Members
		/// <summary>
		/// Rules whose selector names only a class, keyed by CSSStyle.ClassName. Selector text is
		/// lowercased before parsing, and Hashtable string keys are case-sensitive, so lookups only
		/// match lowercase names.
		/// </summary>
		private static Hashtable _classStyles = new Hashtable();
		/// <summary>
		/// Rules whose selector names only an element, keyed by CSSStyle.ElementName.
		/// </summary>
		private static Hashtable _elementStyles = new Hashtable();
		/// <summary>
		/// Element-with-class rules and sub-selections, keyed by the lowercased selector text with
		/// whitespace runs collapsed to single spaces, e.g. "div p" or "p.note".
		/// </summary>
		private static Hashtable _targetStyles = new Hashtable();
		#endregion


		#region Constructor
		/// <summary>
		/// Holds no instance state; every member is static.
		/// </summary>
		public CSSStyleMgr()
		{
		}
		#endregion

		#region Public Static Methods
		public static void LoadCSSStyles(string cssContents)
		{
			Regex mediaExpression = new Regex("@media");
			// Matched as substrings within the media list, so a type such as "print" is found even
			// when combined with others.
			Regex printScreenMatch = new Regex("all|print|screen|pdf");

			// Element 0 is the text before the first "@media", or the whole input if there is
			// none.
			string[] mediaSections = mediaExpression.Split(cssContents);

			// Becomes true after a pdf section is processed, so later print-only sections can no
			// longer merge into existing rules.
			bool printExceptionLayer = false;
			foreach (string mediaSection in mediaSections)
			{
				int testPos = mediaSection.IndexOf("{");
				// A section with no "{" after a non-zero offset holds no rules and is skipped.
				if (testPos > 0) 
				{
					Regex excludeMediaMatch	= new Regex("aural|braille|embossed|handheld|projection|tty|tv");

					// The section before the first "@media" holds plain rules and names no media.
					string mediaType = (mediaSection == mediaSections[0] ? "" : mediaSection.Substring(0, testPos).ToLower().Trim());
					bool relevantMediaType = false;
					// The section counts if any one listed type avoids the exclusion pattern. The
					// first section yields [""], which matches nothing and so always counts.
					string[] mediaTypes = mediaType.Split(',');
					foreach (string ns in mediaTypes)
					{
						if (!excludeMediaMatch.IsMatch(ns.Trim()))
						{
							relevantMediaType = true;
							break;
						}
					}
				
					if (relevantMediaType)
					{
						//	This gets which media types we care about, since we only want to preserve data
						//	from earlier selections if there are later selections applied specifically to PDF or PRINT
						MatchCollection printScreenTest = printScreenMatch.Matches(mediaType.Trim());

						//	Determine the effective styles to use, and keep desired styles if overridden
						//	by another type.
						bool preserveIfExceptionFound = false;
						bool checkExceptions = false;

						string styleSection;

						// A media section's outer braces are stripped: the text between its first
						// "{" and its last "}" holds the rules. Otherwise, as for the plain first
						// section, the text is parsed as is.
						if (printScreenTest.Count > 0)
						{
							styleSection = mediaSection.Substring(testPos + 1);
							testPos = styleSection.LastIndexOf("}");
							styleSection = styleSection.Substring(0,testPos).Trim();
							
							foreach (Match m in printScreenTest)
							{
								if (m.Value == "pdf")
								{
									preserveIfExceptionFound = true;
								}
								else if (m.Value == "print")
								{
									checkExceptions = true;
								}
							}
						}
						else
						{
							styleSection = mediaSection;
						}

						// Each piece is "selector { declarations", because the closing brace was
						// the split point.
						string [] selectorDeclaration = styleSection.Split('}');
						foreach (string selectorDecl in selectorDeclaration)
						{
							testPos = selectorDecl.IndexOf("{");
							if (testPos > 0)
							{
								// A piece whose "{" is at position 0 has an empty selector and is
								// dropped.
								string selectorExpression	= selectorDecl.Substring(0, testPos).ToLower().Trim();

								//	Collapse runs of whitespace into a single space so classes work correctly
								Regex manyNonBreakingCharsRegex = new Regex(@"\s+");

								selectorExpression = manyNonBreakingCharsRegex.Replace(selectorExpression, " ");
								// Declarations are lowercased too, so the values CSSValue later
								// returns come from lowercase text.
								CSSStyle activeStyle	= new CSSStyle(selectorExpression,
									selectorDecl.Substring(testPos + 1).ToLower().Trim());
							
								if (!activeStyle.IsSubSelect)
								{
									// ElementName.Length > 0 is the only real test on the third
									// branch below, since a length is never negative. A rule with
									// both class and element goes to _targetStyles under its full
									// selector.
									if (activeStyle.ClassName.Length > 0 && activeStyle.ElementName.Length == 0)
									{
										// First definition wins; a duplicate is only merged when
										// the media conditions allow it.
										if (!_classStyles.ContainsKey((object)activeStyle.ClassName))
										{
											_classStyles.Add((object)activeStyle.ClassName, (object)activeStyle);
										}
										else if (preserveIfExceptionFound || (!printExceptionLayer && checkExceptions))
										{
											if (_classStyles.ContainsKey((object)activeStyle.ClassName))
											{
												((CSSStyle)_classStyles[(object)activeStyle.ClassName]).Cascade(activeStyle);
											}
										}
									}
									else if (activeStyle.ClassName.Length == 0 && activeStyle.ElementName.Length > 0)
									{
										if (!_elementStyles.ContainsKey((object)activeStyle.ElementName))
										{
											_elementStyles.Add((object)activeStyle.ElementName, (object)activeStyle);
										}
										else if (preserveIfExceptionFound || (!printExceptionLayer && checkExceptions))
										{
											if (_elementStyles.ContainsKey((object)activeStyle.ElementName))
											{
												((CSSStyle)_elementStyles[(object)activeStyle.ElementName]).Cascade(activeStyle);
											}
										}
									}
									else if (activeStyle.ClassName.Length >= 0 && activeStyle.ElementName.Length > 0)
									{
										if (!_targetStyles.ContainsKey((object)selectorExpression))
										{
											// Keyed by selectorExpression rather than by a single
											// name, so "p.note" and "div p" stay separate entries.
											_targetStyles.Add((object)selectorExpression, (object)activeStyle);
										}
										else if (preserveIfExceptionFound || (!printExceptionLayer && checkExceptions))
										{
											if (_targetStyles.ContainsKey((object)selectorExpression))
											{
												((CSSStyle)_targetStyles[(object)selectorExpression]).Cascade(activeStyle);
											}
										}
									}
								}
								else 
								{
									//	All sub-selections are specifically applied.
									if (!_targetStyles.ContainsKey((object)selectorExpression))
									{
										_targetStyles.Add((object)selectorExpression, (object)activeStyle);
									}
									else if (preserveIfExceptionFound || (!printExceptionLayer && checkExceptions))
									{
										if (_targetStyles.ContainsKey((object)selectorExpression))
										{
											((CSSStyle)_targetStyles[(object)selectorExpression]).Cascade(activeStyle);
										}
									}
								}
							}
						}
						// Set after the whole section is read, so rules inside that pdf section
						// still merge.
						if (preserveIfExceptionFound)
						{
							printExceptionLayer = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Resolves a font with no parent selector context; the empty parent names make the
		/// descendant lookups miss.
		/// </summary>
		public static Font GetEffectiveFont(string elementName, string className, Font parentFont, string localStyle)
		{
			// Passes empty parent element and class, so only element, class, element.class and
			// inline rules can apply.
			return CSSStyleMgr.GetEffectiveFont(elementName, className, parentFont, "", "", localStyle);
		}

		/// <summary>
		///		We try to find the leaf node first, and we apply the leaf items
		///		in order, and ending with what is defined in the local style.
		/// </summary>
		public static Font GetEffectiveFont(string elementName, string className, Font parentFont,
										string parentElement, string parentClass, string localStyleDef)
		{
			// The inline style is parsed each call and is never stored in the tables.
			CSSStyle localStyle			= new CSSStyle("local", localStyleDef);

			CSSStyle classStyle			= (CSSStyle)_classStyles[(object)className];
			CSSStyle elementStyle		= (CSSStyle)_elementStyles[(object)elementName];
			// Keyed as "element.class", the same text a selector like "p.note" is stored under.
			CSSStyle generalStyle		= (CSSStyle)_targetStyles[(object)(elementName + "." + className)];
			
			// The key has the form "parent.parentclass element", or "parent element" without a
			// parent class. With empty parent arguments it becomes " element", which matches no
			// stored selector.
			string parentSelector			= parentElement + (parentClass.Length == 0 ? "" : "." + parentClass);
			CSSStyle parentStyle			= (CSSStyle)_targetStyles[(object)(parentSelector + " " + elementName)];
			CSSStyle parentWithClassStyle	= (CSSStyle)_targetStyles[(object)(parentSelector + " " + elementName + "." + className)];

			// Each -1, empty string or null means "not set yet". Every later non-null rule value
			// overwrites the one before, so the last layer that sets a property wins.
			string fontFamily			= string.Empty;
			int fontWeight				= -1;
			int fontStyle				= -1;
			int textFormat				= -1;
			string fontSize				= string.Empty;
			iTextSharp.text.BaseColor fontColor			= null;

			// Layer order is element, class, element.class, parent element, parent with class,
			// then inline. Each block reads the same six properties.
			if (elementStyle != null)
			{
				fontFamily	= (elementStyle.CSSValue("font-family")  == null ? string.Empty : ((string)elementStyle.CSSValue("font-family")));
				fontWeight	= (elementStyle.CSSValue("font-weight")  == null ? -1 : (int)elementStyle.CSSValue("font-weight")); 
				fontStyle	= (elementStyle.CSSValue("font-style")  == null ?  -1 : (int)elementStyle.CSSValue("font-style")); 
				fontSize	= (elementStyle.CSSValue("font-size")  == null ? string.Empty : (string)elementStyle.CSSValue("font-size"));
				fontColor	= (elementStyle.CSSValue("color")  == null ? null : GetColorValue((string)elementStyle.CSSValue("color")));
				textFormat	= (elementStyle.CSSValue("text-decoration") == null ? -1 : (int)elementStyle.CSSValue("text-decoration"));
			}

			if (classStyle != null)
			{
				fontFamily	= (classStyle.CSSValue("font-family")  == null ? fontFamily : ((string)classStyle.CSSValue("font-family")));
				fontWeight	= (classStyle.CSSValue("font-weight")  == null ? fontWeight : (int)classStyle.CSSValue("font-weight")); 
				fontStyle	= (classStyle.CSSValue("font-style")  == null ?  fontStyle : (int)classStyle.CSSValue("font-style")); 
				fontSize	= (classStyle.CSSValue("font-size")  == null ? fontSize : (string)classStyle.CSSValue("font-size"));
				fontColor	= (classStyle.CSSValue("color")  == null ? fontColor : GetColorValue((string)classStyle.CSSValue("color")));
				textFormat	= (classStyle.CSSValue("text-decoration") == null ? textFormat : (int)classStyle.CSSValue("text-decoration"));
			}

			if (generalStyle != null)
			{
				fontFamily	= (generalStyle.CSSValue("font-family")  == null ? fontFamily : ((string)generalStyle.CSSValue("font-family")));
				fontWeight	= (generalStyle.CSSValue("font-weight")  == null ? fontWeight : (int)generalStyle.CSSValue("font-weight")); 
				fontStyle	= (generalStyle.CSSValue("font-style")  == null ? fontStyle : (int)generalStyle.CSSValue("font-style")); 
				fontSize	= (generalStyle.CSSValue("font-size")  == null ? fontSize : (string)generalStyle.CSSValue("font-size"));
				fontColor	= (generalStyle.CSSValue("color")  == null ? fontColor : GetColorValue((string)generalStyle.CSSValue("color")));
				textFormat	= (generalStyle.CSSValue("text-decoration") == null ? textFormat : (int)generalStyle.CSSValue("text-decoration"));
			}

			if (parentStyle != null)
			{
				fontFamily	= (parentStyle.CSSValue("font-family")  == null ? fontFamily : ((string)parentStyle.CSSValue("font-family")));
				fontWeight	= (parentStyle.CSSValue("font-weight")  == null ? fontWeight : (int)parentStyle.CSSValue("font-weight")); 
				fontStyle	= (parentStyle.CSSValue("font-style")  == null ? fontStyle : (int)parentStyle.CSSValue("font-style")); 
				fontSize	= (parentStyle.CSSValue("font-size")  == null ? fontSize : (string)parentStyle.CSSValue("font-size"));
				fontColor	= (parentStyle.CSSValue("color")  == null ? fontColor : GetColorValue((string)parentStyle.CSSValue("color")));
				textFormat	= (parentStyle.CSSValue("text-decoration") == null ? textFormat : (int)parentStyle.CSSValue("text-decoration"));
			}

			if (parentWithClassStyle != null)
			{
				fontFamily	= (parentWithClassStyle.CSSValue("font-family")  == null ? fontFamily : ((string)parentWithClassStyle.CSSValue("font-family")));
				fontWeight	= (parentWithClassStyle.CSSValue("font-weight")  == null ? fontWeight : (int)parentWithClassStyle.CSSValue("font-weight")); 
				fontStyle	= (parentWithClassStyle.CSSValue("font-style")  == null ? fontStyle : (int)parentWithClassStyle.CSSValue("font-style")); 
				fontSize	= (parentWithClassStyle.CSSValue("font-size")  == null ? fontSize : (string)parentWithClassStyle.CSSValue("font-size"));
				fontColor	= (parentWithClassStyle.CSSValue("color")  == null ? fontColor : GetColorValue((string)parentWithClassStyle.CSSValue("color")));
				textFormat	= (parentWithClassStyle.CSSValue("text-decoration") == null ? textFormat : (int)parentWithClassStyle.CSSValue("text-decoration"));
			}

			// The inline style always applies last, so it overrides every stylesheet rule.
			fontFamily	= (localStyle.CSSValue("font-family")  == null ? fontFamily : ((string)localStyle.CSSValue("font-family")));
			fontWeight	= (localStyle.CSSValue("font-weight")  == null ? fontWeight : (int)localStyle.CSSValue("font-weight")); 
			fontStyle	= (localStyle.CSSValue("font-style")  == null ? fontStyle : (int)localStyle.CSSValue("font-style")); 
			fontSize	= (localStyle.CSSValue("font-size")  == null ? fontSize : (string)localStyle.CSSValue("font-size"));
			fontColor	= (localStyle.CSSValue("color")  == null ? fontColor : GetColorValue((string)localStyle.CSSValue("color")));
			textFormat	= (localStyle.CSSValue("text-decoration") == null ? textFormat : (int)localStyle.CSSValue("text-decoration"));


			// Unset family, size and color inherit from the parent font; the family is lowercased
			// to match the lowercase CSS names.
			string outFont	= (fontFamily.Length == 0 ? parentFont.Familyname.ToLower() : fontFamily);
			int outWeight	= (fontWeight == -1 ? -1 : fontWeight);
			int outStyle	= (fontStyle == -1 ? -1 : fontStyle);
			// The fallback is the parent's Size as a plain number with no unit. It ends in neither
			// "%" nor "pt", so outSize below stays at the parent's CalculatedSize.
			string outProperty	= (fontSize.Length == 0 ? parentFont.Size.ToString() : fontSize);
			iTextSharp.text.BaseColor outColor	= (fontColor== null ? parentFont.Color : fontColor);

			// Weight and style are added, so they are expected to be disjoint bits. With only a
			// weight set, the parent's italic bit is kept. With only a style set, the parent's
			// bold bit is kept. For example, with parent Style BOLD|ITALIC = 3 and a style value
			// s, the result is s + (3 & 1) = s + 1.
			if (outWeight == -1 && outStyle == -1)
			{
				outStyle	= parentFont.Style;
			}
			else if (outWeight != -1 && outStyle == -1)
			{
				outStyle	= outWeight + (parentFont.Style == -1 ? 0 : (parentFont.Style & (int)Font.ITALIC));
			}
			else if (outWeight == -1 && outStyle != -1)
			{
				outStyle	+= (parentFont.Style == -1 ? 0 : (parentFont.Style & (int)Font.BOLD));
			}
			else if (outWeight != -1 && outStyle != -1)
			{
				outStyle	= outWeight + outStyle;
			}

			// Decoration flags are set on top of the weight and style bits.
			if (textFormat != -1 && outStyle != -1)
			{
				// Uses OR, so a decoration bit already present in outStyle is not added twice.
				outStyle |= textFormat;
			}
			else if (textFormat != -1 && outStyle == -1)
			{
				outStyle = textFormat;
			}

			// Units other than "%" and "pt" (e.g. "em" or "px") fall through and keep the parent's
			// calculated size.
			float outSize	= parentFont.CalculatedSize;
			//	If relative, calculate size based on parent font size, otherwise find as 
			//	absolute size from CSS
			if (outProperty.EndsWith("%"))
			{
				string test		= outProperty.Substring(0, outProperty.Length - 1);
				// Percent is relative to the parent: 12 * 150 / 100 = 18 for "150%". A non-numeric
				// prefix makes Convert.ToSingle throw, and nothing here catches it.
				outSize			= (outSize * (Convert.ToSingle(test, CultureInfo.InvariantCulture))) / 100.0f;
			}
			else if (outProperty.EndsWith("pt"))
			{
				string test		= outProperty.Substring(0, outProperty.Length - 2);
				outSize			= Convert.ToSingle(test, CultureInfo.InvariantCulture);
			}

			return FontFactory.GetFont(outFont, (float)outSize, outStyle, outColor);
		}


		/// <summary>
		/// Applies only the bare class rule, with no element, parent or inline layers and no
		/// text-decoration. It returns the parent font object itself when the class has no rule.
		/// </summary>
		public static Font GetClassFont(string className, Font parentFont)
		{
			CSSStyle classStyle			= (CSSStyle)_classStyles[(object)className];

			if (classStyle != null)
			{
				// Defaults come from the parent font here, so the later tests only need to handle
				// weight and style.
				string fontFamily		= (classStyle.CSSValue("font-family")  == null ? parentFont.Familyname.ToLower() : ((string)classStyle.CSSValue("font-family")));
				int fontWeight			= (classStyle.CSSValue("font-weight")  == null ? -1 : (int)classStyle.CSSValue("font-weight")); 
				int fontStyle			= (classStyle.CSSValue("font-style")  == null ?  -1 : (int)classStyle.CSSValue("font-style")); 
				string fontSize			= (classStyle.CSSValue("font-size")  == null ? parentFont.Size.ToString() : (string)classStyle.CSSValue("font-size"));
				iTextSharp.text.BaseColor fontColor			= (classStyle.CSSValue("color")  == null ? parentFont.Color : GetColorValue((string)classStyle.CSSValue("color")));

				string outFont	= fontFamily;
				int outWeight	= fontWeight;
				int outStyle	= fontStyle;
				string outProperty	= fontSize;
				iTextSharp.text.BaseColor outColor	= fontColor;

				// Same weight/style merge as GetEffectiveFont: an unset half keeps the matching
				// bit of the parent's style.
				if (outWeight == -1 && outStyle == -1)
				{
					outStyle	= parentFont.Style;
				}
				else if (outWeight != -1 && outStyle == -1)
				{
					outStyle	= outWeight + (parentFont.Style == -1 ? 0 : (parentFont.Style & (int)Font.ITALIC));
				}
				else if (outWeight == -1 && outStyle != -1)
				{
					outStyle	+= (parentFont.Style == -1 ? 0 : (parentFont.Style & (int)Font.BOLD));
				}
				else if (outWeight != -1 && outStyle != -1)
				{
					outStyle	= outWeight + outStyle;
				}

				// Only "%" and "pt" change the size; the parent Size string used as the default
				// has no unit and leaves it unchanged.
				float outSize	= parentFont.CalculatedSize;
				//	If relative, calculate size based on parent font size, otherwise find as 
				//	absolute size from CSS
				if (outProperty.EndsWith("%"))
				{
					string test		= outProperty.Substring(0, outProperty.Length - 1);
					outSize			= (outSize * (Convert.ToSingle(test, CultureInfo.InvariantCulture))) / 100.0f;
				}
				else if (outProperty.EndsWith("pt"))
				{
					string test		= outProperty.Substring(0, outProperty.Length - 2);
					outSize			= Convert.ToSingle(test, CultureInfo.InvariantCulture);
				}
				
				return FontFactory.GetFont(outFont, (float)outSize, outStyle, outColor);
			}
			else
			{
				return parentFont;
			}
		}

		/// <summary>
		/// Like GetClassFont, but for element rules.
		/// </summary>
		public static Font GetElementFont(string elementName, Font parentFont)
		{
			// Reads only _elementStyles; color is resolved after the size here, but the result is
			// the same as in GetClassFont.
			CSSStyle elementStyle			= (CSSStyle)_elementStyles[(object)elementName];

			if (elementStyle != null)
			{
				string fontFamily		= (elementStyle.CSSValue("font-family")  == null ? parentFont.Familyname.ToLower() : ((string)elementStyle.CSSValue("font-family")));
				int fontWeight			= (elementStyle.CSSValue("font-weight")  == null ? -1 : (int)elementStyle.CSSValue("font-weight")); 
				int fontStyle			= (elementStyle.CSSValue("font-style")  == null ?  -1 : (int)elementStyle.CSSValue("font-style")); 
				string fontSize			= (elementStyle.CSSValue("font-size")  == null ? parentFont.Size.ToString() : (string)elementStyle.CSSValue("font-size"));

				string outFont	= fontFamily;
				int outWeight	= fontWeight;
				int outStyle	= fontStyle;
				string outProperty	= fontSize;

				if (outWeight == -1 && outStyle == -1)
				{
					outStyle	= parentFont.Style;
				}
				else if (outWeight != -1 && outStyle == -1)
				{
					outStyle	= outWeight + (parentFont.Style == -1 ? 0 : (parentFont.Style & (int)Font.ITALIC));
				}
				else if (outWeight == -1 && outStyle != -1)
				{
					outStyle	+= (parentFont.Style == -1 ? 0 : (parentFont.Style & (int)Font.BOLD));
				}
				else if (outWeight != -1 && outStyle != -1)
				{
					outStyle	= outWeight + outStyle;
				}

				float outSize	= parentFont.CalculatedSize;
				//	If relative, calculate size based on parent font size, otherwise find as 
				//	absolute size from CSS
				if (outProperty.EndsWith("%"))
				{
					string test		= outProperty.Substring(0, outProperty.Length - 1);
					outSize			= (outSize * (Convert.ToSingle(test, CultureInfo.InvariantCulture))) / 100.0f;
				}
				else if (outProperty.EndsWith("pt"))
				{
					string test		= outProperty.Substring(0, outProperty.Length - 2);
					outSize			= Convert.ToSingle(test, CultureInfo.InvariantCulture);
				}

				iTextSharp.text.BaseColor outColor	= (elementStyle.CSSValue("color")  == null ? parentFont.Color : GetColorValue((string)elementStyle.CSSValue("color")));

				return FontFactory.GetFont(outFont, (float)outSize, outStyle, outColor);
			}
			else
			{
				// No element rule: the caller gets back the same Font instance it passed in.
				return parentFont;
			}
		}


		/// <summary>
		/// The overloads fill in the missing arguments with a null parent style and empty parent
		/// names; the parent descendant lookups then never run.
		/// </summary>
		public static CSSStyle GetEffectiveStyle(string elementName, string localStyle)
		{
			return CSSStyleMgr.GetEffectiveStyle(elementName, "", (CSSStyle)null, "", "", localStyle);
		}
		public static CSSStyle GetEffectiveStyle(string elementName, string className, string localStyle)
		{
			return CSSStyleMgr.GetEffectiveStyle(elementName, className, (CSSStyle)null, "", "", localStyle);
		}
		public static CSSStyle GetEffectiveStyle(string elementName, string className, CSSStyle parentStyle, string localStyle)
		{
			return CSSStyleMgr.GetEffectiveStyle(elementName, className, parentStyle, "", "", localStyle);
		}


		/// <summary>
		/// Starts from a copy of the parent style so inherited values stay as defaults. Cascade
		/// order here is element, then class, then element.class, then the parent selectors, then
		/// inline, as in GetEffectiveFont.
		/// </summary>
		public static CSSStyle GetEffectiveStyle(string elementName, string className, CSSStyle parentStyle,
											string parentElement, string parentClass,
											string localStyleDef)
		{
			CSSStyle localStyle			= new CSSStyle("local", localStyleDef);
			// Starts from a copy built from the parent style, so values it carries stay in place
			// unless a layer below sets them.
			CSSStyle effectiveStyle		= new CSSStyle(parentStyle);
			
			// A table miss returns null, which is passed to Cascade unchanged.
			effectiveStyle.Cascade((CSSStyle)_elementStyles[(object)elementName]);
			effectiveStyle.Cascade((CSSStyle)_classStyles[(object)className]);
			effectiveStyle.Cascade((CSSStyle)_targetStyles[(object)(elementName + "." + className)]);
			// Unlike GetEffectiveFont, the parent selectors are only looked up when a parent
			// element is given. A parent class changes the key from "div p" to "div.note p".
			if (parentElement.Length > 0)
			{
				if (parentClass.Length > 0)
				{
					effectiveStyle.Cascade((CSSStyle)_targetStyles[(object)(parentElement + "." + parentClass + " " + elementName)]);
					effectiveStyle.Cascade((CSSStyle)_targetStyles[(object)(parentElement + "." + parentClass + " " + elementName + "." + className)]);
				}
				else
				{
					effectiveStyle.Cascade((CSSStyle)_targetStyles[(object)(parentElement + " " + elementName)]);
					effectiveStyle.Cascade((CSSStyle)_targetStyles[(object)(parentElement + " " + elementName + "." + className)]);
				}
			}
			// Inline declarations cascade last and so take precedence.
			effectiveStyle.Cascade(localStyle);

			return effectiveStyle;
		}

		/// <summary>
		/// Defines a converstion function to determine the passed color from the css
		/// style tag.  Will convert hex codes to the corresponding color, or match a 
		/// system color name.  If the conversion is not successful, it is set to black
		/// </summary>
		public static iTextSharp.text.BaseColor GetColorValue(string colorVal)
		{
			// Black is the fallback for every path that fails or does not recognize the value.
			System.Drawing.Color returnColor	= System.Drawing.Color.FromName("black");
			try 
			{
				// Expects six hex digits after "#"; the three-digit form "#fff" doubles each digit.
				if (colorVal.StartsWith("#"))
				{
					if (colorVal.Length == 4)
					{
						// Expands the short hex form: "#f80" becomes "#ff8800", giving 255, 136,
						// 0.
						colorVal	= "#" + colorVal[1] + colorVal[1] + colorVal[2] + colorVal[2] + colorVal[3] + colorVal[3];
					}
					// Reads three two-digit base-16 pairs. A string too short for Substring(5, 2),
					// or a bad hex digit, throws and lands in the catch, giving black.
					returnColor	= System.Drawing.Color.FromArgb((int)Convert.ToInt16(colorVal.Substring(1,2),16),
						(int)Convert.ToInt16(colorVal.Substring(3,2),16),
						(int)Convert.ToInt16(colorVal.Substring(5,2),16));
				}
				else if (colorVal.StartsWith("rgb"))
				{
					int opPos			= colorVal.IndexOf("(");
					string rgbDef		= colorVal.Substring(opPos + 1);
					// Drops the final character, assumed to be ")". "rgb(10, 20, 30)" yields the
					// parts "10", " 20" and " 30".
					rgbDef				= rgbDef.Substring(0, rgbDef.Length - 1);
					string[] rgbVals	= rgbDef.Split(',');
					// Any count other than three, e.g. an "rgba" value with four parts, leaves the
					// color black.
					if (rgbVals.Length == 3)
					{
						// Parts must be plain decimal integers. A percent part makes
						// Convert.ToInt16 throw, and FromArgb throws above 255; both end in the
						// catch as black.
						returnColor = System.Drawing.Color.FromArgb((int)Convert.ToInt16(rgbVals[0].Trim(),10),
							(int)Convert.ToInt16(rgbVals[1].Trim(),10),
							(int)Convert.ToInt16(rgbVals[2].Trim(),10));
					}
				}
				else
				{
					// Named colors go through System.Drawing's known-color list; an unknown name
					// is replaced with black.
					returnColor	= System.Drawing.Color.FromName(colorVal);
					if (!returnColor.IsKnownColor)
					{
						returnColor = System.Drawing.Color.FromName("black");
					}
				}
			}
			catch
			{
					returnColor	= System.Drawing.Color.FromName("black");
			}
			// Converts the System.Drawing color into the BaseColor type that FontFactory.GetFont
			// takes.
			return new iTextSharp.text.BaseColor(returnColor);
		}
		#endregion
	}
}
