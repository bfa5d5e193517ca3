using System;
using System.Xml.XPath;

namespace Quavetia.Shared
{
    /// <summary>
    /// XSLT extension object (urn:quavetia-net:sink) through which a stylesheet reports errors
    /// and warnings on model nodes.
    /// </summary>
    public class ErrorSink
    {
        private Action<XPathNavigator, string, ErrorSeverity, ErrorPart> handler;

        public ErrorSink(Action<XPathNavigator, string, ErrorSeverity, ErrorPart> handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Reports a message on each of the given nodes; severity is "error" or "warning", part is
        /// "name", "value" or "all".
        /// </summary>
        public void AddError(XPathNodeIterator nodes, string message, string severity, string part)
        {
            ErrorSeverity sev = (ErrorSeverity)Enum.Parse(typeof(ErrorSeverity), severity, true);
            ErrorPart prt = (ErrorPart)Enum.Parse(typeof(ErrorPart), part, true);
            while (nodes.MoveNext())
                handler(nodes.Current.Clone(), message, sev, prt);
        }
    }
}
