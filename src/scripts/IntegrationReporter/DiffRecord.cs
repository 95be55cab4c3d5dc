using System;
using System.Xml.Serialization;

namespace IntegrationReporter
{
    /// <summary>
    /// Class denoting a source and destination file pair whose contents still differ.
    /// </summary>
    public class DiffRecord
    {
        /// <summary>
        /// The depot path of the source file.
        /// </summary>
        [XmlAttribute]
        public String SourceFile;

        /// <summary>
        /// The depot path of the destination file.
        /// </summary>
        [XmlAttribute]
        public String DestFile;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DiffRecord()
        {
        }

        /// <summary>
        /// Constructor.  Sets the source and destination files.
        /// </summary>
        /// <param name="sourceFile">The depot path of the source file.</param>
        /// <param name="destFile">The depot path of the destination file.</param>
        public DiffRecord(String sourceFile, String destFile)
        {
            SourceFile = sourceFile;
            DestFile = destFile;
        }
    }
}
