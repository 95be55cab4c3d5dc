using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace IntegrationReporter
{
    /// <summary>
    /// Class to record the resolve changes from a resolve records.
    /// </summary>
    public class ResolveChanges : IXmlSerializable
    {
        /// <summary>
        /// Count of chunks from the target side ("yours"), or -1 when unset.
        /// </summary>
        [XmlAttribute]
        public Int32 Yours;

        [XmlAttribute]
        public Int32 Theirs;

        [XmlAttribute]
        public Int32 Both;

        [XmlAttribute]
        public Int32 Conflict;

        /// <summary>
        /// Constructor, defaults to -1 (unset) for all values, otherwise they are set.
        /// </summary>
        public ResolveChanges()
        {
            // -1 means unset. WriteXml writes nothing unless all four are set.
            Yours = -1;
            Theirs = -1;
            Both = -1;
            Conflict = -1;
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Xml reader function to generate a ResolveChange object from an
        /// XmlReader.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Only Yours is checked. When it is present the other three must be too, since
            // XmlConvert.ToInt32 throws on a missing attribute.
            if (reader.GetAttribute("Yours") != null)
            {
                this.Yours = XmlConvert.ToInt32(reader.GetAttribute("Yours"));
                this.Theirs = XmlConvert.ToInt32(reader.GetAttribute("Theirs"));
                this.Both = XmlConvert.ToInt32(reader.GetAttribute("Both"));
                this.Conflict = XmlConvert.ToInt32(reader.GetAttribute("Conflict"));
            }
            // Skip moves past the whole element so the caller resumes at the next node.
            reader.Skip();
        }

        /// <summary>
        /// Xml writer function to output the values of this object
        /// to the XmlWriter.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // All or nothing: a partly set object writes no attributes, and ReadXml then leaves
            // all four at -1.
            if (this.Yours != -1 && this.Theirs != -1 && this.Both != -1 && this.Conflict != -1)
            {
                writer.WriteAttributeString("Yours", this.Yours.ToString());
                writer.WriteAttributeString("Theirs", this.Theirs.ToString());
                writer.WriteAttributeString("Both", this.Both.ToString());
                writer.WriteAttributeString("Conflict", this.Conflict.ToString());
            }
        }
    }
}
