using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace IntegrationReporter
{
    /// <summary>
    /// Class denoting a record of a bug fix with a list of changelists that are
    ///ATTRIBUTED to being bug fixes.  No attempt to verify that the bug fix is
    /// complete via bug data however.
    /// </summary>
    public class BugRecord
    {
        /// <summary>
        /// The number from BugStar denoting this bug number.
        /// </summary>
        [XmlAttribute]
        public Int32 BugNumber;

        /// <summary>
        /// The list of changelists which are attributed to being bug fixes for the bug number.
        /// </summary>
        [XmlArrayItem("Changelist")]
        public List<Int32> ChangelistNumbers;

        /// <summary>
        /// The user which is submitting the bug fixes.
        /// </summary>
        [XmlAttribute]
        public String User;

        /// <summary>
        /// The description for this fix (comment).
        /// </summary>
        [XmlAttribute]
        public String Description;

        /// <summary>
        /// Default constructor.  Sets the bug number to sentinal.
        /// </summary>
        public BugRecord()
        {
            ChangelistNumbers = new List<Int32>();
            // -1 marks a record with no bug number yet, such as one built by the XML serializer.
            // ParseBugFixes always uses the Int32 constructor, so the records it builds carry a
            // parsed number.
            BugNumber = -1;
        }

        /// <summary>
        /// Constructor.  Sets the bug number and resets the other data items to defaults.
        /// </summary>
        /// <param name="bugNumber">The bug number to set this bug record to.</param>
        public BugRecord(Int32 bugNumber)
        {
            // The list starts empty. ParseBugFixes appends each changelist whose description names
            // this bug number.
            ChangelistNumbers = new List<Int32>();
            BugNumber = bugNumber;
        }
    }
}
