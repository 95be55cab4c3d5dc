using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace IntegrationReporter
{
    /// <summary>
    /// Simple record storing information about a resolved file.
    /// </summary>
    [System.Serializable]
    public class ResolveRecord
    {
        /// <summary>
        /// The target filename/file spec of this resolve record,
        /// which can include wildcards.
        /// </summary>
        [XmlAttribute("TargetFile")]
        public String TargetFilename
        {
            get;
            set;
        }

        /// <summary>
        /// The source filename which is resolved to the target filename.
        /// This can be null in which case etheir a resolve is not needed or
        /// branching or integration has not been applied.
        /// </summary>
        [XmlAttribute("SourceFile")]
        public String SourceFilename
        {
            get;
            set;
        }

        /// <summary>
        /// The resolve status of the source to target,
        /// initially set to the uinknown state.
        /// </summary>
        [XmlAttribute("ResolveStatus")]
        public ResolveResult ResolveStatus
        {
            get;
            set;
        }

        /// <summary>
        /// A quick indicator on whether or not the source to target
        /// had conflicts after resolution.
        /// </summary>
        public bool HasConflicts 
        { 
            get 
            { 
                // Conflict is -1 until parsed, so an unparsed record never reports conflicts.
                return (this.Changes.Conflict > 0); 
            } 
        }

        /// <summary>
        /// The starting revision of the head of the changes for the source file.
        /// Set to -1 to indicate that it is unset (default).
        /// </summary>
        [XmlAttribute("StartRevision")]
        public Int32 StartRevision;

        /// <summary>
        /// The ending revision of the head of the changes for the source file.
        /// Set to -1 to indicate that it is unset (default).
        /// </summary>
        [XmlAttribute("EndRevision")]
        public Int32 EndRevision;

        /// <summary>
        /// A list of changelist numbers which caused the ResolveChanges object
        /// here to behave as it does after the resolve.
        /// </summary>
        [XmlArrayItem("Changelist")]
        public List<Int32> Changelists;

        /// <summary>
        /// A list of the changes made between resolving the source file
        /// to the target file.
        /// </summary>
        [XmlElement("ResolveChanges")]
        public ResolveChanges Changes;

        /// <summary>
        /// Default constructor which initializes all the values to a sentinal value.
        /// </summary>
        public ResolveRecord()
        {
            // Every constructor gives non-null Changes and Changelists, so HasConflicts and
            // appends need no null checks.
            TargetFilename = null;
            SourceFilename = null;
            ResolveStatus = ResolveResult.UNKNOWN;
            StartRevision = -1;
            // Integrator stores 0 here when resolve named a single revision, so 0 and -1 carry
            // different meanings.
            EndRevision = -1;
            Changes = new ResolveChanges();
            Changelists = new List<Int32>();
        }

        /// <summary>
        /// Constructor.  Set the target filename and let the rest of
        /// the class initialize to a sentinal value.
        /// </summary>
        /// <param name="targetFilename">The target filename (the "source from" filename).</param>
        public ResolveRecord(String targetFilename)
        {
            TargetFilename = targetFilename;
            SourceFilename = null;
            ResolveStatus = ResolveResult.UNKNOWN;
            StartRevision = -1;
            EndRevision = -1;
            Changes = new ResolveChanges();
            Changelists = new List<Int32>();
        }

        /// <summary>
        /// Constructor.  Set the target filename and source filename and
        /// let the rest of the class initialize to a sentinal value.
        /// </summary>
        /// <param name="targetFilename">The target filename (the "source from" filename).</param>
        /// <param name="sourceFilename">The source filename (the "target to" filename)</param>
        public ResolveRecord(String targetFilename, String sourceFilename)
        {
            TargetFilename = targetFilename;
            // IsIntegrated matches this exactly against depot paths from p4 describe, so it must
            // keep the depot path taken from the resolve output.
            SourceFilename = sourceFilename;
            ResolveStatus = ResolveResult.UNKNOWN;
            StartRevision = -1;
            EndRevision = -1;
            Changes = new ResolveChanges();
            Changelists = new List<Int32>();
        }
    }
}
