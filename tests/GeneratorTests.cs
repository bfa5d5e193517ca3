/*
 * Runs the build tasks end to end against the sample data. QuavetiaGeneration runs XSL generators
 * over the combined model files. QuavetiaValidation and SchemaValidation report problems at a file
 * and line, and DeleteFiles and FindFiles work on files on disk. xunit makes a new instance for
 * each test, so the temp folder, the recording BuildEngine and the two-file item list are fresh
 * every time. The constructor seats the blank licence and creates the folder, and Dispose clears
 * the licence and deletes the folder with everything in it. Results are judged from what the
 * engine records (Errors, Warnings, Messages) and from files written under the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Quavetia.Generator;
using Xunit;
using static Quavetia.Tests.BuildEngine;
using static Quavetia.Tests.SharedTests;

namespace Quavetia.Tests
{
    public class GeneratorTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps each test's output apart from other runs and from other
        /// tests.
        /// </summary>
        string temp = Path.Combine(Path.GetTempPath(), "quavetia-" + Guid.NewGuid().ToString("N"));
        BuildEngine engine = new BuildEngine();
        /// <summary>
        /// Default model for the generation and validation tests; IllFormedModelFileStopsTheTask
        /// replaces it before calling Generate, which reads the field when it is called.
        /// </summary>
        ITaskItem[] files = { Item(Data("project/a.xom")), Item(Data("project/b.xom")) };

        public GeneratorTests()
        {
            // Generation refuses to run without a current licence, as
            // GenerationFailsWithoutLicense shows, so the blank one is seated before any task
            // runs.
            License.SeatBlank();
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            // Empties the static licence slot the constructor filled; that slot is shared by every
            // test, which is why SharedTests.cs turns off parallel runs for the assembly.
            License.Clear();
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Builds a generation task over the current files and the given generator items and
        /// returns Execute's result, leaving any errors in engine for the caller to inspect.
        /// </summary>
        bool Generate(params ITaskItem[] generators)
        {
            return new QuavetiaGeneration { BuildEngine = engine, Files = files, Generators = generators }.Execute();
        }

        /// <summary>
        /// Throws instead of returning, so it can sit inside a boolean predicate and turn an
        /// unexpected case into a test failure that shows that error's text.
        /// </summary>
        static bool Fail(string m) { throw new Exception(m); }

        [Fact]
        public void XslGeneratorWritesOutputWithParametersAndSelection()
        {
            string output = Path.Combine(temp, "objects.txt");
            // Pre-filling with 500 characters makes the exact-equality assert below prove the
            // generator replaced the whole file, since the expected text is far shorter.
            File.WriteAllText(output, new string('x', 500));
            QuavetiaGeneration task = new QuavetiaGeneration
            {
                BuildEngine = engine, Files = files,
                Generators = new[] { Item(Data("gen/gen1.xsl"), "OutputPath", output, "Namespace-param", "Acme", "Namespace-desc", "The namespace") },
                Selection = new[] { Data("project/b.xom") },
            };
            // If Execute fails, the assert message prints every recorded error, one per line,
            // instead of a bare false.
            Assert.True(task.Execute(), string.Join("\n", engine.Errors.Select(e => e.Message)));
            Assert.Equal("namespace Acme (none)\nobject invoice\n", File.ReadAllText(output));
            // Messages the stylesheet emits are relayed to the build log.
            Assert.Contains("Listing objects", engine.Messages);
        }

        [Fact]
        public void EachGeneratorGetsTheWholeModel()
        {
            string out1 = Path.Combine(temp, "1.txt"), out2 = Path.Combine(temp, "2.txt");
            // The same stylesheet runs twice into two files; equal output shows the second
            // generator saw the same whole model as the first.
            Assert.True(Generate(Item(Data("gen/gen1.xsl"), "OutputPath", out1), Item(Data("gen/gen1.xsl"), "OutputPath", out2)));
            Assert.Equal(File.ReadAllText(out1), File.ReadAllText(out2));
            // Without a Selection the order object is listed too, unlike in the selected run
            // above.
            Assert.Contains("object order", File.ReadAllText(out2));
        }

        [Fact]
        public void Xslt2GeneratorWritesResultDocumentsAndRelaysMessages()
        {
            // Only OutputDir-param is given and no OutputPath; the stylesheet writes its own
            // result documents into that folder.
            Assert.True(Generate(Item(Data("gen/gen2.xsl"), "OutputDir-param", temp)), string.Join("\n", engine.Errors.Select(e => e.Message)));
            Assert.Equal("object order", File.ReadAllText(Path.Combine(temp, "order.txt")));
            Assert.Equal("object invoice", File.ReadAllText(Path.Combine(temp, "invoice.txt")));
            // No temporary .tmp file may be left next to a result document.
            Assert.False(File.Exists(Path.Combine(temp, "order.txt.tmp")));
            Assert.Contains("Writing order", engine.Messages);
        }

        [Fact]
        public void GeneratorThatDoesNotCompileIsReportedAtItsPosition()
        {
            Assert.False(Generate(Item(Data("gen/broken.xsl"), "OutputPath", Path.Combine(temp, "x.txt"))));
            BuildErrorEventArgs error = engine.Errors.Single(e => e.File != "file://none" || Fail(e.Message));
            Assert.Equal(Data("gen/broken.xsl"), error.File);
            Assert.Equal(4, error.LineNumber);
        }

        [Fact]
        public void GenerationErrorPathsAreReported()
        {
            // A path ending in a separator names a folder, not a file, and is rejected.
            Assert.False(Generate(Item(Data("gen/gen1.xsl"), "OutputPath", temp + "/")));
            // Each case checks only the latest error, because engine keeps the errors from earlier
            // calls in this test.
            Assert.Contains("Invalid file path", engine.Errors.Last().Message);

            // DbConnectionNeededFor without a DbConnection fails, and the message names the
            // generator by its Name metadata.
            Assert.False(Generate(Item(Data("gen/gen1.xsl"), "Name", "db", "DbConnectionNeededFor", "DbSchema")));
            Assert.Contains("DB connection string must be specified for the generator db", engine.Errors.Last().Message);

            // With a connection string whose provider cannot be mapped, the failure comes from
            // provider detection instead.
            Assert.False(Generate(Item(Data("gen/gen1.xsl"), "DbConnectionNeededFor", "DbSchema", "DbConnection", "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=x.mdb")));
            Assert.Contains("cannot be determined or is not supported", engine.Errors.Last().Message);

            // A SQLOLEDB provider maps to the database name sqlsrv, while a string with no
            // Provider gives null metadata.
            Assert.Equal("sqlsrv", DbMetadata.GetMetadata("Provider=SQLOLEDB;Data Source=db;Initial Catalog=app").GetDatabase());
            Assert.Null(DbMetadata.GetMetadata("Data Source=db"));
        }

        [Fact]
        public void IllFormedModelFileStopsTheTask()
        {
            string bad = Path.Combine(temp, "bad.xom");
            File.WriteAllText(bad, "<module>\n  <object>\n</module>");
            files = new[] { Item(bad) };
            Assert.False(Generate(Item(Data("gen/gen1.xsl"), "OutputPath", Path.Combine(temp, "x.txt"))));
            Assert.Equal(bad, engine.Errors.Single().File);
            Assert.Equal(3, engine.Errors.Single().LineNumber);
        }

        [Fact]
        public void GenerationFailsWithoutLicense()
        {
            // Drops the licence the constructor seated, so the check fails with the no-file
            // message.
            License.Clear();
            Assert.False(Generate(Item(Data("gen/gen1.xsl"), "OutputPath", Path.Combine(temp, "x.txt"))));
            Assert.Equal("Invalid Quavetia license: No Quavetia license file can be found.", engine.Errors.Single().Message);
        }

        [Fact]
        public void ValidationReportsErrorsAndWarningsAtTheirNodes()
        {
            QuavetiaValidation task = new QuavetiaValidation { BuildEngine = engine, Files = files, ValidatingXsl = Data("gen/validate.xsl"), Schemas = new string[0] };
            Assert.False(task.Execute());
            BuildErrorEventArgs error = engine.Errors.Single();
            Assert.Equal("Unknown type text", error.Message);
            Assert.Equal(Data("project/b.xom"), error.File);
            Assert.Equal(5, error.LineNumber);
            BuildWarningEventArgs warning = engine.Warnings.Single();
            Assert.Equal(Data("project/b.xom"), warning.File);
            Assert.Equal(2, warning.LineNumber);
        }

        [Fact]
        public void SchemaValidationMapsSeverities()
        {
            string c = Path.Combine(temp, "c.xom");
            File.WriteAllText(c, "<module xmlns=\"urn:test:model\">\n  <object name=\"o\"/>\n</module>");
            ITaskItem[] model = files.Concat(new[] { Item(c) }).ToArray();
            string[] schemas = { Data("project/model.xsd") };
            Assert.False(new SchemaValidation { BuildEngine = engine, Files = model, Schemas = schemas }.Execute());
            Assert.Equal(c, engine.Errors.Single().File);
            Assert.Equal(2, engine.Errors.Single().LineNumber);

            // A fresh engine for each run, so the Single and Empty asserts see only that run's
            // events.
            engine = new BuildEngine();
            // Severities maps a namespace to a level: urn:test:model=1 turns the same problem into
            // a warning, and Execute now succeeds.
            Assert.True(new SchemaValidation { BuildEngine = engine, Files = model, Schemas = schemas, Severities = "urn:test:model=1" }.Execute());
            Assert.Empty(engine.Errors);
            Assert.Equal(c, engine.Warnings.Single().File);

            engine = new BuildEngine();
            // The key * covers every namespace, and level 0 drops the report entirely.
            Assert.True(new SchemaValidation { BuildEngine = engine, Files = model, Schemas = schemas, Severities = "*=0" }.Execute());
            Assert.Empty(engine.Warnings);
        }

        [Fact]
        public void DeleteFilesRemovesFilesAndEmptiedFolders()
        {
            string sub = Path.Combine(temp, "sub"), deep = Path.Combine(sub, "deep");
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(sub, "a.txt"), "a");
            File.WriteAllText(Path.Combine(deep, "b.txt"), "b");
            File.WriteAllText(Path.Combine(temp, "keep.txt"), "k");
            // RemoveEmptyDir also removes the folders the deletions leave empty, so deep and then
            // sub go, while temp stays because it still holds keep.txt.
            DeleteFiles task = new DeleteFiles { BuildEngine = engine, Files = new[] { Path.Combine(sub, "a.txt"), Path.Combine(deep, "b.txt") }, RemoveEmptyDir = true };
            Assert.True(task.Execute());
            Assert.Equal(2, task.DeletedFiles.Length);
            Assert.False(Directory.Exists(sub));
            Assert.True(File.Exists(Path.Combine(temp, "keep.txt")));
            // The two removed folders are deep and sub.
            Assert.Equal(2, task.RemovedDirs.Length);
        }

        [Fact]
        public void FindFilesListsMatchingFiles()
        {
            FindFiles task = new FindFiles { BuildEngine = engine, Path = Data("project/*.xom") };
            Assert.True(task.Execute());
            // The task's output order is not relied on, so names are sorted before comparing.
            Assert.Equal(new[] { "a.xom", "b.xom" }, task.Files.Select(Path.GetFileName).OrderBy(f => f));
        }
    }
}
