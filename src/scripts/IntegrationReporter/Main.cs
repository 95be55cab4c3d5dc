/*
 * Command-line entry point that parses named arguments, validates them and configures an
 * Integrator. It then runs Generate to build an IntegrationReport, saves that report as the
 * intermediate XML file and renders the file through every .xsl stylesheet in the XSL directory
 * into HTML pages. The steps must run in this order, because Transform reads the intermediate file
 * back from disk. The exit code is -1 on any validation, generation, save or transform failure,
 * and also for a failed submit or, when not submitting, for leftover conflicts; otherwise it is 0.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Xsl;

using RSG.Base;

namespace IntegrationReporter
{
    class Program
    {
        /// <summary>
        /// These names are the keys looked up in parser.Parameters, and some of them also appear in
        /// the error text.
        /// </summary>
        private static String m_BranchArgument = "branch";

        private static String m_SourceArgument = "source";

        private static String m_DestinationArgument = "destination";

        private static String m_XslDirectoryArgument = "xslpath";

        private static String m_IntermediateFileArgument = "intermediatefile";

        private static String m_OutputPathArgument = "outputpath";

        private static String m_CruiseControlArgument = "cc";

        private static String m_SubmitArgument = "submit";

        private static String m_LabelArgument = "label";

        private static String m_NoRevertArgument = "norevert";
        
        private static String m_SafeResolveArgument = "saferesolve";

        private static String m_AutoResolveArgument = "autoresolve";

        private static String m_AcceptTheirsArgument = "accepttheirs";

        private static String m_AcceptYoursArgument = "acceptyours";

        private static String m_ReverseArgument = "reverse";

        private static String m_HelpArgument = "help";

        private static String m_DescriptionArgument = "description";

        static int Main(string[] args)
        {
            CommandLineParser parser = new CommandLineParser(args);
            String branch = parser.Parameters[m_BranchArgument];
            String source = parser.Parameters[m_SourceArgument];
            String destination = parser.Parameters[m_DestinationArgument];
            String description = parser.Parameters[m_DescriptionArgument];
            String xslPath = parser.Parameters[m_XslDirectoryArgument];
            String intermediateFile = parser.Parameters[m_IntermediateFileArgument];
            String outputPath = parser.Parameters[m_OutputPathArgument];
            // Convert.ToBoolean turns a null string into false, so an absent flag reads as off if
            // the parser returns null for it. Any value other than true or false, in any case,
            // throws FormatException before validation runs.
            bool submit = Convert.ToBoolean(parser.Parameters[m_SubmitArgument]);
            bool reverseBranch = Convert.ToBoolean(parser.Parameters[m_ReverseArgument]);
            bool ccFormatted = Convert.ToBoolean(parser.Parameters[m_CruiseControlArgument]);
            bool help = Convert.ToBoolean(parser.Parameters[m_HelpArgument]);
            // The flag is inverted, so reverting is on unless -norevert is given.
            bool revert = !Convert.ToBoolean(parser.Parameters[m_NoRevertArgument]);
            String label = parser.Parameters[m_LabelArgument];
            bool safeResolve = Convert.ToBoolean(parser.Parameters[m_SafeResolveArgument]);
            bool autoResolve = Convert.ToBoolean(parser.Parameters[m_AutoResolveArgument]);
            bool acceptYours = Convert.ToBoolean(parser.Parameters[m_AcceptYoursArgument]);
            bool acceptTheirs = Convert.ToBoolean(parser.Parameters[m_AcceptTheirsArgument]);

            // Check validity of arguments.
            bool success = true;

            // Require a branch spec to query for source/destination paths.
            if (String.IsNullOrWhiteSpace(branch) && String.IsNullOrWhiteSpace(source))
            {
                LogError("No branch or source arguments were found.  Specify a Perforce branch specification (-branch) or a source file location (-source).");
                success = false;
            }

            // The source directory is only checked when a source was given.
            if (!String.IsNullOrWhiteSpace(source) && !Directory.Exists(source))
            {
                LogError("The source directory " + source + " does not exist.");
                success = false;
            }

            // Require a destination directory.
            if (String.IsNullOrWhiteSpace(destination))
            {
                LogError("Null or empty " + m_DestinationArgument + " argument was provided.  Specify a directory to integrate from.");
                success = false;
            }

            // Directory.Exists returns false for null or empty paths, so a missing destination
            // logs both this error and the one above.
            if (!Directory.Exists(destination))
            {
                LogError("The destination directory " + destination + " does not exist.");
                success = false;
            }

            // Require an XSL path.
            if (String.IsNullOrWhiteSpace(xslPath))
            {
                LogError("Null or empty " + m_XslDirectoryArgument + " argument was provided.  Specify a directory containing the XSL and CCS documents for generating reports.");
                success = false;
            }

            // As with the destination, a missing xslpath logs two errors.
            if (!Directory.Exists(xslPath))
            {
                LogError("The XSL directory " + xslPath + " does not exist.");
                success = false;
            }
            
            // Check that the output path was set.
            if (String.IsNullOrWhiteSpace(outputPath))
            {
                LogError("Null or empty " + m_OutputPathArgument + " argument was provided.  Specify an output HTML file path.");
                success = false;
            }            

            // Check our automatic resolve options.
            int count = 0;
            // These checks count how many resolve flags are set. For example, -autoresolve
            // together with -saferesolve gives a count of 2 and is rejected, while zero or one
            // passes.
            if (safeResolve)
            {
                count++;
            }
            if (autoResolve)
            {
                count++;
            }
            if (acceptYours)
            {
                count++;
            }
            if (acceptTheirs)
            {
                count++;
            }
            if (count > 1)
            {
                LogError("Multiple resolve types have been instantiated.  Please select only one (automatic, safe).");
                success = false;
            }

            // Every validation error has already been logged before this point, so one run reports
            // them all. The help flag prints usage and returns -1 even when all arguments are
            // valid.
            if (!success || help)
            {
                LogError("Usage: [-branch <branch_specification>|-source <source integration path>] " +
                    "-destination <target integration path> " +
                    "-xslpath <XSL directory> -intermediatefile <report XML file> -outputpath <output HTML directory> " +
                    "[-description <addition changelist description>] " +
                    "[-submit] " +
                    "[-label <name>] " +
                    "[-norevert] [-reverse] [-cc] " +
                    "[-autoresolve|-saferesolve|-accepttheirs|-acceptyours]");
                return (-1);
            }                        

            // Create our integrator.
            Integrator integrator = new Integrator(branch, source, destination, description, label);
            // Because the integrator object is exposed through main code, each property is set
            // before Generate runs.
            integrator.CruiseControlFormatted = ccFormatted;
            integrator.Submit = submit;
            integrator.ReverseBranchMapping = reverseBranch;
            integrator.Revert = revert;
            
            // Validation allows at most one resolve flag, so the order of this chain never decides
            // between flags. With no flag set, ResolveMode is left unassigned.
            if (autoResolve)
            {
                integrator.ResolveMode = ResolveType.AUTO_RESOLVE;
            }
            else if (safeResolve)
            {
                integrator.ResolveMode = ResolveType.SAFE_RESOLVE;
            }
            else if (acceptTheirs)
            {
                integrator.ResolveMode = ResolveType.THEIRS_RESOLVE;
            }
            else if (acceptYours)
            {
                integrator.ResolveMode = ResolveType.YOURS_RESOLVE;
            }            
            
            // Run the data acquisition
            IntegrationReport report;
            // Generate fills the report through its out parameter. On failure the program returns
            // before any file is written.
            if (!integrator.Generate(out report))
            {
                LogError("Unable to properly run the integrator.");
                return (-1);
            }

            // Save the raw report data.
            if (!Save(intermediateFile, report))
            {
                LogError("Unable to save integration report XML file.");
                return (-1);
            }

            // Re-transform for each XSL document.
            string[] files = Directory.GetFiles(xslPath, "*.xsl");
            foreach (string file in files)
            {
                String htmlPath = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(file));
                htmlPath += ".html";
                if (!Transform(file, intermediateFile, htmlPath))
                {
                    LogError("Unable to transform HTML from XSL document " + file + ".");
                    return (-1);
                }
            }

            // This runs only after every HTML page has been written successfully.
            integrator.PrintReport(true);
            
            // When submitting, success depends only on SubmitSuccess, and conflicts are not
            // counted.
            if (integrator.Submit)
            {
                // Ensure it actually worked.
                if (!integrator.SubmitSuccess)
                {
                    return -1;
                }

                return 0;
            }
            else
            {
                // Without a submit, any remaining conflict makes the run fail.
                if (integrator.GetConflictCount() > 0)
                {
                    return (-1);
                }

                return 0;
            }
        }

        /// <summary>
        /// Writes the report as XML to filePath and creates the parent directory first if needed.
        /// Any exception is logged by message and returns false, which makes Main exit with -1.
        /// </summary>
        private static bool Save(string filePath, IntegrationReport report)
        {
            try
            {
                String directory = Path.GetDirectoryName(filePath);
                // A bare file name gives an empty directory, meaning the current directory, so no
                // creation is attempted.
                if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The runtime type is used, so the root element and its members follow
                // IntegrationReport's XML attributes.
                XmlSerializer serializer = new XmlSerializer(report.GetType());
                StreamWriter writer = new StreamWriter(filePath);
                serializer.Serialize(writer, report);
                writer.Close();
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Renders xmlPath through one stylesheet into htmlPath. The stylesheet is loaded fresh on
        /// each call, and any load or transform exception is logged and returns false.
        /// </summary>
        private static bool Transform(string xslPath, string xmlPath, string htmlPath)
        {
            try
            {
                String directory = Path.GetDirectoryName(htmlPath);
                // Main has already required a non-blank outputPath, so the directory part of
                // htmlPath is never empty here.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                XslCompiledTransform xslTransform = new XslCompiledTransform();
                xslTransform.Load(xslPath);
                // This overload reads the XML from disk and writes the result straight to
                // htmlPath, replacing an existing file.
                xslTransform.Transform(xmlPath, htmlPath);
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Errors and the usage text go to standard output with an "Error: " prefix, not to
        /// standard error.
        /// </summary>
        private static void LogError(String output)
        {
            Console.WriteLine("Error: " + output);
        }
    }
}
