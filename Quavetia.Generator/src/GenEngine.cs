using Microsoft.Build.Framework;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Quavetia.Shared;

namespace Quavetia.Generator
{
    /// <summary>
    /// Defines a base transformation engine to apply a Quavetia generator to a project model.
    /// </summary>
    public abstract class GenEngine
    {
        protected QuavetiaGeneration task;

        /// <summary>
        /// Create a generation engine of the right type based on the generator.
        /// </summary>
        /// <param name="task">MSBuild task that is calling generation</param>
        /// <param name="generator">Path to the generator script</param>
        /// <returns></returns>
        public static GenEngine GetEngine(QuavetiaGeneration task, string generator)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.XmlResolver = new XslResolver();
            // Loaded once here only to read the stylesheet version attribute and then closed. The
            // chosen engine loads the file again.
            XmlReader rdr = XmlReader.Create(generator, settings);
            try
            {
                XPathDocument xdoc = new XPathDocument(rdr);
                XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                ns.AddNamespace("xsl", "http://www.w3.org/1999/XSL/Transform");
                XPathNodeIterator i = xdoc.CreateNavigator().Select("/xsl:stylesheet/@version", ns);
                // Only a version attribute equal to 2 selects Saxon. Version 1.0, a missing
                // attribute or a non-stylesheet root falls back to the Microsoft engine.
                if (i.MoveNext() && i.Current.ValueAsDouble == 2d)
                    return new SaxonEngine(task, generator);
            }
            finally {
                if (rdr != null) rdr.Close();
            }
            return new MsXslEngine(task, generator);
        }

        /// <summary>
        /// Set an argument to pass to generator script.
        /// </summary>
        /// <param name="name">Argument name</param>
        /// <param name="value">Argument value</param>
        public abstract void SetParameter(string name, string value);

        /// <summary>
        /// Set an argument to pass to generator script as XML fragment.
        /// </summary>
        /// <param name="name">Name of the argument</param>
        /// <param name="xml">Reader for XML fragment</param>
        public abstract void SetParameter(string name, XmlReader xml);

        /// <summary>
        /// Run the generation script.
        /// </summary>
        /// <param name="model">Model to generate from</param>
        public abstract void Run(XmlReader model);

        protected GenEngine(QuavetiaGeneration task)
        {
            this.task = task;
        }

        /// <summary>
        /// Resolves the given URI relative to the base URI.
        /// </summary>
        /// <param name="uri">A URI to resolve.</param>
        /// <param name="baseUri">A string that represents the base URI against which <paramref>uri</paramref> is resolved.</param>
        /// <returns>An absolute URI or <c>null</c> if <paramref>uri</paramref> cannot be resolved.</returns>
        public static string ResolveUri(string uri, string baseUri)
        {
            XmlUrlResolver res = new XmlUrlResolver();
            return res.ResolveUri(new Uri(baseUri), uri).AbsoluteUri;
        }

        /// <summary>
        /// Executes a SQL query using the given connection string and a timeout and returns a string of result or <c>null</c>
        /// </summary>
        /// <param name="dbConnStr">DB connection string</param>
        /// <param name="query">DB query</param>
        /// <param name="timeout">Timeout for executing the query</param>
        /// <returns>Result of the query, or <c>null</c> if the query returned no data</returns>
        /// <remarks>The expectation is that the query will return only a single value.</remarks> 
        public static string GetQueryData(string dbConnStr, string query, int timeout)
        {
            // The connection string must be an OLE DB connection string, because an
            // OleDbConnection is always used.
            DbConnection cnn = new System.Data.OleDb.OleDbConnection(dbConnStr);
            DbCommand cmd = cnn.CreateCommand();
            cmd.CommandText = query;
            cmd.CommandTimeout = timeout;
            cnn.Open();
            try {
                // Convert.ToString turns a null or DBNull scalar into an empty string.
                return Convert.ToString(cmd.ExecuteScalar());
            }
            finally {
                // Closed in finally so a failing query does not leave the connection open.
                cnn.Close();
            }
        }
    }
}
