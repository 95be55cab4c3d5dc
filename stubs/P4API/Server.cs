// Stand-in for the Perforce server: the depot is an XML file on this machine, named by P4PORT,
// read and written with XmlSerializer. It carries out the commands that IntegrationReporter runs;
// resolve hands the three-way comparison and merge to diff3 (Debian's diffutils).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using P4API.Exceptions;

namespace P4API
{
    /// <summary>
    /// The depot file: client workspaces, branch specs, labels and changelists.
    /// </summary>
    public class Depot
    {
        [XmlElement("Client")] public List<Spec> Clients = new List<Spec>();
        [XmlElement("Branch")] public List<Spec> Branches = new List<Spec>();
        [XmlElement("Label")] public List<Label> Labels = new List<Label>();
        [XmlElement("Change")] public List<Change> Changes = new List<Change>();
    }

    /// <summary>
    /// A client workspace (with its Root, which may be relative to the depot file) or a branch spec.
    /// </summary>
    public class Spec
    {
        [XmlAttribute] public String Name;
        [XmlAttribute] public String Root;
        [XmlElement("View")] public List<String> View = new List<String>();
    }

    /// <summary>
    /// An automatic label: the depot as of a changelist.
    /// </summary>
    public class Label
    {
        [XmlAttribute] public String Name;
        [XmlAttribute] public Int32 Change;
    }

    /// <summary>
    /// A changelist, "submitted" or "pending", with its file revisions.
    /// </summary>
    public class Change
    {
        [XmlAttribute] public Int32 Number;
        [XmlAttribute] public String User;
        [XmlAttribute] public String Status;
        public String Description;
        [XmlElement("File")] public List<Revision> Files = new List<Revision>();
    }

    /// <summary>
    /// A file revision (add, edit, branch or integrate). A branch or integrate revision records the
    /// source file and revision it came from; an opened one also its base revision and whether it
    /// still needs a resolve.
    /// </summary>
    public class Revision
    {
        [XmlAttribute] public String Path;
        [XmlAttribute] public String Action;
        [XmlAttribute] public String From;
        [XmlAttribute, DefaultValue(0)] public Int32 FromRev;
        [XmlAttribute, DefaultValue(0)] public Int32 BaseRev;
        [XmlAttribute, DefaultValue(false)] public Boolean Unresolved;
        [XmlText] public String Content = "";
    }

    /// <summary>
    /// A file spec's path and the revisions (#) and changelists (@) it is limited to.
    /// </summary>
    internal class RevRange
    {
        public String Path;
        public Int32 Low = 1, High = Int32.MaxValue, Change = Int32.MaxValue;

        public bool Holds(Int32 change, Int32 rev) { return rev >= Low && rev <= High && change <= Change; }
    }

    internal class Server
    {
        private P4Connection m_Connection;
        private Depot m_Depot;
        private P4RecordSet m_Result = new P4RecordSet();

        public Server(P4Connection connection)
        {
            m_Connection = connection;
            m_Depot = Load(connection.Port);
        }

        public static Depot Load(String port)
        {
            try
            {
                using (FileStream stream = File.OpenRead(port))
                    return (Depot)new XmlSerializer(typeof(Depot)).Deserialize(stream);
            }
            catch (Exception e)
            {
                throw new RunException("Perforce client error: Connect to server failed; check $P4PORT. No readable depot file " + port + ": " + e.Message);
            }
        }

        private void Save()
        {
            using (StreamWriter writer = new StreamWriter(m_Connection.Port))
                new XmlSerializer(typeof(Depot)).Serialize(writer, m_Depot);
        }

        public P4RecordSet Run(String command, String[] args)
        {
            List<String> files = new List<String>();
            switch (command)
            {
                case "where": Where(Options(args, "", "", files), files); break;
                case "branch": Branch(Options(args, "", "-o", files), files); break;
                case "changes": Changes(Options(args, "-m -s", "-l", files), files); break;
                // The -d and -i flags are accepted but never read, and -r is read only in Pairs;
                // on a real server -d and -i widen what integrate may schedule.
                case "integrate": Integrate(Options(args, "-c -b", "-d -i -r", files), files); break;
                case "resolve": Resolve(Options(args, "", "-am -as -at -ay", files), files); break;
                case "describe": Describe(Options(args, "", "-s", files), files); break;
                case "diff2": Diff2(Options(args, "-b", "-q -t", files), files); break;
                default: throw new RunException("Unknown command.  Try 'p4 help' for info.");
            }
            return m_Result;
        }

