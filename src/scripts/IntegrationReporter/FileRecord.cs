using System;
using System.Xml.Serialization;

namespace IntegrationReporter
{
    /// <summary>
    /// Class denoting a file revision of a changelist and whether it is part of the integration.
    /// </summary>
    public class FileRecord
    {
        /// <summary>
        /// The depot path of the file.
        /// </summary>
        [XmlAttribute]
        public String DepotFile;

        /// <summary>
        /// The revision of the file in the changelist.
        /// </summary>
        [XmlAttribute]
        public Int32 Revision;

        /// <summary>
        /// Flag denoting whether or not the file is a source of the integration.
        /// </summary>
        [XmlAttribute]
        public Boolean IsIntegrated;

        /// <summary>
        /// The Perforce action of the revision (add, edit, branch, integrate...).
        /// </summary>
        [XmlAttribute]
        public String Action;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public FileRecord()
        {
        }

        /// <summary>
        /// Constructor.  Sets all the data items.
        /// </summary>
        /// <param name="depotFile">The depot path of the file.</param>
        /// <param name="revision">The revision of the file.</param>
        /// <param name="isIntegrated">Whether or not the file is a source of the integration.</param>
        /// <param name="action">The Perforce action of the revision.</param>
        public FileRecord(String depotFile, Int32 revision, Boolean isIntegrated, String action)
        {
            DepotFile = depotFile;
            Revision = revision;
            IsIntegrated = isIntegrated;
            Action = action;
        }
    }
}
