/*
 * Stitches several in-memory XML texts into one forward-only stream. Read drives a state machine
 * that first reports a made-up start element, then each file's root subtree through a fresh inner
 * reader, and finally a made-up end element. The property overrides answer for the made-up nodes
 * themselves and pass everything else to the inner reader. The onMark and onMarkValue flags place
 * an extra attribute after the real ones on each file root, and Read clears them.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Quavetia.Shared
{
    /// <summary>
    /// Reads the project model: the root element quavetia-model around the root element of each
    /// file, which gets an extra baseUri attribute. Nodes keep their file's base URI and lines.
    /// </summary>
    internal class ModelReader : XmlReader, IXmlLineInfo
    {
        /// <summary>
        /// Initial before the first Read, Root on the made-up start element, Inner on file nodes,
        /// RootEnd on the made-up end element, End after it, and Closed after Close.
        /// </summary>
        private enum State { Initial, Root, Inner, RootEnd, End, Closed }

        /// <summary>
        /// Pairs of URI and text, read in list order.
        /// </summary>
        private List<KeyValuePair<string, string>> files;
        /// <summary>
        /// Shared with every inner reader, so names are atomized once and elemModel and attrBaseUri
        /// are the same instances the inner readers would use.
        /// </summary>
        private XmlNameTable nameTable;
        private int fileIdx;
        private string fileUri;
        private XmlReader inner;
        private State state = State.Initial;
        /// <summary>
        /// Set by Read only on a file's depth-0 element, and kept while attribute moves stay on
        /// that element.
        /// </summary>
        private bool atFileRoot;
        /// <summary>
        /// onMark means the reader is on the added attribute, and onMarkValue means it is on that
        /// attribute's text node.
        /// </summary>
        private bool onMark;
        private bool onMarkValue;
        private string elemModel;
        private string attrBaseUri;

        public ModelReader(List<KeyValuePair<string, string>> files, XmlNameTable nameTable)
        {
            this.files = files;
            this.nameTable = nameTable;
            elemModel = nameTable.Add(ProjectModel.ElemModel);
            attrBaseUri = nameTable.Add(ProjectModel.AttrBaseUri);
        }

        /// <summary>
        /// DTDs are ignored rather than refused, so a DOCTYPE does not throw. The uri becomes each
        /// node's BaseURI.
        /// </summary>
        internal static XmlReader CreateFileReader(string uri, string text, XmlNameTable nameTable)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.NameTable = nameTable;
            settings.DtdProcessing = DtdProcessing.Ignore;
            return XmlReader.Create(new StringReader(text), settings, uri);
        }

        private bool OnInner { get { return state == State.Inner && inner != null; } }
        /// <summary>
        /// Only a file root carries the added attribute.
        /// </summary>
        private bool OnMarkable { get { return OnInner && atFileRoot; } }

        public override bool Read()
        {
            onMark = onMarkValue = atFileRoot = false;
            switch (state)
            {
                // The first Read reports the made-up root without opening any file.
                case State.Initial:
                    state = State.Root;
                    return true;
                case State.Root:
                case State.Inner:
                    state = State.Inner;
                    // Opens the next file lazily and, when a file is exhausted, closes it and
                    // moves on. With no files left it reports the made-up end, so an empty list
                    // gives a root with no content.
                    while (true)
                    {
                        if (inner == null)
                        {
                            if (fileIdx >= files.Count)
                            {
                                state = State.RootEnd;
                                return true;
                            }
                            fileUri = files[fileIdx].Key;
                            inner = CreateFileReader(fileUri, files[fileIdx++].Value, nameTable);
                        }
                        if (!inner.Read())
                        {
                            inner.Close();
                            inner = null;
                            continue;
                        }
                        // only the root element of each file and its content are taken
                        if (inner.Depth == 0 && inner.NodeType != XmlNodeType.Element && inner.NodeType != XmlNodeType.EndElement)
                            continue;
                        // An EndElement at depth 0 closes a file root and gets no added attribute.
                        atFileRoot = inner.Depth == 0 && inner.NodeType == XmlNodeType.Element;
                        return true;
                    }
                case State.RootEnd:
                    // RootEnd was reported once as the end element, and the next Read ends the
                    // stream.
                    state = State.End;
                    return false;
                default:
                    return false;
            }
        }

        public override XmlNodeType NodeType
        {
            get
            {
                // onMarkValue is set only while onMark is set, so it must be tested first.
                if (onMarkValue) return XmlNodeType.Text;
                if (onMark) return XmlNodeType.Attribute;
                if (state == State.Root) return XmlNodeType.Element;
                if (state == State.RootEnd) return XmlNodeType.EndElement;
                return OnInner ? inner.NodeType : XmlNodeType.None;
            }
        }

        public override string LocalName
        {
            get
            {
                if (onMarkValue) return "";
                if (onMark) return attrBaseUri;
                if (state == State.Root || state == State.RootEnd) return elemModel;
                return OnInner ? inner.LocalName : "";
            }
        }

        public override string NamespaceURI
        {
            get { return OnInner && !onMark ? inner.NamespaceURI : ""; }
        }

        public override string Prefix
        {
            get { return OnInner && !onMark ? inner.Prefix : ""; }
        }

        public override string Value
        {
            get
            {
                // Also serves the added attribute's text node, since onMark stays set there.
                if (onMark) return fileUri;
                return OnInner ? inner.Value : "";
            }
        }

        public override int Depth
        {
            get
            {
                if (!OnInner) return 0;
                // Places file nodes one level below the made-up root. A root element gives 1 and
                // its real attributes give 2. The added attribute also gives 2: 0+1+1 with the
                // inner reader still on the element, or 1+1+0 when it stays on the last attribute.
                // Its text node gives 3.
                return inner.Depth + 1 + (onMark ? (inner.NodeType == XmlNodeType.Attribute ? 0 : 1) : 0) + (onMarkValue ? 1 : 0);
            }
        }

        public override string BaseURI
        {
            get { return OnInner ? inner.BaseURI : ""; }
        }

        public override bool IsEmptyElement
        {
            // The made-up root is never empty, so consumers wait for the EndElement that RootEnd
            // supplies.
            get { return OnInner && !onMark && inner.IsEmptyElement; }
        }

        public override int AttributeCount
        {
            get
            {
                if (!OnInner) return 0;
                return inner.AttributeCount + (atFileRoot ? 1 : 0);
            }
        }

        public override bool EOF
        {
            get { return state == State.End; }
        }

        public override ReadState ReadState
        {
            get
            {
                switch (state)
                {
                    case State.Initial: return ReadState.Initial;
                    case State.End: return ReadState.EndOfFile;
                    case State.Closed: return ReadState.Closed;
                    default: return ReadState.Interactive;
                }
            }
        }

        public override XmlNameTable NameTable
        {
            get { return nameTable; }
        }

        public override string GetAttribute(int i)
        {
            // The added attribute takes the index after the real ones; with two real attributes it
            // is index 2.
            if (OnMarkable && i == inner.AttributeCount) return fileUri;
            return OnInner ? inner.GetAttribute(i) : null;
        }

        public override string GetAttribute(string name)
        {
            // Name lookups find the added attribute before any real attribute with the same
            // unprefixed name.
            if (OnMarkable && name == ProjectModel.AttrBaseUri) return fileUri;
            return OnInner ? inner.GetAttribute(name) : null;
        }

        public override string GetAttribute(string name, string namespaceURI)
        {
            if (OnMarkable && name == ProjectModel.AttrBaseUri && string.IsNullOrEmpty(namespaceURI)) return fileUri;
            return OnInner ? inner.GetAttribute(name, namespaceURI) : null;
        }

        public override void MoveToAttribute(int i)
        {
            if (OnMarkable && i == inner.AttributeCount)
                MoveToMark();
            else if (OnInner)
            {
                // Cleared so a move from the added attribute back to a real one reports the inner
                // node again.
                onMark = onMarkValue = false;
                inner.MoveToAttribute(i);
            }
        }

        public override bool MoveToAttribute(string name)
        {
            if (OnMarkable && name == ProjectModel.AttrBaseUri) return MoveToMark();
            if (!OnInner || !inner.MoveToAttribute(name)) return false;
            onMark = onMarkValue = false;
            return true;
        }

        public override bool MoveToAttribute(string name, string ns)
        {
            if (OnMarkable && name == ProjectModel.AttrBaseUri && string.IsNullOrEmpty(ns)) return MoveToMark();
            if (!OnInner || !inner.MoveToAttribute(name, ns)) return false;
            onMark = onMarkValue = false;
            return true;
        }

        public override bool MoveToFirstAttribute()
        {
            if (!OnInner) return false;
            if (inner.MoveToFirstAttribute())
            {
                onMark = onMarkValue = false;
                return true;
            }
            // With no real attributes the inner reader stays on the element, and the added
            // attribute becomes the first one.
            return atFileRoot && MoveToMark();
        }

        public override bool MoveToNextAttribute()
        {
            // The added attribute is last, so nothing follows it.
            if (!OnInner || onMark) return false;
            // Still on the element, so "next" means the first attribute.
            if (inner.NodeType != XmlNodeType.Attribute && inner.NodeType != XmlNodeType.Text)
                return MoveToFirstAttribute();
            if (inner.MoveToNextAttribute()) return true;
            // When inner has no further attribute it stays on its last one, and the added
            // attribute becomes current; Depth relies on this.
            return atFileRoot && MoveToMark();
        }

        /// <summary>
        /// Leaves the inner reader where it is, because the overrides check the flags before asking
        /// it.
        /// </summary>
        private bool MoveToMark()
        {
            onMark = true;
            onMarkValue = false;
            return true;
        }

        public override bool MoveToElement()
        {
            if (!OnInner) return false;
            // Going to the added attribute did not move the inner reader, so its MoveToElement can
            // return false even though the position changed.
            bool moved = onMark;
            onMark = onMarkValue = false;
            return inner.MoveToElement() || moved;
        }

        public override bool ReadAttributeValue()
        {
            if (onMark)
            {
                if (onMarkValue) return false;
                // The added attribute has a single text node: the first call enters it and the
                // second returns false.
                return onMarkValue = true;
            }
            return OnInner && inner.ReadAttributeValue();
        }

        public override string LookupNamespace(string prefix)
        {
            return OnInner ? inner.LookupNamespace(prefix) : null;
        }

        public override void ResolveEntity()
        {
            if (OnInner) inner.ResolveEntity();
        }

        public override void Close()
        {
            if (inner != null) inner.Close();
            inner = null;
            // Later Reads fall to the default case and return false.
            state = State.Closed;
        }

        public bool HasLineInfo()
        {
            return true;
        }

        public int LineNumber
        {
            // On the added attribute this is the position of the element or of the last real
            // attribute, wherever the inner reader stays.
            get { return OnInner ? ((IXmlLineInfo)inner).LineNumber : 0; }
        }

        public int LinePosition
        {
            get { return OnInner ? ((IXmlLineInfo)inner).LinePosition : 0; }
        }
    }
}
