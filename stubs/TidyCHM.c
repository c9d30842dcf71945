/*
 * Stand-in for TidyCHM.DLL, the native Windows Tidy library that PdfCompiler imports and that
 * can't be had here. It exports the same two functions on Debian's libtidy, and the project's
 * build compiles it into libTidyCHM.so beside the program.
 */
#include <string.h>
#include <tidy/tidy.h>
#include <tidy/tidybuffio.h>

/* Tidy's warnings and errors of the last TidyFile call. */
static TidyBuffer errors;

/*
 * Parses and repairs the HTML page input and writes it to output as well-formed XML with no
 * DOCTYPE or XHTML namespace, numeric entities, CRLF line ends and no wrapping. Returns 1 on
 * success, 0 when the page can't be read or written.
 */
int TidyFile(const char *input, const char *output)
{
	TidyDoc doc = tidyCreate();
	TidyNode html;
	TidyAttr xmlns;
	int rc;

	if (errors.allocator == NULL) {
		tidyBufInit(&errors);
	} else {
		tidyBufClear(&errors);
	}
	tidySetErrorBuffer(doc, &errors);
	tidyOptSetBool(doc, TidyXmlOut, yes);
	tidyOptSetBool(doc, TidyNumEntities, yes);
	tidyOptSetBool(doc, TidyForceOutput, yes);
	tidyOptSetBool(doc, TidyShowInfo, no);
	tidyOptSetInt(doc, TidyWrapLen, 0);
	tidyOptSetInt(doc, TidyNewline, TidyCRLF);
	tidyOptSetValue(doc, TidyDoctype, "omit");

	rc = tidyParseFile(doc, input);
	if (rc >= 0) {
		rc = tidyCleanAndRepair(doc);
	}
	if (rc >= 0) {
		/* An XHTML page's namespace would hide its elements from the program's plain XPath. */
		html = tidyGetHtml(doc);
		xmlns = tidyAttrGetById(html, TidyAttr_XMLNS);
		if (xmlns != NULL) {
			tidyAttrDiscard(doc, html, xmlns);
		}
		rc = tidySaveFile(doc, output);
	}
	tidyRelease(doc);
	return rc >= 0;
}

/*
 * Writes the last call's warnings and errors, empty when there were none, into the caller's
 * buffer of length characters, cut to fit with its terminating NUL.
 */
int LastErrorText(char *text, long length)
{
	size_t n = (errors.size < (size_t)length ? errors.size : (size_t)length - 1);

	if (n > 0) {
		memcpy(text, errors.bp, n);
	}
	text[n] = '\0';
	return 1;
}
