/*
 * XmlSerializer model of the Standard Business Document header: sender, receiver, document
 * identification and business scopes, all in the SBDH namespace.
 */
using System.Xml.Serialization;

namespace GarlaVia.Object_Classes
{
    /// <summary>
    /// The SBD envelope. Only the header is serialized; SBDHandler appends the payload as the last
    /// child node, and LoadDocument reads it back from there.
    /// </summary>
    [XmlRoot(Namespace = Namespace)]
    public class StandardBusinessDocument
    {
        public const string Namespace = "http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader";

        /// <summary>
        /// Serialized as StandardBusinessDocumentHeader; the nested type's own XmlRoot has no
        /// effect when the type is used as a property.
        /// </summary>
        [XmlElement("StandardBusinessDocumentHeader")]
        public StandardBusinessDocumentHeader SBDH { get; set; }

        [XmlIgnore]
        public string payload { get; set; }

        [XmlRoot(Namespace = StandardBusinessDocument.Namespace)]
        public class StandardBusinessDocumentHeader
        {
            public string HeaderVersion { get; set; }
            public Sender Sender { get; set; }
            public Receiver Receiver { get; set; }
            public DocumentIdentification DocumentIdentification { get; set; }
            public BusinessScope BusinessScope { get; set; }
        }

        public class Identifier
        {
            /// <summary>
            /// Together with IdentifierValue this gives &lt;Identifier
            /// Authority="..."&gt;value&lt;/Identifier&gt;.
            /// </summary>
            [XmlAttribute]
            public string Authority { get; set; }

            [XmlText]
            public string IdentifierValue { get; set; }
        }

        public class Sender
        {
            public Identifier Identifier { get; set; }
        }

        public class Receiver
        {
            public Identifier Identifier { get; set; }
        }

        public class DocumentIdentification
        {
            public string Standard { get; set; }
            public string TypeVersion { get; set; }
            public string InstanceIdentifier { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// Kept as a string, so its format is whatever the caller sets.
            /// </summary>
            public string CreationDateAndTime { get; set; }
        }

        public class BusinessScope
        {
            /// <summary>
            /// Each Scope is written as its own Scope element under BusinessScope, with no array
            /// wrapper.
            /// </summary>
            [XmlElement("Scope")]
            public Scope[] Scope { get; set; }
        }

        public class Scope
        {
            public string Type { get; set; }
            public string InstanceIdentifier { get; set; }
            public string Identifier { get; set; }

            /// <summary>
            /// The parameter order is type, identifier, instanceIdentifier, unlike the property
            /// order, so check the argument order at call sites.
            /// </summary>
            public void setScope(string type, string identifier, string instanceIdentifier)
            {
                Type = type;
                Identifier = identifier;
                InstanceIdentifier = instanceIdentifier;
            }
        }
    }
}
