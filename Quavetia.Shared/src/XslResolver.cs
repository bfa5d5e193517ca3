using System.Xml;

namespace Quavetia.Shared
{
    /// <summary>
    /// Resolves the files that a stylesheet includes, imports or reads, relative to the stylesheet.
    /// </summary>
    public class XslResolver : XmlUrlResolver
    {
    }
}
