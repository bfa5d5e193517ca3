/*
 * Shared constants: GUIDs in both string and Guid form, URN names, property keys, database and
 * letter-case option codes with display text, and parameter suffixes, plus a helper that splits
 * delimited value lists.
 */
using System;
using System.Data.Common;

namespace Quavetia.Shared
{
    public class Const
    {
        /// <summary>
        /// These fields may reference the string constants declared below them, because const
        /// values are fixed at compile time, not set in field order.
        /// </summary>
        public static readonly Guid GuidQuavetiaLanguage = new Guid(Const.GuidQuavetiaLanguageString);
        public static readonly Guid GuidQuavetiaEditorFactory = new Guid(GuidQuavetiaEditorFactoryString);

        /// <summary>
        /// The GUIDs are also kept as const strings because attribute arguments such as the Guid
        /// attribute on IQuavetiaLanguage must be constants, which a Guid value cannot be.
        /// </summary>
        public const string GuidQuavetiaLanguageString = "9e2fa0f1-6555-4481-b629-db0418d22851";
        public const string GuidQuavetiaEditorFactoryString = "22237abb-b8bc-4c10-85ee-3740793cba98";

        public const string UrnQuavetiaNetDeclarations = "urn:quavetia-net:declarations";
        public const string UrnQuavetiaNetLibrary = "urn:quavetia-net:library";
        public const string UrnQuavetiaNetSink = "urn:quavetia-net:sink";
        public const string UrnQuavetiaNetSchema = "urn:quavetia-net:schema";

        public const string QuavetiaFile = "XomFile";
        public const string NonQuavetiaFile = "None";

        public const string PropIncludeInBuild = "IncludeInBuild";
        public const string PropIndividualFiles = "IndividualFiles";
        public const string PropOutputPath = "OutputPath";
        public const string PropDatabase = "Database";
        public const string PropDbCase = "DbCase";
        public const string PropDbConnection = "DbConnection";
        public const string PropDbTimeout = "DbTimeout";
        public const string PropDbExcludeTables = "DbExcludeTables";
        public const string PropDbConnectionNeededFor = "DbConnectionNeededFor";
        public const string DbConnForDbSchema = "DbSchema";
        public const string PropParameters = "Parameters";

        public const string DbSqlServer = "sqlsrv";
        public const string DbSqlServerDesc = "SQL Server";

        /// <summary>
        /// Short codes; the matching Desc constants below hold their display text.
        /// </summary>
        public const string DbCaseCamel = "camel";
        public const string DbCaseUpper = "upper";
        public const string DbCaseLower = "lower";

        public const string DbCaseCamelDesc = "CamelCase";
        public const string DbCaseUpperDesc = "UPPER_CASE";
        public const string DbCaseLowerDesc = "lower_case";

        public const string DescriptionInherit = "Use Project Setting";

        public const string ParamSfx = "-param";
        public const string ParamSfxType = "-type";
        public const string ParamSfxName = "-name";
        public const string ParamSfxDesc = "-desc";
        public const string ParamSfxCategory = "-category";

        /// <summary>
        /// Null or empty input gives an empty array; otherwise "a, b;;c" yields ["a","b","c"],
        /// since RemoveEmptyEntries drops the gaps left by adjacent separators.
        /// </summary>
        public static string[] SplitValues(string values)
        {
            if (string.IsNullOrEmpty(values))
                return new string[0];
            return values.Split(new char[] {';', ',', '\r', '\n', '\t', ' '}, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
