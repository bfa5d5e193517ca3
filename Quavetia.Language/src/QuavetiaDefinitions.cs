/*
 * Turns a definition lookup into a place to jump to. GoTo takes an XPath result holding exactly
 * one node and stores that node's document URI and a zero-width span at its start; GetLocation and
 * GetSpan then return those values.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System.Xml;
using System.Xml.XPath;

namespace Quavetia.Language
{
    public class QuavetiaDefinitions
    {
        // Fields
        private QuavetiaLanguageService langSvc;

        private TextSpan span;
        private string location;

        // Constructors
        public QuavetiaDefinitions(QuavetiaLanguageService langSvc)
        {
            this.langSvc = langSvc;
        }

        // Methods
        public string GetLocation()
        {
            return location;
        }

        public TextSpan GetSpan()
        {
            return span;
        }

        public string GoTo(XPathNodeIterator iter)
        {
            // Anything but exactly one node returns an empty string and leaves the stored location
            // and span as they were.
            if (iter.Count != 1) return "";
            iter.MoveNext();
            IXmlLineInfo info = iter.Current as IXmlLineInfo;
            if (info != null)
            {
                span.iStartLine = info.LineNumber - 1;
                span.iStartIndex = info.LinePosition - 1;
                span.iEndLine = span.iStartLine;
                span.iEndIndex = span.iStartIndex;
            }
            location = iter.Current.BaseURI;
            return QuavetiaScope.ResultOk;
        }
    }
}
