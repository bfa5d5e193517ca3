/*
 * Turns the base tables of a SQL Server database into an XML document. GetMetadata creates an
 * instance only when the connection string names a SQL Server OLE DB provider. GetXmlMetadata
 * opens one connection and runs the column query, then the foreign-key query. It buffers each
 * result set through Query and files every row under a table element that GetTable creates once
 * per schema.table key, skipping tables named in ExcludeTables. The timeout from SetTimeout
 * applies to every command, the case-sensitivity probe included.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Xml;
using Quavetia.Shared;

namespace Quavetia.Generator
{
    /// <summary>
    /// Reads the metadata of a database (its tables, their columns and keys) over an OLE DB
    /// connection, for generators that need the database schema.
    /// </summary>
    public class DbMetadata
    {
        /// <summary>
        /// Yields 0 when the server's collation makes 'a' equal 'A', and 1 otherwise.
        /// </summary>
        private const string QueryCaseSensitive = "SELECT CASE WHEN 'a' = 'A' THEN 0 ELSE 1 END";

        /// <summary>
        /// GetXmlMetadata reads the result by position: schema, table and column at 0–2, type 3,
        /// length 4, precision 5, scale 6, nullability 7, default 8, and at 9 a count of
        /// primary-key constraints that hold the column. Joining TABLES on 'BASE TABLE' drops
        /// views, and the ORDER BY keeps columns in declared order.
        /// </summary>
        private const string QueryColumns =
            "SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH," +
            " c.NUMERIC_PRECISION, c.NUMERIC_SCALE, c.IS_NULLABLE, c.COLUMN_DEFAULT," +
            " (SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k" +
            "   ON k.CONSTRAINT_SCHEMA = tc.CONSTRAINT_SCHEMA AND k.CONSTRAINT_NAME = tc.CONSTRAINT_NAME" +
            "   WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY' AND k.TABLE_SCHEMA = c.TABLE_SCHEMA" +
            "   AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME)" +
            " FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.TABLES t" +
            " ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME" +
            " WHERE t.TABLE_TYPE = 'BASE TABLE' ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION";

        /// <summary>
        /// Pairs each referencing column (0–2) with the referenced column (3–5) at the same
        /// ORDINAL_POSITION, with the constraint name at 6. A two-column foreign key therefore
        /// gives two adjacent rows.
        /// </summary>
        private const string QueryForeignKeys =
            "SELECT k.TABLE_SCHEMA, k.TABLE_NAME, k.COLUMN_NAME, rk.TABLE_SCHEMA, rk.TABLE_NAME, rk.COLUMN_NAME, rc.CONSTRAINT_NAME" +
            " FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k" +
            " ON k.CONSTRAINT_SCHEMA = rc.CONSTRAINT_SCHEMA AND k.CONSTRAINT_NAME = rc.CONSTRAINT_NAME" +
            " JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE rk ON rk.CONSTRAINT_SCHEMA = rc.UNIQUE_CONSTRAINT_SCHEMA" +
            " AND rk.CONSTRAINT_NAME = rc.UNIQUE_CONSTRAINT_NAME AND rk.ORDINAL_POSITION = k.ORDINAL_POSITION" +
            " ORDER BY rc.CONSTRAINT_NAME, k.ORDINAL_POSITION";

        private string connection;
        private string database;
        /// <summary>
        /// Command timeout in seconds, 30 until SetTimeout changes it.
        /// </summary>
        private int timeout = 30;

        /// <summary>
        /// Tables to leave out of the metadata, as [schema.]table names.
        /// </summary>
        public string[] ExcludeTables = new string[0];

        private DbMetadata(string connection, string database)
        {
            this.connection = connection;
            this.database = database;
        }

        /// <summary>
        /// Gets the metadata reader for an OLE DB connection string, or null when its database
        /// can't be told or isn't supported.
        /// </summary>
        public static DbMetadata GetMetadata(string connection)
        {
            // Setting ConnectionString parses it and throws ArgumentException when it is
            // malformed, which becomes a null result.
            DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
            try
            {
                csb.ConnectionString = connection;
            }
            catch (ArgumentException)
            {
                return null;
            }
            object provider;
            if (!csb.TryGetValue("Provider", out provider)) return null;
            // Matched by upper-cased prefix, so versioned names such as "SQLOLEDB.1" or
            // "SQLNCLI11" count as SQL Server, while any other provider gives null.
            string prov = Convert.ToString(provider).ToUpperInvariant();
            if (prov.StartsWith("SQLOLEDB") || prov.StartsWith("SQLNCLI") || prov.StartsWith("MSOLEDBSQL"))
                return new DbMetadata(connection, Const.DbSqlServer);
            return null;
        }

        public string GetDatabase()
        {
            return database;
        }

        public void SetTimeout(int timeout)
        {
            this.timeout = timeout;
        }

        public bool IsDbCaseSensitive()
        {
            // True only when the probe's single value reads "1", that is when 'a' and 'A' compare
            // unequal.
            return GenEngine.GetQueryData(connection, QueryCaseSensitive, timeout) == "1";
        }

        /// <summary>
        /// Gets the tables, with their columns and keys, less the excluded tables:
        /// &lt;database&gt;&lt;table schema name&gt;&lt;column .../&gt;&lt;foreign-key .../&gt;&lt;/table&gt;&lt;/database&gt;
        /// </summary>
        public XmlReader GetXmlMetadata()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("database");
            doc.AppendChild(root);
            // Keyed by "schema.table", so the column pass and the foreign-key pass append to the
            // same element for each table.
            Dictionary<string, XmlElement> tables = new Dictionary<string, XmlElement>();
            using (OleDbConnection cnn = new OleDbConnection(connection))
            {
                // Both queries share this connection. Query reads each result set to the end and
                // disposes its reader before it returns, so the second command starts with no
                // reader open.
                cnn.Open();
                foreach (object[] row in Query(cnn, QueryColumns))
                {
                    XmlElement table = GetTable(doc, tables, row[0], row[1]);
                    if (table == null) continue;
                    XmlElement col = doc.CreateElement("column");
                    // SetAttributes leaves out null and DBNull values, so size, precision, scale
                    // and default appear only where the database reports them.
                    SetAttributes(col, "name", row[2], "type", row[3], "size", row[4], "precision", row[5],
                                  "scale", row[6], "default", row[8]);
                    // IS_NULLABLE holds "YES" or "NO", and concatenating the bool writes "True" or
                    // "False".
                    col.SetAttribute("nullable", "" + (Convert.ToString(row[7]) == "YES"));
                    // Each column of a composite primary key counts 1 here, so every one of them
                    // is marked as key.
                    col.SetAttribute("key", "" + (Convert.ToInt32(row[9]) > 0));
                    table.AppendChild(col);
                }
                foreach (object[] row in Query(cnn, QueryForeignKeys))
                {
                    // A foreign key is filed under its referencing table and is dropped when that
                    // table is excluded. The referenced table is still written by name even if it
                    // is excluded.
                    XmlElement table = GetTable(doc, tables, row[0], row[1]);
                    if (table == null) continue;
                    XmlElement fk = doc.CreateElement("foreign-key");
                    // A composite key gives one foreign-key element per column pair, all with the
                    // same name.
                    SetAttributes(fk, "name", row[6], "column", row[2], "ref-schema", row[3], "ref-table", row[4], "ref-column", row[5]);
                    table.AppendChild(fk);
                }
            }
            // Tables join the root only after the connection is closed, each holding its columns
            // followed by its foreign keys.
            foreach (XmlElement table in tables.Values) root.AppendChild(table);
            return new XmlNodeReader(doc);
        }

        private List<object[]> Query(OleDbConnection cnn, string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (OleDbCommand cmd = new OleDbCommand(sql, cnn))
            {
                cmd.CommandTimeout = timeout;
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                    {
                        object[] row = new object[rdr.FieldCount];
                        rdr.GetValues(row);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        private XmlElement GetTable(XmlDocument doc, Dictionary<string, XmlElement> tables, object schema, object name)
        {
            string key = schema + "." + name;
            // An entry matches either the qualified key or the bare table name, ignoring case. For
            // example, "Orders" excludes Orders in every schema, while "sales.Orders" excludes
            // only that one.
            if (ExcludeTables.Any(t => string.Equals(t, key, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(t, Convert.ToString(name), StringComparison.OrdinalIgnoreCase)))
                return null;
            XmlElement table;
            if (!tables.TryGetValue(key, out table))
            {
                table = doc.CreateElement("table");
                SetAttributes(table, "schema", schema, "name", name);
                tables[key] = table;
            }
            return table;
        }

        /// <summary>
        /// Takes alternating names and values, such as ("schema", s, "name", n), and writes each
        /// value as text unless it is null or DBNull.
        /// </summary>
        private static void SetAttributes(XmlElement el, params object[] nameValues)
        {
            for (int i = 0; i < nameValues.Length; i += 2)
                if (nameValues[i + 1] != null && !(nameValues[i + 1] is DBNull))
                    el.SetAttribute((string)nameValues[i], Convert.ToString(nameValues[i + 1]));
        }
    }
}
