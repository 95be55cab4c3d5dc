using System;
using System.Collections.Generic;
using System.Linq;
using RSG.SourceControl.Perforce;
using P4API;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace IntegrationReporter
{
    /// <summary>
    /// Runs a Perforce integration into a new pending changelist and resolves it. It collects
    /// resolve, changelist, bug and diff records into an IntegrationReport, then submits or reverts
    /// depending on Submit and Revert.
    /// </summary>
    public class Integrator
    {
        /// <summary>
        /// Flag denoting whether or not the CruiseControl output format should be used.
        /// </summary>
        public bool CruiseControlFormatted;

        /// <summary>
        /// Flag denoting whether or not the integration should be submitted.
        /// Defaults to not to submit.
        /// </summary>
        public bool Submit;

        /// <summary>
        /// Flag indicating whether or not the submission was successful.
        /// </summary>
        public bool SubmitSuccess;

        /// <summary>
        /// Flag denoting whether or not the attempted changelist integration should be
        /// reverted after the report is completed or an error is thrown.
        /// </summary>
        public bool Revert;

        /// <summary>
        /// Flag denoting whether or not to reverse the branch mapping,
        /// permitting artists to integrate up a branch which was mapped for 
        /// downstream only.
        /// </summary>
        public bool ReverseBranchMapping;

        /// <summary>
        /// Selects the p4 resolve flag in Generate. Any value not matched there falls back to safe
        /// resolve (-as).
        /// </summary>
        public ResolveType ResolveMode;

        /// <summary>
        /// P4 object for use with the integrator.
        /// </summary>
        private P4 m_P4;

        /// <summary>
        /// The branch of this integration.
        /// </summary>
        private String m_Branch;

        /// <summary>
        /// The description to use for this integration.
        /// </summary>
        private String m_Description;

        /// <summary>
        /// An extra description to concatenate to the end of the
        /// standard messagess.
        /// </summary>
        private String m_ExtraDescription;

        /// <summary>
        /// List of valid sources for this interation.
        /// </summary>
        private IList<String> m_Sources;

        /// <summary>
        /// The original destination.
        /// </summary>
        private String m_OriginalDestination;

        /// <summary>
        /// List of valid destinations for this integration.
        /// </summary>
        private IList<String> m_Destinations;

        /// <summary>
        /// The pnding changelist for this integration.
        /// </summary>
        private P4PendingChangelist m_Changelist;

        /// <summary>
        /// The last changelist for this integration.
        /// </summary>
        private Int32 m_LastChangelist;

        /// <summary>
        /// The report to write after execution.
        /// </summary>
        private IntegrationReport m_Report;

        /// <summary>
        /// Errors logged during submission.
        /// </summary>
        private IList<String> m_SubmissionErrors;

        /// <summary>
        /// Optional explicit revelant P4 label to base the integration on.
        /// </summary>
        private String m_Label;

        /// <summary>
        /// Constructor, using a branch and the destination directory.
        /// </summary>
        /// <param name="branch">The branch to associate with this integration session.</param>
        /// <param name="source">The source directory (file spec) for integration.</param>
        /// <param name="destination">The destination directory for the integration.</param>
        /// <param name="description">An extra description which should be concatenated to the end of the description.</param>
        /// <param name="label">Optional label to base the integration on.</param>
        public Integrator(String branch, String source, String destination, String description, String label)
        {
            // Defaults are report only with no submit, revert the pending changelist afterwards,
            // and use safe resolve.
            this.CruiseControlFormatted = false;
            this.Submit = false;
            this.SubmitSuccess = false;
            this.Revert = true;
            this.ResolveMode = ResolveType.SAFE_RESOLVE;

            m_P4 = new P4();
            m_Report = new IntegrationReport();
            m_Branch = branch;
            m_Sources = new List<String>();
            m_Destinations = new List<String>();
            m_ExtraDescription = description;
            m_SubmissionErrors = new List<String>();
            m_Label = label;

            // An empty or whitespace source leaves m_Sources empty, so Generate can then only
            // integrate through the branch spec.
            if (!String.IsNullOrWhiteSpace( source ))
            {
                // Makes the spec recursive: "//depot/a/" becomes "//depot/a/..." and "//depot/a"
                // becomes "//depot/a\...".
                if (!source.EndsWith("..."))
                {
                    if (source.EndsWith("\\") || source.EndsWith("/"))
                        source += "...";
                    else
                        source += "\\...";
                }

                // p4 where maps the spec to depot paths and can return one record per matching
                // view line.
                P4RecordSet rs = m_P4.Run("where", source);
                if (rs.Records.Length == 0)
                {
                    // Only logged; construction carries on with no sources.
                    LogError("Unable to determine location of " + source + " from p4 where command.");
                }
                else
                {
                    foreach (P4Record record in rs.Records)
                    {
                        String depotFile = record.Fields["depotFile"];
                        // Checking "unmap" seems counter-intitive, however
                        // that's how the p4 where command works for exclusionary views
                        // (unmap just meaning unmapped is flipped with respect to an exclusionary sign).
                        bool excludeCheck = record.Fields.ContainsKey("unmap");
                        if (!excludeCheck)
                            m_Sources.Add(depotFile);
                    }
                }
            }

            // Unlike source, destination is not checked for null or whitespace, so it must be
            // supplied.
            if (!destination.EndsWith("..."))
            {
                if (destination.EndsWith("\\") || destination.EndsWith("/"))
                    destination += "...";
                else
                    destination += "\\...";
            }

            // Kept for the printed summary after the wildcard is appended but before mapping to
            // depot paths.
            m_OriginalDestination = destination;
            P4RecordSet recordSet = m_P4.Run("where", destination);
            if (recordSet.Records.Length == 0)
            {
                LogError("Unable to determine location of " + destination + " from p4 where command.");
                // Returning here leaves m_Destinations empty, so Generate runs neither integrate
                // path and resolves nothing.
                return;
            }
            // Several view lines can yield several destinations. Each one is integrated, resolved
            // and diffed separately.
            foreach (P4Record record in recordSet.Records)
            {
                String depotFile = record.Fields["depotFile"];
                // Checking "unmap" seems counter-intitive, however
                // that's how the p4 where command works for exclusionary views
                // (unmap just meaning unmapped is flipped with respect to an exclusionary sign).
                bool excludeCheck = record.Fields.ContainsKey("unmap");
                if (!excludeCheck)
                    m_Destinations.Add(depotFile);
            }
        }

        /// <summary>
        /// Attempt at uncovering the mapping direction.  This works for the perforce server
        /// rather than depot because the perforce server should be in the top most.
        /// </summary>
        private Int32 FindBranchDirection()
        {
            // Returns -1 when a destination matches the left side of a view line, 1 when it
            // matches the right side, and 0 when nothing matches. The first match wins, scanning
            // view line by view line.
            P4RecordSet result = m_P4.Run("branch", "-o", m_Branch);
            // This still isn't perfect.  Apparently p4 branches support a lot
            // of features.  This may need a lot more work.
            foreach (P4Record branchSpec in result.Records)
            {
                foreach (String viewStr in branchSpec.ArrayFields["View"])
                {
                    // Each view line is split on a space into left and right paths, and both are
                    // lower-cased so the comparison ignores case.
                    String[] viewSpec = viewStr.Split(' ');
                    String lhs = viewSpec[0].ToLower();
                    String rhs = viewSpec[1].ToLower();
                    foreach (String destination in m_Destinations)
                    {
                        String d = destination.ToLower();
                        // construct a test variant.
                        String lhsVariant = lhs.Replace("...", "");
                        String rhsVariant = rhs.Replace("...", "");

                        // left hand side.
                        if (String.Compare(lhs, d) == 0)
                            return (-1);
                        // right hand side
                        if (String.Compare(rhs, d) == 0)
                            return 1;
                        
                        // test to see if the destination variant is contained on the left
                        // hand side.
                        if (d.Contains(lhsVariant))
                            return (-1);
                        // The left side is tested first, so a destination containing both stripped
                        // paths yields -1.
                        if (d.Contains(rhsVariant))
                            return 1;
                    }
                }
            }
            // 0 makes Generate stop and revert unless ReverseBranchMapping is set.
            return 0;
        }

        /// <summary>
        /// Generate a report given the submission state.
        /// </summary>
        public bool Generate(out IntegrationReport report)
        {
            // success only turns false on integrate errors. Every other failure returns false
            // directly after reverting.
            bool success = true;
            report = null;

            // Find the last changelist so we have it for later.
            P4RecordSet lastChangelistRecordSet = m_P4.Run("changes", "-m", "1", "-s", "submitted");
            // The newest submitted change on the server is used. At least one submitted change
            // must exist or Records[0] throws.
            m_LastChangelist = Convert.ToInt32(lastChangelistRecordSet.Records[0].Fields["change"]);

            if (Submit)
                m_Description = "Integration Update from " + m_LastChangelist + ".\n";
            else
                m_Description = "Integration Report from " + m_LastChangelist + ".\n";

            // A branch spec takes priority over a source/destination pair, here and in the
            // integrate call below.
            if (m_Branch != null)
            {
                m_Description += "Branch: " + m_Branch + "\n";
            }
            else if (m_Sources.Count > 0 && m_Destinations.Count > 0)
            {
                // This line ends with "." and no newline, so the extra description follows on the
                // same line.
                m_Description += "Integration from " + m_Sources[0] + " to " + m_Destinations[0] + ".";
            }

            if (m_Label != null)
            {
                m_Description += "Label: " + m_Label + "\n";
            }

            // Prepare the buddy text.
            if (Submit)
            {
                m_Description += "Buddy: None.\n";
            }

            // m_Description is always set by this point. A null m_ExtraDescription concatenates as
            // empty.
            if (m_Description != null)
                m_Description += m_ExtraDescription;

            // Connect before creating the pending changelist. Every integrate below passes -c with
            // its number so the opened files land in it.
            m_P4.Connect();
            m_Changelist = m_P4.CreatePendingChangelist(m_Description);

            P4RecordSet integrationRecord = null;
            // We can set up our perforce environment here.
            if (m_Branch != null && m_Destinations.Count > 0)
            {
                try
                {
                    Int32 mappingDirection = FindBranchDirection();
                    bool reverseMapping = this.ReverseBranchMapping;
                    // When ReverseBranchMapping is set, the detected direction is ignored and -r
                    // is always used. Otherwise a destination on the right side means forward and
                    // one on the left side means reverse.
                    if (!this.ReverseBranchMapping)
                    {
                        if (mappingDirection == 0)
                        {
                            LogError("Unable to determine branch mapping direction.");
                            RevertOnError();
                            return false;
                        }
                        else if (mappingDirection == 1)
                        {
                            reverseMapping = false;
                        }
                        else if (mappingDirection == -1)
                        {
                            reverseMapping = true;
                        }
                    }

                    foreach (String destination in m_Destinations)
                    {
                        // With a label set, the spec becomes "path@label".
                        String fileSpec = GetLabelledFileSpec(destination);

                        if (reverseMapping)
                        {
                            // We simply reverse lhs and rhs in the perforce integrate command.
                            integrationRecord = m_P4.Run("integrate", "-c", m_Changelist.Number.ToString(), "-d", "-i", "-b", m_Branch, "-r", fileSpec);
                        }
                        else
                        {
                            // -d and -i let integrate handle deleted revisions and baseless
                            // merges, and -b integrates through the named branch spec.
                            integrationRecord = m_P4.Run("integrate", "-c", m_Changelist.Number.ToString(), "-d", "-i", "-b", m_Branch, fileSpec);
                        }
                        // An integrate error is logged and marks the run failed. The remaining
                        // destinations are still integrated and the run continues to resolve.
                        if (integrationRecord.HasErrors())
                        {
                            foreach (String error in integrationRecord.Errors)
                            {
                                LogError(error);
                            }
                            success = false;
                        }
                    }
                }
                catch (P4API.Exceptions.RunException e)
                {
                    LogError("An error has occurred trying to integrate.");
                    LogError(e.Message);
                    RevertOnError();
                    return false;
                }
            }
            else if (m_Sources.Count > 0 && m_Destinations.Count > 0)
            {
                try
                {
                    String source = GetLabelledFileSpec(m_Sources[0]);
                    String destination = GetLabelledFileSpec(m_Destinations[0]);
                    integrationRecord = m_P4.Run("integrate", "-c", m_Changelist.Number.ToString(), "-d", "-i", source, destination);
                    // Warnings are only logged and do not affect success.
                    if (integrationRecord.HasWarnings())
                    {
                        foreach (String warning in integrationRecord.Warnings)
                        {
                            LogWarning(warning);
                        }
                    }
                    if (integrationRecord.HasErrors())
                    {
                        foreach (String error in integrationRecord.Errors)
                        {
                            LogError(error);
                        }
                        success = false;
                    }
                }
                catch (P4API.Exceptions.RunException e)
                {
                    LogError("An error has occurred trying to integrate.");
                    LogError(e.Message);
                    RevertOnError();
                    return false;
                }
            }

            // Setup the header of the report to report on later.
            m_Report.BranchName = m_Branch;
            // Report header values come from the P4 connection settings.
            m_Report.Port = m_P4.Port;
            m_Report.User = m_P4.User;
            m_Report.Workspace = m_P4.Client;
            // Local date and time, formatted by the current culture.
            m_Report.Time = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            m_Report.LastChangelist = this.m_LastChangelist;

            // We run the equivalent of a resolve, which resolves the integration between
            // and source and target, setting our resolution status accordingly.
            try
            {
                // We use -am here to resolve, meaning regardless
                // of having conflicts or not, we want to resolve and move on.
                // (Since we're not doing this manually, we don't want to be stopped 
                // in our tracks when a conflict is encountered.)
                String resolveFlag;
                switch (this.ResolveMode)
                {
                    case ResolveType.AUTO_RESOLVE:
                        resolveFlag = "-am";
                        break;
                    case ResolveType.THEIRS_RESOLVE:
                        resolveFlag = "-at";
                        break;
                    case ResolveType.YOURS_RESOLVE:
                        resolveFlag = "-ay";
                        break;
                    case ResolveType.SAFE_RESOLVE:
                    default:
                        resolveFlag = "-as";
                        break;
                }
                
                // Rebuilt on each call. Every destination is resolved with the same flag and its
                // records are appended.
                m_Report.ResolveRecords = new List<ResolveRecord>();
                foreach (String destination in m_Destinations)
                {
                    P4RecordSet resolveRecordSet = m_P4.Run("resolve", resolveFlag, destination);
                    List<ResolveRecord> resolveRecords;
                    // Any resolve output that cannot be parsed aborts the whole report and
                    // reverts.
                    if (!ParseResolveRecordSet(resolveRecordSet, out resolveRecords))
                    {
                        LogError("Unable to parse resolve records.");
                        RevertOnError();
                        return false;
                    }
                    m_Report.ResolveRecords.AddRange(resolveRecords);
                }

                // Changelist records are derived from resolve records, and bug records from
                // changelist records, so these steps must run in this order.
                if (!ParseChangelists(m_Report.ResolveRecords))
                {
                    LogError("Unable to parse changelist records.");
                    RevertOnError();
                    return false;
                }

                if (!ParseBugFixes(m_Report.ChangelistRecords))
                {
                    LogError("Unable to parse bug fix records.");
                    RevertOnError();
                    return false;
                }
            }
            catch (P4API.Exceptions.RunException e)
            {
                LogError("An error has occurred trying to integrate.");
                LogError(e.Message);
                RevertOnError();
                return false;
            }

            // Attempt to submit here.
            if (Submit)
            {
                // Submit is attempted only after all report records are built, so a failed submit
                // still returns a report.
                try
                {
                    P4UnParsedRecordSet submitRecordSet = m_Changelist.Submit();
                    if (submitRecordSet.Errors.Length > 0)
                    {
                        SubmitSuccess = false;
                        foreach (String error in submitRecordSet.Errors)
                        {
                            LogError(error);
                            m_SubmissionErrors.Add(error);
                        }
                        // On failure the changelist is reverted and deleted only when Revert is
                        // set; otherwise it stays pending.
                        if (Revert)
                        {
                            m_Changelist.Revert();
                            m_Changelist.Delete();
                        }
                    }
                    else
                    {
                        SubmitSuccess = true;
                    }
                }
                catch (P4API.Exceptions.RunUnParsedException e)
                {
                    SubmitSuccess = false;
                    LogError("An error has occurred trying to submit the integration in Changelist " + m_Changelist.Number + ".  The changelist will be reverted.");
                    LogError(e.Message);
                    // The exception message is split per line so PrintReport lists each error
                    // separately.
                    String[] errorMessages = e.Message.Split('\n');
                    foreach (String errorMessage in errorMessages)
                    {
                        m_SubmissionErrors.Add(errorMessage);
                    }
                    if (Revert)
                    {
                        m_Changelist.Revert();
                        m_Changelist.Delete();
                    }
                }

                // Find the diffs using p4 diff2 to find the remainder differences.
                if (m_Branch != null && m_Destinations.Count > 0)
                {
                    foreach (String destination in m_Destinations)
                    {
                        String fileSpec = GetLabelledFileSpec(destination);

                        // -q limits output to files that differ, so each record is a pair still
                        // out of step.
                        P4RecordSet diffRecordSet = m_P4.Run("diff2", "-q", "-t", "-b", m_Branch, fileSpec);
                        List<DiffRecord> diffRecords = new List<DiffRecord>();
                        ParseDiffRecords(diffRecordSet, out diffRecords);
                        m_Report.DiffRecords.AddRange(diffRecords);
                    }
                }
                else if (m_Sources.Count > 0 && m_Destinations.Count > 0)
                {
                    // The source is compared at its head revision against the destination, without
                    // the label.
                    P4RecordSet diffRecordSet = m_P4.Run("diff2", "-q", "-t", (m_Sources[0] + "#head"), m_Destinations[0]);
                    List<DiffRecord> diffRecords = new List<DiffRecord>();
                    ParseDiffRecords(diffRecordSet, out diffRecords);
                    m_Report.DiffRecords.AddRange(diffRecords);
                }
            }
            else if (Revert)
            {
                m_Changelist.Revert();
                m_Changelist.Delete();
            }

            // report is assigned only on this path; every early return leaves it null.
            report = m_Report;
            return success;
        }

        /// <summary>
        /// Revert and delete the pending changelist when an error stops the integration.
        /// </summary>
        private void RevertOnError()
        {
            // Call only after m_Changelist exists. With Revert false, the pending changelist and
            // its opened files are left in place.
            if (Revert)
            {
                m_Changelist.Revert();
                m_Changelist.Delete();
            }
        }

        /// <summary>
        /// Transform the filespec for file@label from a filespec if a label is currently loaded.
        /// </summary>
        /// <param name="inputFile">The input filespec to transform with labels.</param>
        private String GetLabelledFileSpec(String inputFile)
        {
            String fileSpec = inputFile;
            if (m_Label != null)
                fileSpec += "@" + m_Label;
            return fileSpec;
        }

        /// <summary>
        /// Get the conflict count for the generated report.
        /// </summary>
        public int GetConflictCount()
        {
            int conflictCount = 0;
            // Requires Generate to have filled ResolveRecords. Counts files with at least one
            // conflicting chunk.
            foreach (ResolveRecord record in m_Report.ResolveRecords)
            {
                if (record.HasConflicts)
                    ++conflictCount;
            }
            return conflictCount;
        }

        /// <summary>
        /// Print the simple summarized report.
        /// </summary>
        /// <param name="printConflictList">Flag denoting whether or not to print the conflict list.</param>
        public void PrintReport(bool printConflictList)
        {
            int conflictCount = GetConflictCount();
            int resolveCount = m_Report.ResolveRecords.Count;
            LogMessage("Summary:");
            LogMessage("Integrated from " + m_OriginalDestination + " using branch specification " + m_Branch);
            LogMessage("Number of Conflicts: " + conflictCount);
            LogMessage("Total Files: " + resolveCount);

            if (printConflictList && conflictCount > 0)
            {
                LogMessage("Conflicted Files: ");
                foreach (ResolveRecord record in m_Report.ResolveRecords)
                {
                    if (record.HasConflicts)
                    {
                        LogMessage("\t" + record.TargetFilename + " (" + record.Changes.Conflict + ")");
                    }
                }
            }

            if (Submit)
            {
                // An empty resolve list means nothing was integrated, so the submit and diff
                // summary is skipped.
                if (resolveCount == 0)
                {
                    LogMessage("No files were submitted.  There were no changes.");
                    return;
                }
                else if (SubmitSuccess)
                {
                    LogMessage("Changelist " + m_Changelist.Number + " was submitted.");
                }
                else
                {
                    LogMessage("No changelist was submitted due to errors:");
                    foreach (String error in m_SubmissionErrors)
                    {
                        LogMessage("\t" + error);
                    }
                }

                LogMessage("Remaining Differences Between Branches: " + m_Report.DiffRecords.Count);
                // At most five diff pairs are printed.
                Int32 index = 0, maxDisplayIter = 5;
                foreach (DiffRecord diffRecord in m_Report.DiffRecords)
                {
                    LogMessage(diffRecord.SourceFile + " ... " + diffRecord.DestFile);
                    index++;
                    if (index >= maxDisplayIter)
                        break;
                }
                // index reaches 5 only with five or more records, so exactly five records also
                // prints the truncation note.
                if (index == maxDisplayIter)
                    LogMessage("List has been truncated.  See the diff report for a complete list.");
            }
        }

        /// <summary>
        /// Helper function to determine if a source file was integrated by
        /// cross referencing the list of resolve records.
        /// </summary>
        private bool IsIntegrated(String filePath, List<ResolveRecord> resolveRecords)
        {
            bool isIntegrated = false;
            foreach (ResolveRecord record in resolveRecords)
            {
                // Exact, case-sensitive match against resolve source paths. A file in a change
                // counts as integrated only if it appears as a resolve source.
                if (String.Compare(record.SourceFilename, filePath) == 0)
                {
                    isIntegrated = true;
                    break;
                }
            }
            return isIntegrated;
        }

        /// <summary>
        /// Helper function to parse a resolve record set into a list of resolve records.
        /// </summary>
        private bool ParseResolveRecordSet(P4RecordSet recordSet, out List<ResolveRecord> resolveRecords)
        {
            // Our regular expression for the suffix to the changes record after a resolve.
            Regex resolveRegex = new Regex("[Diff chunks:|Non-text diff:] ([0-9]+) yours \\+ ([0-9]+) theirs \\+ ([0-9]+) both \\+ ([0-9]+) conflicting", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            
            // Resolve output is read as three messages per file: the merging line, the diff-chunk
            // counts and a third line. The message count must be a multiple of three.
            resolveRecords = new List<ResolveRecord>();
            Int32 messagesLength = recordSet.Messages.Length;
            for (Int32 i = 0; i < messagesLength; i += 3)
            {
                // We're going to parse this for the filenames.  It's similar to the process
                // we went through to parse the post P4 integration branch mapping
                // file specification.
                String messagePart1 = recordSet.Messages[i];
                String messagePart2 = recordSet.Messages[i + 1];
                String mappingText = recordSet.Messages[i + 2];

                // A line like "target - merging //depot/a.c#3,#5" splits into "target" and
                // "//depot/a.c#3,#5".
                String[] split = messagePart1.Split(new String[] { " - merging ", " - vs" }, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length != 2)
                {
                    LogError("Unexpected line encountered while parsing: " + messagePart1 + ".");
                    return false;
                }

                String targetFile = split[0];
                // Splitting on "#" gives "//depot/a.c", "3," and "5". The comma is removed from
                // the start revision, and a single-revision line leaves targetRevision null.
                String[] sourceTargetSplit = split[1].Split(new String[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
                String sourceFile = sourceTargetSplit[0].Trim();
                String sourceRevision = sourceTargetSplit[1];
                sourceRevision = sourceRevision.Replace(",", "");
                String targetRevision = null;
                if (sourceTargetSplit.Length > 2)
                {
                    targetRevision = sourceTargetSplit[2];
                }

                // Get the resolve results: right now we're only going to support a basic message
                // parsing function via the regular expression we've set up.
                if (!messagePart2.Contains("Diff chunks: ") && !messagePart2.Contains("Non-text diff: "))
                {
                    LogError("Unable to diff status from parse record set: " + messagePart2);
                    return false;
                }

                // Groups 1 to 4 are the yours, theirs, both and conflicting counts. For example,
                // "Diff chunks: 2 yours + 1 theirs + 0 both + 1 conflicting" gives Conflict 1 and
                // HAS_CONFLICTS.
                Match match = resolveRegex.Match(messagePart2);
                if (match.Groups.Count != 5)
                {
                    LogError("Matching string \"" + messagePart2 + "\" did not accumulate the expected number matches to determine the amount of the types of changes.");
                    return false;
                }

                // Generate our resolve record and insert it into our set for the report.
                ResolveRecord resolveRecord = new ResolveRecord(targetFile, sourceFile);
                resolveRecord.Changes.Yours = Convert.ToInt32(match.Groups[1].Value);
                resolveRecord.Changes.Theirs = Convert.ToInt32(match.Groups[2].Value);
                resolveRecord.Changes.Both = Convert.ToInt32(match.Groups[3].Value);
                resolveRecord.Changes.Conflict = Convert.ToInt32(match.Groups[4].Value);
                resolveRecord.StartRevision = Convert.ToInt32(sourceRevision);
                // Convert.ToInt32(null) returns 0, so EndRevision 0 marks a merge that named a
                // single revision.
                resolveRecord.EndRevision = Convert.ToInt32(targetRevision);

                // Setup our conflict state accordingly.
                if (resolveRecord.HasConflicts)
                    resolveRecord.ResolveStatus = ResolveResult.HAS_CONFLICTS;
                else
                    resolveRecord.ResolveStatus = ResolveResult.RESOLVED;

                P4RecordSet changesRecord;
                // A range lists every change from start to end revision; a single revision asks
                // for one change.
                if (resolveRecord.EndRevision != 0)
                {
                    changesRecord = m_P4.Run("changes", new String[]{resolveRecord.SourceFilename + "#" + 
                                                                        resolveRecord.StartRevision + ",#" + 
                                                                        resolveRecord.EndRevision});
                }
                else
                {
                    changesRecord = m_P4.Run("changes", "-m 1", resolveRecord.SourceFilename + "#" + resolveRecord.StartRevision);
                }
                
                // Add the changelists which attribute to the difference of the target file resolution.
                foreach (P4Record record in changesRecord)
                {
                    // Each change becomes one entry in Changelists, in the order p4 returns them.
                    String changelist = record.Fields["change"];
                    Int32 changelistNumber = Convert.ToInt32(changelist);
                    resolveRecord.Changelists.Add(changelistNumber);
                }

                resolveRecords.Add(resolveRecord);
            }
            return true;
        }

        /// <summary>
        /// Helper function to parse changelists for a report and
        /// permit us to run another query on whether or not these changelists
        /// have been integrated as well (hence the list of resolve records here).
        /// </summary>
        private bool ParseChangelists(List<ResolveRecord> resolveRecords)
        {
            // 
            // Dictionary so we'll have no duplicates.  It'd be interesting to see if this
            // is actually the case after the resolve or if we'll need to eliminate
            // duplicates post resolve on the change list itself.
            //
            Dictionary<Int32, ChangelistRecord> changelistRecords = new Dictionary<Int32, ChangelistRecord>();

            // Changelist record integration.
            foreach (ResolveRecord resolveRecord in resolveRecords)
            {
                // Builds "file#start,end", using start twice when there was only one revision,
                // e.g. "//depot/a.c#3,5".
                String revisionRecord = resolveRecord.SourceFilename + "#" + resolveRecord.StartRevision;
                if (resolveRecord.EndRevision == 0)
                {
                    revisionRecord += "," + resolveRecord.StartRevision;
                }
                else if (resolveRecord.EndRevision != 0)
                {
                    revisionRecord += "," + resolveRecord.EndRevision;
                }

                // -l returns full descriptions, which ParseBugFixes searches for bug numbers.
                P4RecordSet changelistLongRecordSet = m_P4.Run("changes", "-l", revisionRecord);
                foreach (P4Record changelistLongRecord in changelistLongRecordSet.Records)
                {
                    Int32 changelistNumber = Convert.ToInt32(changelistLongRecord.Fields["change"]);
                    String user = changelistLongRecord.Fields["user"];
                    String changelistText = changelistLongRecord.Fields["desc"];

                    // A change shared by several resolved files is described and reported once.
                    // Report order follows first appearance.
                    if (!changelistRecords.ContainsKey(changelistNumber))
                    {
                        ChangelistRecord changelistRecord = new ChangelistRecord(changelistNumber, user, changelistText);

                        // We run describe -s (shortened file list version) for each of the changelists 
                        // which are related to the modifications in this resolve record.
                        P4RecordSet describeRecordSet = m_P4.Run("describe", "-s", changelistNumber.ToString());
                        foreach (P4Record describeRecord in describeRecordSet)
                        {
                            String[] files = describeRecord.ArrayFields["depotFile"];
                            String[] revs = describeRecord.ArrayFields["rev"];
                            String[] actions = describeRecord.ArrayFields["action"];

                            // Array for the files here.
                            for (Int32 i = 0; i < files.Length; ++i)
                            {
                                // Each file in the change is marked as integrated or not, so the
                                // report shows which parts of a change came across.
                                Boolean isIntegrated = IsIntegrated(files[i], resolveRecords);
                                String action = actions[i];
                                FileRecord fileRecord = new FileRecord(files[i], Convert.ToInt32(revs[i]), isIntegrated, action);
                                changelistRecord.Files.Add(fileRecord);
                            }
                        }

                        changelistRecords.Add(changelistNumber, changelistRecord);
                        m_Report.ChangelistRecords.Add(changelistRecord);
                    }
                }
            }
            // Always true; failures surface as exceptions from the p4 calls.
            return true;
        }

        /// <summary>
        /// Parse a list of changelist records and cross reference them with the comments to see if
        /// they attribute to the same bug fix record.
        /// </summary>
        private Boolean ParseBugFixes(List<ChangelistRecord> changelistRecords)
        {
            for (Int32 i = 0; i < changelistRecords.Count; ++i)
            {
                ChangelistRecord changelistRecord = changelistRecords[i];
                
                // Only the first match counts. Accepted forms include "B*123", "B* 123",
                // "bugstar:123", "bug 123" and "bug123", case-sensitive. With no match, group 2 is
                // empty, TryParse rejects it and the change is skipped.
                Match bugNumberSearch = Regex.Match(changelistRecord.Description, "(B\\*|B\\* |bugstar:|bug |bug)(\\d+)");
                Int32 bugNumber;
                if (bugNumberSearch.Groups.Count == 3
                    && Int32.TryParse(bugNumberSearch.Groups[2].Value, out bugNumber))
                {
                    changelistRecord.BugNumber = bugNumberSearch.Groups[2].Value;

                    // Add this changelist to the bug fix record if the bug number exists
                    // already in the bug fix record list.
                    Boolean bugNumberAdded = false;
                    // A linear search keeps one BugRecord per bug number, gathering all of its
                    // changes.
                    foreach (BugRecord bugRecord in m_Report.BugRecords)
                    {
                        if (bugRecord.BugNumber == bugNumber)
                        {
                            bugRecord.ChangelistNumbers.Add(changelistRecord.ChangelistNumber);
                            bugNumberAdded = true;
                            break;
                        }
                    }

                    if (!bugNumberAdded)
                    {
                        BugRecord bugRecord = new BugRecord(bugNumber);
                        bugRecord.ChangelistNumbers.Add(changelistRecord.ChangelistNumber);
                        m_Report.BugRecords.Add(bugRecord);
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Simple helper function to extract diff records from P4 diff2 command.
        /// </summary>
        public bool ParseDiffRecords(P4RecordSet recordSet, out List<DiffRecord> diffRecords)
        {
            diffRecords = new List<DiffRecord>();
            foreach (P4Record record in recordSet)
            {
                // Pairs the file on one side of the comparison with its counterpart on the other.
                DiffRecord diffRecord = new DiffRecord(record.Fields["depotFile"], record.Fields["depotFile2"]);
                diffRecords.Add(diffRecord);
            }
            return true;
        }

        /// <summary>
        /// Output a message to cruisecontrol output.
        /// </summary>
        public void LogMessage(String output)
        {
            // Only informational messages get the prefix. Errors and warnings print the same way
            // in both modes.
            if (CruiseControlFormatted)
            {
                Console.WriteLine("INFO_MSG: " + output);
            }
            else
            {
                Console.WriteLine(output);
            }
        }

        /// <summary>
        /// Output a message to cruisecontrol output.
        /// </summary>
        public void LogError(String output)
        {
            Console.WriteLine("Error: " + output);
        }

        /// <summary>
        /// Output a message to cruisecontrol output.
        /// </summary>
        public void LogWarning(String output)
        {
            Console.WriteLine("Warning: " + output);
        }
    }
}
