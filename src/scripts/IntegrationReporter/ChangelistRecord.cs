using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IntegrationReporter
{
    /// <summary>
    /// Class denoting a submitted changelist that is behind a resolved file,
    /// with the files it holds and the bug number found in its description.
    /// </summary>
    public class ChangelistRecord
    {
        /// <summary>
        /// The Perforce changelist number.
        /// </summary>
        [XmlAttribute]
        public Int32 ChangelistNumber;

        /// <summary>
        /// The user which submitted the changelist.
        /// </summary>
        [XmlAttribute]
        public String User;

        /// <summary>
        /// The description of the changelist.
        /// </summary>
        [XmlAttribute]
        public String Description;

        /// <summary>
        /// The bug number attributed to the changelist, null if none was found.
        /// </summary>
        [XmlAttribute]
        public String BugNumber;

        /// <summary>
        /// The files of the changelist.
        /// </summary>
        [XmlArrayItem("File")]
        public List<FileRecord> Files;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ChangelistRecord()
        {
            Files = new List<FileRecord>();
        }

        /// <summary>
        /// Constructor.  Sets the changelist number, user and description.
        /// </summary>
        /// <param name="number">The changelist number.</param>
        /// <param name="user">The user which submitted the changelist.</param>
        /// <param name="description">The description of the changelist.</param>
        public ChangelistRecord(Int32 number, String user, String description)
        {
            Files = new List<FileRecord>();
            ChangelistNumber = number;
            User = user;
            Description = description;
        }
    }
}
