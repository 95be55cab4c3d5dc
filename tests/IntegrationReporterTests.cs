/*
 * Runs the built IntegrationReporter program as a separate dotnet process against a private copy
 * of the sample depot, then checks its exit code, console output, XML report, HTML page and the
 * depot XML it leaves behind. xUnit builds a new instance for each test, so the constructor copies
 * the sample into a new temporary folder and Dispose deletes it. This keeps the changes one test
 * makes to depot.xml away from every other test. Helpers load the depot and report afresh on each
 * call, so each assertion sees the files as they are at that moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

namespace IntegrationReporter.Tests
{
    /// <summary>
    /// Runs the built program on a copy of the sample depot (stubs/sample), as the README starts it.
    /// </summary>
    public class IntegrationReporterTests : IDisposable
    {
        /// <summary>
        /// Static, so the upward folder search runs once per test run rather than once per test.
        /// </summary>
        private static readonly String Repo = FindRepo(AppContext.BaseDirectory);
        private readonly String m_Folder = Directory.CreateTempSubdirectory("integration").FullName;

        public IntegrationReporterTests()
        {
            // The copy keeps each file's path relative to the sample folder, so nested workspace
            // folders such as ws/dev and ws/main exist in the copy.
            foreach (String file in Directory.GetFiles(Path.Combine(Repo, "stubs", "sample"), "*", SearchOption.AllDirectories))
            {
                String copy = Path.Combine(m_Folder, Path.GetRelativePath(Path.Combine(Repo, "stubs", "sample"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private static String FindRepo(String folder)
        {
            // Walks up from the test binary folder until one holds a "stubs" folder. The trailing
            // '/' is trimmed because GetDirectoryName of "/a/b/" returns "/a/b", the same folder,
            // and the search would never climb.
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        private String Folder(String name) { return Path.Combine(m_Folder, "ws", name); }

        private XDocument Depot() { return XDocument.Load(Path.Combine(m_Folder, "depot.xml")); }

        private XDocument Report() { return XDocument.Load(Path.Combine(m_Folder, "report.xml")); }

        /// <summary>
        /// SingleOrDefault gives null for an absent change. The tests use this to show that the
        /// program's own change, number 6 after the sample's five, was removed.
        /// </summary>
        private XElement Change(Int32 number)
        {
            return Depot().Root.Elements("Change").SingleOrDefault(c => (Int32)c.Attribute("Number") == number);
        }

        /// <summary>
        /// Single throws if the path is missing from the change or appears twice.
        /// </summary>
        private String Content(XElement change, String path)
        {
            return change.Elements("File").Single(f => (String)f.Attribute("Path") == path).Value;
        }

        /// <summary>
        /// Runs the program to the dev workspace with the report arguments and the given ones.
        /// </summary>
        private Int32 Run(out String output, params String[] args)
        {
            // Standard output is read to its end before WaitForExit. A child that fills the
            // redirected pipe would otherwise block while the test waits for it to exit.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = m_Folder };
            info.ArgumentList.Add(typeof(Integrator).Assembly.Location);
            // The fixed arguments come first and the test's own come after. CommandLineParser
            // stores a repeated name by plain assignment, so a later "-destination" replaces the
            // dev workspace.
            foreach (String arg in new[] { "-destination", Folder("dev"), "-xslpath", Path.Combine(Repo, "src", "xsl"),
                "-intermediatefile", Path.Combine(m_Folder, "report.xml"), "-outputpath", Path.Combine(m_Folder, "html") }.Concat(args))
                info.ArgumentList.Add(arg);
            // P4Connection reads P4PORT from the environment, and Connect hands that path to
            // Server.Load, so the child works on this test's depot.xml.
            info.Environment["P4PORT"] = Path.Combine(m_Folder, "depot.xml");
            info.Environment["P4USER"] = "builder";
            info.Environment["P4CLIENT"] = "ws";
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void BranchReportListsResolvesChangelistsAndBugsAndReverts()
        {
            String output;
            // A nonzero exit goes with the one conflict reported below, since the run leaves that
            // file unresolved.
            Assert.NotEqual(0, Run(out output, "-branch", "main-dev"));

            XElement report = Report().Root;
            Assert.Equal(new[] { "//depot/dev/a.txt", "//depot/dev/b.txt", "//depot/dev/c.txt" },
                report.Descendants("ResolveRecord").Select(r => (String)r.Attribute("TargetFile")));
            // The second record is b.txt; its counts are checked again after deserializing, so the
            // XML attributes and the IntegrationReport fields must stay in step.
            XElement merged = report.Descendants("ResolveRecord").ElementAt(1).Element("ResolveChanges");
            Assert.Equal(new[] { "1", "1", "0", "0" }, new[] { "Yours", "Theirs", "Both", "Conflict" }.Select(n => (String)merged.Attribute(n)));
            Assert.Equal("4", report.Descendants("ResolveRecord").Last().Element("Changelists").Value);
            XElement changelist = report.Descendants("ChangelistRecord").Last();
            Assert.Equal("1235", (String)changelist.Attribute("BugNumber"));
            Assert.Equal(new[] { "true", "true" }, changelist.Descendants("File").Select(f => (String)f.Attribute("IsIntegrated")));
            Assert.Equal(new[] { "1234", "1235" }, report.Descendants("BugRecord").Select(b => (String)b.Attribute("BugNumber")));
            IntegrationReport read = (IntegrationReport)new XmlSerializer(typeof(IntegrationReport)).Deserialize(Report().CreateReader());
            Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { read.ResolveRecords[1].Changes.Yours, read.ResolveRecords[1].Changes.Theirs, read.ResolveRecords[1].Changes.Both, read.ResolveRecords[1].Changes.Conflict });

            String html = File.ReadAllText(Path.Combine(m_Folder, "html", "IntegrationReport.html"));
            Assert.Contains("//depot/dev/c.txt", html);
            Assert.Contains("Number of Conflicts: 1", output);
            Assert.Contains("Total Files: 3", output);
            // Without -norevert the program's pending change 6 is gone from the depot when it
            // exits.
            Assert.Null(Change(6));
        }

        [Fact]
        public void BranchDirectionFollowsTheDestinationAndReverseForcesIt()
        {
            String output;
            // With main as the destination, the same branch yields only b.txt and c.txt as
            // targets, not the three dev files.
            Run(out output, "-branch", "main-dev", "-destination", Folder("main"));
            Assert.Equal(new[] { "//depot/main/b.txt", "//depot/main/c.txt" },
                Report().Descendants("ResolveRecord").Select(r => (String)r.Attribute("TargetFile")));

            // -reverse against the default dev destination finds nothing to resolve and exits with
            // zero.
            Assert.Equal(0, Run(out output, "-branch", "main-dev", "-reverse"));
            Assert.Empty(Report().Descendants("ResolveRecord"));

            XDocument depot = Depot();
            // AddFirst puts the extra view before the existing ones; the run must still report the
            // same two files.
            depot.Root.Element("Branch").AddFirst(new XElement("View", "//depot/main/tools/... //depot/dev/tools/..."));
            depot.Save(Path.Combine(m_Folder, "depot.xml"));
            Run(out output, "-branch", "main-dev", "-destination", Folder("main"));
            Assert.Equal(2, Report().Descendants("ResolveRecord").Count());
        }

        [Fact]
        public void SourceFolderIntegratesIntoTheDestination()
        {
            String output;
            Assert.NotEqual(0, Run(out output, "-source", Folder("main")));
            Assert.Equal(new[] { "//depot/main/a.txt", "//depot/main/b.txt", "//depot/main/c.txt" },
                Report().Descendants("ResolveRecord").Select(r => (String)r.Attribute("SourceFile")));
            Assert.True(File.Exists(Path.Combine(m_Folder, "html", "IntegrationReport.html")));
        }

        [Theory]
        [InlineData("-saferesolve", "lives=5", null, null)]
        [InlineData("-autoresolve", "lives=5", "title=Game 2\nwidth=640\nheight=480\ndepth=32\nmusic=off\n", null)]
        [InlineData("-accepttheirs", "lives=5", "title=Game 2", "score=200")]
        [InlineData("-acceptyours", "lives=3", "title=Game\n", "score=50")]
        public void ResolveModesTakeTheirOwnOutcome(String mode, String a, String b, String c)
        {
            String output;
            // -norevert keeps change 6 pending so the result of each file's resolve can be read
            // from the depot. A null expectation means the file must still carry
            // Unresolved="true". Safe resolve settles a.txt only, auto resolve a.txt and b.txt,
            // and both accept modes settle all three with opposite contents.
            Run(out output, "-branch", "main-dev", mode, "-norevert");
            XElement change = Change(6);
            String[] expected = { a, b, c };
            String[] files = { "//depot/dev/a.txt", "//depot/dev/b.txt", "//depot/dev/c.txt" };
            for (Int32 i = 0; i < files.Length; ++i)
            {
                XElement file = change.Elements("File").Single(f => (String)f.Attribute("Path") == files[i]);
                // The nullable cast makes a missing Unresolved attribute count as false.
                Assert.Equal(expected[i] == null, (Boolean?)file.Attribute("Unresolved") == true);
                if (expected[i] != null)
                    Assert.Contains(expected[i], file.Value);
            }
        }

        [Fact]
        public void LabelLimitsTheSourceRevisions()
        {
            String output;
            // Label "beta" limits the source revisions so that only a.txt needs resolving, and the
            // run exits with zero.
            Assert.Equal(0, Run(out output, "-branch", "main-dev", "-label", "beta"));
            Assert.Equal("//depot/dev/a.txt", (String)Report().Descendants("ResolveRecord").Single().Attribute("TargetFile"));
        }

        [Fact]
        public void SubmitAddsTheRevisionsAndListsTheRemainingDifferences()
        {
            String output;
            // Accepting yours settles all three files, so the submit succeeds as change 6 with
            // three files. Three differences between the branches still remain after it.
            Assert.Equal(0, Run(out output, "-source", Folder("main"), "-submit", "-acceptyours"));
            Assert.Contains("Changelist 6 was submitted.", output);
            Assert.Contains("Remaining Differences Between Branches: 3", output);
            Assert.Equal("submitted", (String)Change(6).Attribute("Status"));
            Assert.Equal(3, Change(6).Elements("File").Count());
        }

        [Fact]
        public void SubmitWithASkippedResolveFailsAndReverts()
        {
            String output;
            // Without a resolve mode the merges stay pending, the submit is refused with the
            // server's message, and change 6 is removed.
            Assert.NotEqual(0, Run(out output, "-branch", "main-dev", "-submit"));
            Assert.Contains("No changelist was submitted due to errors:", output);
            Assert.Contains("\tMerges still pending -- use 'resolve' to merge files.", output);
            Assert.Null(Change(6));

            // An unknown branch fails before any change is created, leaving the sample's five.
            Assert.NotEqual(0, Run(out output, "-branch", "missing"));
            Assert.Equal(5, Depot().Root.Elements("Change").Count());
        }

        [Fact]
        public void NoRevertLeavesThePendingChange()
        {
            String output;
            Run(out output, "-branch", "main-dev", "-norevert");
            Assert.Equal("pending", (String)Change(6).Attribute("Status"));
            Assert.Equal(3, Change(6).Elements("File").Count());
        }

        [Fact]
        public void CruiseControlPrefixAndDescription()
        {
            String output;
            Run(out output, "-branch", "main-dev", "-cc", "-description", "Nightly build.", "-norevert");
            // Under -cc every line of output, trimmed of the final newline, must carry the
            // "INFO_MSG: " prefix.
            Assert.All(output.Trim().Split('\n'), line => Assert.StartsWith("INFO_MSG: ", line));
            Assert.EndsWith("Nightly build.", Change(6).Element("Description").Value);
        }

        [Theory]
        [InlineData("No branch or source arguments were found.")]
        [InlineData("does not exist.", "-branch", "main-dev", "-destination", "missing")]
        [InlineData("does not exist.", "-source", "missing")]
        [InlineData("Multiple resolve types", "-branch", "main-dev", "-autoresolve", "-acceptyours")]
        [InlineData("Usage:", "-branch", "main-dev", "-help")]
        public void ArgumentChecksPrintTheUsage(String error, params String[] args)
        {
            String output;
            Assert.NotEqual(0, Run(out output, args));
            Assert.Contains(error, output);
            Assert.Contains("Usage: [-branch <branch_specification>|-source <source integration path>]", output);
            Assert.Equal(5, Depot().Root.Elements("Change").Count());
        }

        [Fact]
        public void BugNumbersAreMatchedInEachFormAndGrouped()
        {
            XDocument depot = Depot();
            // Changes 3 and 4 get the "bugstar:42" and "B* 42" forms. Both must read as bug 42 and
            // fold into one BugRecord that lists the two changes.
            depot.Root.Elements("Change").ElementAt(2).Element("Description").Value = "bugstar:42 Fix the crash.";
            depot.Root.Elements("Change").ElementAt(3).Element("Description").Value = "B* 42 Retitle.";
            depot.Save(Path.Combine(m_Folder, "depot.xml"));
            String output;
            Run(out output, "-branch", "main-dev");
            XElement bug = Report().Descendants("BugRecord").Single();
            Assert.Equal("42", (String)bug.Attribute("BugNumber"));
            Assert.Equal(new[] { "3", "4" }, bug.Descendants("Changelist").Select(c => c.Value));
        }
    }
}
