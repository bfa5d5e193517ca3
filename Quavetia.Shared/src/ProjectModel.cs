using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Quavetia.Shared
{
    /// <summary>
    /// The model of a project's files: one document with the root element quavetia-model holding
    /// the root element of each well-formed file, marked with the file's URI in a baseUri
    /// attribute. Every node keeps its own file's base URI and line information.
    /// </summary>
    public class ProjectModel : IXPathNavigable
    {
        public const string ElemModel = "quavetia-model";
        public const string AttrBaseUri = "baseUri";

        private class ModelFile
        {
            public string Path;
            public string Uri;
            public string Text;
            public bool Valid;
            public bool Visited;
        }

        private List<ModelFile> files = new List<ModelFile>();
        private XmlNameTable nameTable = new NameTable();
        private XPathDocument navDoc;
        private XmlDocument xmlDoc;
        private XmlSchemaSet schemas;

        /// <summary>
        /// Sets the text of a file in the model, reading it from disk when the text is null.
        /// An ill-formed file is left out of the model; its XmlException is thrown when
        /// throwErrors is set. Returns whether the model changed.
        /// </summary>
        public bool SetFile(string path, string text, bool throwErrors)
        {
            path = System.IO.Path.GetFullPath(path);
            if (text == null) text = File.ReadAllText(path);
            ModelFile f = Find(path);
            if (f == null)
            {
                f = new ModelFile { Path = path, Uri = new Uri(path).AbsoluteUri };
                files.Add(f);
            }
            f.Visited = true;
            if (f.Text == text) return false;

            f.Text = text;
            Invalidate();
            try
            {
                Check(f.Uri, text);
                f.Valid = true;
            }
            catch (XmlException)
            {
                f.Valid = false;
                if (throwErrors) throw;
            }
            return true;
        }

        /// <summary>
        /// Determines whether the file is part of the model and the given text (or the model's
        /// text when null) is well-formed.
        /// </summary>
        public bool IsFileValid(string file, string text)
        {
            ModelFile f = Find(System.IO.Path.GetFullPath(file));
            if (f == null) return false;
            try
            {
                Check(f.Uri, text ?? f.Text);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public void StartVisiting()
        {
            foreach (ModelFile f in files) f.Visited = false;
        }

        /// <summary>
        /// Removes the files not set since StartVisiting, and returns whether any was removed.
        /// </summary>
        public bool RemoveUnvisited()
        {
            if (files.RemoveAll(f => !f.Visited) == 0) return false;
            Invalidate();
            return true;
        }

        /// <summary>
        /// Rebuilds the model document from the files.
        /// </summary>
        public void Refresh()
        {
            Invalidate();
            navDoc = new XPathDocument(CreateReader());
        }

        public XPathNavigator CreateNavigator()
        {
            if (navDoc == null) Refresh();
            return navDoc.CreateNavigator();
        }

        public XmlReader CreateReader()
        {
            return new ModelReader(files.Where(f => f.Valid).Select(f => new KeyValuePair<string, string>(f.Uri, f.Text)).ToList(),
                                   nameTable);
        }

        public XmlDocument GetXmlDocument()
        {
            if (xmlDoc == null)
            {
                XmlDocument doc = new XmlDocument(nameTable);
                if (schemas != null) doc.Schemas = schemas;
                doc.Load(CreateNavigator().ReadSubtree());
                xmlDoc = doc;
            }
            return xmlDoc;
        }

        public void SetSchemaSet(XmlSchemaSet schemaSet)
        {
            schemas = schemaSet;
            if (xmlDoc != null && schemas != null) xmlDoc.Schemas = schemas;
        }

        /// <summary>
        /// Gives the local path of a file URI; any other string is returned as it is.
        /// </summary>
        public static string GetFileName(string uri)
        {
            Uri u;
            if (uri != null && Uri.TryCreate(uri, UriKind.Absolute, out u) && u.IsFile && string.IsNullOrEmpty(u.Host))
                return u.LocalPath;
            return uri;
        }

        private ModelFile Find(string path)
        {
            return files.Find(f => f.Path == path);
        }

        private void Invalidate()
        {
            navDoc = null;
            xmlDoc = null;
        }

        private void Check(string uri, string text)
        {
            using (XmlReader rdr = ModelReader.CreateFileReader(uri, text, nameTable))
                while (rdr.Read()) { }
        }
    }
}