        public Int32 CreateChange(String description)
        {
            Change change = new Change { User = m_Connection.User, Status = "pending", Description = description };
            change.Number = m_Depot.Changes.Select(c => c.Number).DefaultIfEmpty(0).Max() + 1;
            m_Depot.Changes.Add(change);
            Save();
            return change.Number;
        }

        public String[] Submit(Int32 number)
        {
            Change change = Pending(number.ToString());
            if (change.Files.Any(f => f.Unresolved))
                return new[] { "Merges still pending -- use 'resolve' to merge files." };
            if (change.Files.Count == 0)
                return new[] { "No files to submit." };
            // Submitting only changes the status and keeps the number, while a real server
            // renumbers a pending changelist on submit when higher-numbered changelists already
            // exist.
            change.Status = "submitted";
            Save();
            return new String[0];
        }

        public void Revert(Int32 number)
        {
            Pending(number.ToString()).Files.Clear();
            Save();
        }

        public void Delete(Int32 number)
        {
            Change change = Pending(number.ToString());
            if (change.Files.Count > 0)
                throw new RunException("Change " + number + " has " + change.Files.Count + " open file(s) associated with it and can't be deleted.");
            m_Depot.Changes.Remove(change);
            Save();
        }

        private void Where(Dictionary<String, String> options, List<String> files)
        {
            Usage(files.Count == 1, "where file[revRange] ...");
            Spec client = m_Depot.Clients.Find(c => c.Name == m_Connection.Client);
            if (client == null)
                throw new RunException("Client '" + m_Connection.Client + "' unknown - use 'client' command to create it.");
            String root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(m_Connection.Port)), client.Root));
            String clientPrefix = "//" + client.Name + "/";
            String query = files[0].Replace('\\', '/');
            bool depotSide = query.StartsWith("//") && !query.StartsWith(clientPrefix);
            if (!query.StartsWith("//"))
            {
                String local = Path.GetFullPath(query);
                query = local.StartsWith(root + "/") ? clientPrefix + local.Substring(root.Length + 1) : null;
            }
            foreach (String line in client.View)
            {
                String[] sides = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bool unmap = sides[0].StartsWith("-");
                String from = sides[depotSide ? 0 : 1].TrimStart('-'), to = sides[depotSide ? 1 : 0].TrimStart('-');
                String hit = query == null ? null : Matches(from, query) ? query : Matches(query, from) ? from : null;
                if (hit == null)
                    continue;
                String other = Translate(from, to, hit);
                String clientFile = depotSide ? other : hit;
                P4Record record = new P4Record();
                record.Fields["depotFile"] = (unmap ? "-" : "") + (depotSide ? hit : other);
                record.Fields["clientFile"] = (unmap ? "-" : "") + clientFile;
                record.Fields["path"] = Path.Combine(root, clientFile.Substring(clientPrefix.Length));
                if (unmap)
                    record.Fields["unmap"] = "";
                m_Result.RecordList.Add(record);
            }
            if (m_Result.RecordList.Count == 0)
                m_Result.WarningList.Add(files[0] + " - file(s) not in client view.");
        }

        private void Branch(Dictionary<String, String> options, List<String> files)
        {
            Usage(options.ContainsKey("-o") && files.Count == 1, "branch -o branchname");
            P4Record record = new P4Record();
            record.ArrayFields["View"] = FindBranch(files[0]).View.ToArray();
            m_Result.RecordList.Add(record);
        }

        private void Changes(Dictionary<String, String> options, List<String> files)
        {
            Usage(files.Count <= 1, "changes [-l -m max -s status] [file[revRange]]");
            IEnumerable<Change> changes = m_Depot.Changes.OrderByDescending(c => c.Number);
            if (options.ContainsKey("-s"))
                changes = changes.Where(c => c.Status == options["-s"]);
            if (files.Count == 1)
            {
                RevRange range = Range(files[0]);
                changes = changes.Where(c => c.Files.Any(f => Matches(range.Path, f.Path) && range.Holds(c.Number, Rev(f.Path, c))));
            }
            if (options.ContainsKey("-m"))
                changes = changes.Take(Number(options["-m"]));
            foreach (Change change in changes)
            {
                P4Record record = new P4Record();
                record.Fields["change"] = change.Number.ToString();
                record.Fields["user"] = change.User;
                record.Fields["desc"] = change.Description;
                record.Fields["status"] = change.Status;
                m_Result.RecordList.Add(record);
            }
        }

        private void Integrate(Dictionary<String, String> options, List<String> files)
        {
            // This stub requires -c, while a real server opens the integrated files in the default
            // changelist when -c is omitted; target files are not checked against the client view
            // either.
            Usage(options.ContainsKey("-c") && (options.ContainsKey("-b") ? files.Count <= 1 : files.Count == 2),
                "integrate -c change [-d -i] -b branch [-r] [toFile[revRange]] | fromFile[revRange] toFile");
            Change change = Pending(options["-c"]);
            foreach (Tuple<String, String, RevRange> pair in Pairs(options, files))
            {
                List<Tuple<Change, Revision>> source = History(pair.Item1), target = History(pair.Item2);
                Int32 last = Last(source, pair.Item3);
                // The newest source revision already in the target: the one last integrated into it,
                // or one that was itself integrated from the target.
                Int32 baseRev = target.Where(t => t.Item2.From == pair.Item1).Select(t => t.Item2.FromRev)
                    .Concat(source.Select((s, i) => s.Item2.From == pair.Item2 ? i + 1 : 0)).DefaultIfEmpty(0).Max();
                if (last <= baseRev)
                    continue;
                Revision opened = new Revision { Path = pair.Item2, From = pair.Item1, FromRev = last };
                if (target.Count == 0)
                {
                    opened.Action = "branch";
                    opened.Content = source[last - 1].Item2.Content;
                }
                else
                {
                    opened.Action = "integrate";
                    opened.BaseRev = baseRev;
                    opened.Unresolved = true;
                    opened.Content = target.Last().Item2.Content;
                }
                change.Files.Add(opened);
                m_Result.MessageList.Add(pair.Item2 + "#" + (target.Count + 1) + " - " + opened.Action + " from " + pair.Item1 + "#" + last);
            }
            if (m_Result.MessageList.Count == 0)
                m_Result.WarningList.Add(files.LastOrDefault() + " - all revision(s) already integrated.");
            Save();
        }

        private void Resolve(Dictionary<String, String> options, List<String> files)
        {
            // This stub requires exactly one of the four modes, while a real server resolves
            // interactively when no mode is given.
            Usage(options.Count == 1 && files.Count <= 1, "resolve -am|-as|-at|-ay [file ...]");
            String mode = options.Keys.Single();
            // Unresolved files are taken from every pending changelist in the depot, not only from
            // those opened in the connection's workspace as on a real server.
            IEnumerable<Revision> opened = m_Depot.Changes.Where(c => c.Status == "pending").SelectMany(c => c.Files)
                .Where(f => f.Unresolved && (files.Count == 0 || Matches(Range(files[0]).Path, f.Path)));
            foreach (Revision file in opened.ToList())
            {
                List<Tuple<Change, Revision>> source = History(file.From);
                String theirs = source[file.FromRev - 1].Item2.Content;
                String baseText = file.BaseRev > 0 ? source[file.BaseRev - 1].Item2.Content : "";
                Int32[] chunks = new Int32[4];
                String merged = Diff3(file.Content, baseText, theirs, chunks);
                m_Result.MessageList.Add(file.Path + " - merging " + file.From + "#" + (file.BaseRev + 1 < file.FromRev ? (file.BaseRev + 1) + ",#" : "") + file.FromRev);
                m_Result.MessageList.Add("Diff chunks: " + chunks[0] + " yours + " + chunks[1] + " theirs + " + chunks[2] + " both + " + chunks[3] + " conflicting");
                String outcome = null;
                if (mode == "-at" || (mode == "-as" && chunks[0] + chunks[2] + chunks[3] == 0))
                {
                    outcome = "copy from ";
                    file.Content = theirs;
                }
                else if (mode == "-ay" || (mode == "-as" && chunks[1] + chunks[2] + chunks[3] == 0))
                {
                    outcome = "ignored ";
                }
                else if (mode == "-am" && chunks[3] == 0)
                {
                    outcome = "merge from ";
                    file.Content = merged;
                }
                file.Unresolved = outcome == null;
                m_Result.MessageList.Add(file.Path + " - " + (outcome == null ? "resolve skipped." : outcome + file.From));
            }
            if (m_Result.MessageList.Count == 0)
                m_Result.WarningList.Add(files.FirstOrDefault() + " - no file(s) to resolve.");
            Save();
        }

        private void Describe(Dictionary<String, String> options, List<String> files)
        {
            Usage(files.Count == 1, "describe [-s] changelist#");
            Change change = m_Depot.Changes.Find(c => c.Number == Number(files[0]));
            if (change == null)
                throw new RunException(files[0] + " - no such changelist.");
            P4Record record = new P4Record();
            record.Fields["change"] = change.Number.ToString();
            record.Fields["user"] = change.User;
            record.Fields["desc"] = change.Description;
            record.ArrayFields["depotFile"] = change.Files.Select(f => f.Path).ToArray();
            record.ArrayFields["rev"] = change.Files.Select(f => Rev(f.Path, change).ToString()).ToArray();
            record.ArrayFields["action"] = change.Files.Select(f => f.Action).ToArray();
            m_Result.RecordList.Add(record);
        }

        private void Diff2(Dictionary<String, String> options, List<String> files)
        {
            Usage(options.ContainsKey("-b") ? files.Count <= 1 : files.Count == 2, "diff2 [-q -t] [-b branch] file file2");
            foreach (Tuple<String, String, RevRange> pair in Pairs(options, files))
            {
                List<Tuple<Change, Revision>> source = History(pair.Item1), target = History(pair.Item2);
                Int32 last = Last(source, pair.Item3);
                // A record is made only for pairs whose contents differ, and it has no status
                // field; -q and -t are accepted but never read, while a real server also reports
                // identical pairs unless -q is given.
                if (last > 0 && (target.Count == 0 || target.Last().Item2.Content != source[last - 1].Item2.Content))
                {
                    P4Record record = new P4Record();
                    record.Fields["depotFile"] = pair.Item1;
                    record.Fields["depotFile2"] = pair.Item2;
                    m_Result.RecordList.Add(record);
                }
            }
        }

        /// <summary>
        /// The source and target files of a branch view (-b, reversed by -r, limited to the target
        /// files) or of a pair of file specs, with the revisions the sources are limited to.
        /// </summary>
        private List<Tuple<String, String, RevRange>> Pairs(Dictionary<String, String> options, List<String> files)
        {
            List<Tuple<String, String, RevRange>> pairs = new List<Tuple<String, String, RevRange>>();
            IEnumerable<String> depotFiles = m_Depot.Changes.Where(c => c.Status == "submitted")
                .SelectMany(c => c.Files).Select(f => f.Path).Distinct().OrderBy(p => p, StringComparer.Ordinal);
            RevRange to = Range(files.Count > 0 ? files.Last() : "//...");
            RevRange from = options.ContainsKey("-b") ? to : Range(files[0]);
            from.High = Math.Min(from.High, to.High);
            from.Change = Math.Min(from.Change, to.Change);
            foreach (String source in depotFiles)
            {
                String target = null;
                if (options.ContainsKey("-b"))
                {
                    foreach (String line in FindBranch(options["-b"]).View)
                    {
                        String[] sides = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        String lhs = sides[options.ContainsKey("-r") ? 1 : 0].TrimStart('-'), rhs = sides[options.ContainsKey("-r") ? 0 : 1].TrimStart('-');
                        if (Matches(lhs, source))
                            target = sides[0].StartsWith("-") ? null : Translate(lhs, rhs, source);
                    }
                    if (target != null && !Matches(to.Path, target))
                        target = null;
                }
                else if (Matches(from.Path, source))
                {
                    target = Translate(from.Path, to.Path, source);
                }
                if (target != null)
                    pairs.Add(Tuple.Create(source, target, from));
            }
            return pairs;
        }

        /// <summary>
        /// The submitted revisions of a depot file, oldest first: revision N is at N - 1.
        /// </summary>
        private List<Tuple<Change, Revision>> History(String path)
        {
            return m_Depot.Changes.Where(c => c.Status == "submitted").OrderBy(c => c.Number)
                .SelectMany(c => c.Files.Where(f => f.Path == path).Select(f => Tuple.Create(c, f))).ToList();
        }

        private Int32 Rev(String path, Change change)
        {
            return History(path).FindIndex(h => h.Item1 == change) + 1;
        }

        private static Int32 Last(List<Tuple<Change, Revision>> history, RevRange range)
        {
            Int32 last = 0;
            for (Int32 i = 0; i < history.Count; ++i)
                if (range.Holds(history[i].Item1.Number, i + 1))
                    last = i + 1;
            return last;
        }

        /// <summary>
        /// Parses "path", "path#3", "path#2,#3", "path#2,3", "path#head", "path@N" and "path@label".
        /// </summary>
        private RevRange Range(String spec)
        {
            RevRange range = new RevRange();
            Int32 at = spec.IndexOfAny(new[] { '#', '@' });
            range.Path = at < 0 ? spec : spec.Substring(0, at);
            if (at < 0)
                return range;
            String[] bounds = spec.Substring(at + 1).Split(',');
            // Only a label name or a changelist number may follow @ in this stub, while a real
            // server also accepts dates and client workspace names there.
            if (spec[at] == '@')
            {
                Label label = m_Depot.Labels.Find(l => l.Name == bounds[0]);
                if (label != null)
                    range.Change = label.Change;
                else if (!Int32.TryParse(bounds[0], out range.Change))
                    throw new RunException(spec + " - no such label '" + bounds[0] + "'.");
                return range;
            }
            String high = bounds.Last().TrimStart('#');
            range.High = high == "head" ? Int32.MaxValue : Number(high);
            if (bounds.Length == 2)
                range.Low = Number(bounds[0]);
            return range;
        }

        private static bool Matches(String pattern, String path)
        {
            // Only a trailing ... wildcard is understood, while a real server also expands * and
            // allows ... in other positions of a path.
            return pattern.EndsWith("...") ? path.StartsWith(pattern.Substring(0, pattern.Length - 3)) : path == pattern;
        }

        private static String Translate(String from, String to, String path)
        {
            if (!from.EndsWith("..."))
                return to;
            return to.Substring(0, to.Length - 3) + path.Substring(from.Length - 3);
        }

        private Spec FindBranch(String name)
        {
            Spec branch = m_Depot.Branches.Find(b => b.Name == name);
            if (branch == null)
                throw new RunException("Branch '" + name + "' doesn't exist.");
            return branch;
        }

        private Change Pending(String number)
        {
            Change change = m_Depot.Changes.Find(c => c.Number == Number(number) && c.Status == "pending");
            if (change == null)
                throw new RunException("Change " + number + " unknown or already submitted.");
            return change;
        }

        private static Int32 Number(String text)
        {
            Int32 number;
            if (!Int32.TryParse(text.Trim('#'), out number))
                throw new RunException("'" + text + "' is not a number.");
            return number;
        }

        private static void Usage(bool valid, String usage)
        {
            if (!valid)
                throw new RunException("Usage: " + usage);
        }

        private static Dictionary<String, String> Options(String[] args, String valued, String flags, List<String> files)
        {
            Dictionary<String, String> options = new Dictionary<String, String>();
            List<String> words = args.SelectMany(a => a.StartsWith("-") ? a.Split(' ', 2) : new[] { a }).ToList();
            for (Int32 i = 0; i < words.Count; ++i)
            {
                if (!words[i].StartsWith("-"))
                    files.Add(words[i]);
                else if (valued.Split(' ').Contains(words[i]) && i + 1 < words.Count)
                    options[words[i]] = words[++i];
                else if (flags.Split(' ').Contains(words[i]))
                    options[words[i]] = "";
                else
                    throw new RunException("Invalid option: " + words[i] + ".");
            }
            return options;
        }

        /// <summary>
        /// Three-way comparison by diff3: counts the chunks changed in yours only, theirs only, both
        /// alike and in conflict, and returns the merge.
        /// </summary>
        private static String Diff3(String yours, String baseText, String theirs, Int32[] chunks)
        {
            String folder = Directory.CreateTempSubdirectory("p4merge").FullName;
            try
            {
                String[] paths = { Path.Combine(folder, "yours"), Path.Combine(folder, "base"), Path.Combine(folder, "theirs") };
                File.WriteAllText(paths[0], yours);
                File.WriteAllText(paths[1], baseText);
                File.WriteAllText(paths[2], theirs);
                foreach (String line in RunDiff3(paths).Split('\n').Where(l => l.StartsWith("====")))
                    chunks[Array.IndexOf(new[] { "1", "3", "2", "" }, line.Substring(4))]++;
                return RunDiff3(new[] { "-m" }.Concat(paths).ToArray());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static String RunDiff3(String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("diff3") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (String arg in args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                String output = process.StandardOutput.ReadToEnd();
                String error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode > 1)
                    throw new RunException("diff3: " + error);
                return output;
            }
        }
    }
}
