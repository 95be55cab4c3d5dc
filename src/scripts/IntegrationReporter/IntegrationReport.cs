/*
 * Holds the result types for an integration run: four enums that classify changes, resolve
 * outcomes and resolve modes, plus the report object that Main serializes with XmlSerializer into
 * the intermediate XML that the XSL stylesheets read. Fields marked XmlAttribute become attributes
 * of the root element, and each list becomes a child element holding its records.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using RSG.SourceControl.Perforce;

namespace IntegrationReporter
{
    [Serializable]
    public enum ChangeType
    {
        YOURS,
        THEIRS,
        BOTH,
        CONFLICT
    }

    [Serializable]
    public enum ResolveResult
    {
        UNKNOWN,
        RESOLVED,
        SKIPPED,
        HAS_CONFLICTS
    }

    /// <summary>
    /// The type of "resolve" to perform if the standard would merge has conflicts.  Manual "safe resolve" or "auto resolve".
    /// </summary>
    public enum ResolveType
    {
        /// <summary>
        /// Main sets exactly one of these from the saferesolve, autoresolve, accepttheirs or
        /// acceptyours flags, and sets none when no flag is given.
        /// </summary>
        SAFE_RESOLVE,
        AUTO_RESOLVE,
        THEIRS_RESOLVE,
        YOURS_RESOLVE
    }

    /// <summary>
    /// Basic xml data format for the output.
    /// </summary>
    [Serializable]
    public class IntegrationReport
    {
        [XmlAttribute]
        public string BranchName;
        
        [XmlAttribute]
        public string Workspace;

        [XmlAttribute]
        public string Port;

        [XmlAttribute]
        public string User;

        [XmlAttribute]
        public string Time;

        [XmlAttribute]
        public int LastChangelist;

        public List<ResolveRecord> ResolveRecords;

        public List<ChangelistRecord> ChangelistRecords;
        
        public List<BugRecord> BugRecords;
        
        public List<DiffRecord> DiffRecords;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. The lists start empty rather
        /// than null, so records can be added without null checks and an empty run still serializes
        /// to empty list elements.
        /// </summary>
        public IntegrationReport()
        {
            ResolveRecords = new List<ResolveRecord>();
            ChangelistRecords = new List<ChangelistRecord>();
            BugRecords = new List<BugRecord>();
            DiffRecords = new List<DiffRecord>();
        }
    }
}
