/*
 * Builds and parses Standard Business Documents, which are an XML envelope holding a header plus
 * one payload element. The Transaction constructor copies sender, receiver and document details
 * into string properties and then calls Initialize, which builds the header objects from those
 * properties; later property changes therefore do not reach the header. CreateSBD and
 * CreateSBDAsString serialize the header and append the parsed payload as the last child of the
 * root. The static LoadDocument reverses this, taking the root's first child as the header and its
 * last child as the payload.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.IdentityModel.Tokens;
using GarlaVia.Object_Classes;

namespace GarlaVia.Handler_Classes
{
    public class SBDHandler
    {
        public string SenderIdentifierValue { get; set; }
        public string ReceiverIdentifierValue { get; set; }
        public string DocumentIdentificationStandard {get; set;}
        public string DocumentIdentificationVersion { get; set; }
        public string DocumentIdentificationType { get; set; }
        public string DocumentIdentificationCreationDate { get; set; }
        public string BusinessScopeScope1Type { get; set; }
        public string BusinessScopeScope1InstanceIdentifier { get; set; }
        public string BusinessScopeScope2Type { get; set; }
        public string BusinessScopeScope2Identifier { get; set; }
        public string BusinessScopeScope2InstanceIdentifier { get; set; }
        public string BusinessScopeScope3Type { get; set; }
        public string BusinessScopeScope3Identifier { get; set; }
        public string BusinessScopeScope3InstanceIdentifier { get; set; }
        public string MessageUUID { get; set; }
        
        public StandardBusinessDocument StandardBusinessDocument { get; set; }


        /// <summary>
        /// This constructor leaves StandardBusinessDocument null, so it must be assigned before
        /// CreateSBD or CreateSBDAsString is called.
        /// </summary>
        public SBDHandler()
        {}

        public SBDHandler(Transaction input)
        {

            // TrackingInfo and DocumentInfo.Payload are also dereferenced below, so they must be
            // set too.
            if (input == null || input.Sender == null || input.Receiver == null || input.DocumentInfo == null)
            {
                throw new ArgumentNullException("Input or one of its properties is null");
            }

            this.StandardBusinessDocument = new StandardBusinessDocument();

            // Identifiers take the form scheme:key; for example, KeyType "CVR" and EAN "12345678"
            // give "0184:12345678".
            SenderIdentifierValue = TransformKeyType(input.Sender.KeyType) + ":" + input.Sender.EAN;
            ReceiverIdentifierValue = TransformKeyType(input.Receiver.KeyType) +":"+ input.Receiver.EAN;
            DocumentIdentificationStandard = input.DocumentInfo.Standard;
            DocumentIdentificationVersion = input.DocumentInfo.TypeVersion;
            DocumentIdentificationType = input.DocumentInfo.Root;
            // The creation time is local time with milliseconds and no time-zone offset.
            DocumentIdentificationCreationDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            BusinessScopeScope2InstanceIdentifier = input.DocumentInfo.Profile;
            // The version text is appended later in Initialize. Example: Namespace N and Root
            // Invoice give "N::Invoice##", and with default versions the final scope value is
            // "N::Invoice##OIOUBL-2.1::2.1".
            BusinessScopeScope1InstanceIdentifier = input.DocumentInfo.Namespace + "::" + input.DocumentInfo.Root +"##";
            // The curly single quotes ‘ and ’ are removed from the payload before it is stored and
            // later parsed.
            this.StandardBusinessDocument.payload = input.DocumentInfo.Payload.Replace("‘", "").Replace("’", "");
            BusinessScopeScope2Identifier = "oioubl-procid-ubl";
            BusinessScopeScope1Type = "DOCUMENTID";
            BusinessScopeScope2Type = "PROCESSID";
            BusinessScopeScope3Type = "COUNTRY_C1";
            BusinessScopeScope3InstanceIdentifier = input.Sender.CountryCode;

            // An empty RefID gives an empty InstanceIdentifier in the header.
            if(!input.TrackingInfo.RefID.IsNullOrEmpty())
            {
                MessageUUID = input.TrackingInfo.RefID;
            }
            else
            {
                MessageUUID = "";
            }
            
            // This call must come last, because Initialize copies the properties set above into
            // the header.
            Initialize();
        }

        /// <summary>
        /// Sender and receiver share the iso6523-actorid-upis authority. The three scopes are
        /// ordered document id, process id, country, and only the process scope gets an Identifier.
        /// </summary>
        private void Initialize()
        {
            StandardBusinessDocument.Identifier receiverIdentifier = new StandardBusinessDocument.Identifier
            {
                Authority = "iso6523-actorid-upis",
                IdentifierValue = ReceiverIdentifierValue
            };

            StandardBusinessDocument.Identifier senderIdentifier = new StandardBusinessDocument.Identifier
            {
                Authority = "iso6523-actorid-upis",
                IdentifierValue = SenderIdentifierValue
            };

            StandardBusinessDocument.Sender sender = new StandardBusinessDocument.Sender
            {
                Identifier = senderIdentifier
            };

            StandardBusinessDocument.Receiver receiver = new StandardBusinessDocument.Receiver
            {
                Identifier = receiverIdentifier
            };

            StandardBusinessDocument.DocumentIdentification documentIdentification = new StandardBusinessDocument.DocumentIdentification
            {
                Standard = DocumentIdentificationStandard,
                TypeVersion = DocumentIdentificationVersion,
                InstanceIdentifier = MessageUUID,
                Type = DocumentIdentificationType,
                CreationDateAndTime = DocumentIdentificationCreationDate
           };

            StandardBusinessDocument.Scope scope1 = new StandardBusinessDocument.Scope();
            // FetchVersionID parses the payload to find its version, and a payload it cannot parse
            // falls back to the default OIOUBL text.
            scope1.setScope(BusinessScopeScope1Type, null, BusinessScopeScope1InstanceIdentifier + FetchVersionID(StandardBusinessDocument.payload));

            StandardBusinessDocument.Scope scope2 = new StandardBusinessDocument.Scope();
            scope2.setScope(BusinessScopeScope2Type, BusinessScopeScope2Identifier, BusinessScopeScope2InstanceIdentifier);

            StandardBusinessDocument.Scope scope3 = new StandardBusinessDocument.Scope();
            scope3.setScope(BusinessScopeScope3Type, null, BusinessScopeScope3InstanceIdentifier);

            StandardBusinessDocument.Scope[] scopes = { scope1, scope2, scope3 };

            

            StandardBusinessDocument.BusinessScope businessScope = new StandardBusinessDocument.BusinessScope
            {
                Scope = scopes
            };

            

            StandardBusinessDocument.StandardBusinessDocumentHeader standardBusinessDocumentHeader = new StandardBusinessDocument.StandardBusinessDocumentHeader
            {
                HeaderVersion = "1.0",
                Sender = sender,
                Receiver = receiver,
                DocumentIdentification = documentIdentification,
                BusinessScope = businessScope
            };

            this.StandardBusinessDocument.SBDH = standardBusinessDocumentHeader;
        }

        /// <summary>
        /// Each call serializes and parses again and returns a new document.
        /// </summary>
        public XmlDocument CreateSBD()
        {
            return SerializeAndAppendPayload();
        }

        public string CreateSBDAsString()
        {
            XmlDocument xmlDoc = SerializeAndAppendPayload();

            return GetXMLAsString(xmlDoc);
        }

        /// <summary>
        /// GLN and EAN both map to 0088 and CVR maps to 0184; any other value is returned
        /// unchanged.
        /// </summary>
        public static string TransformKeyType(string keyType)
        {
            switch (keyType)
            {
                case "GLN":
                    return "0088";
                case "EAN":
                    return "0088";
                case "CVR":
                    return "0184";
                default:
                    return keyType;
            }
        }

        /// <summary>
        /// The header is serialized in the SBDH namespace. The payload string is then parsed into
        /// its own document and deep-imported, because XmlDocument will not append a node owned by
        /// another document. Appending places the payload after the header, which the last-child
        /// rule in LoadDocument relies on. Only payload parsing and appending are wrapped;
        /// serialization errors propagate as thrown.
        /// </summary>
        private XmlDocument SerializeAndAppendPayload()
        {
            var doc = new XmlDocument();

            string xml = NS_Utility.SerializeToXmlString(this.StandardBusinessDocument,"http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader");


            // Load the serialized XML into the XmlDocument
            doc.LoadXml(xml);

            try
            {
                XmlNode payloaddoc = GetElement(this.StandardBusinessDocument.payload);

                // Append the parsed payload to the main document
                XmlNode importedNode = doc.ImportNode(payloaddoc, true);
                doc.DocumentElement.AppendChild(importedNode);
                

                return doc;
            }
            catch (Exception e)
            {
                throw new Exception("Payload could not be added to SBD. Error message: " + e.Message);
            }
        }

       

    /// <summary>
    /// A nemkonto MessageHeader with a version attribute takes priority and gives "NKS::" plus that
    /// version. Otherwise the UBL CustomizationID and UBLVersionID are joined as
    /// CustomizationID::UBLVersionID, with OIOUBL-2.1 and 2.1 filling in whichever is missing.
    /// Example: a UBL payload with UBLVersionID 2.0 and no CustomizationID gives "OIOUBL-2.1::2.0".
    /// A null payload ends in an exception, and the payload is parsed once per lookup, up to three
    /// times.
    /// </summary>
    private static string FetchVersionID(string element)
        {
            if (element != null)
            {
                var namespaceUrl = "http://rep.oio.dk/oes.dk/nemkonto.ebms/xml/schemas/2006/05/01/";
                var scopeID = GetElementAttributeValue(element, "MessageHeader", namespaceUrl, "version");

                if (scopeID.IsNullOrEmpty())
                {
                    var UBLVersionIDnamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
                    var UBLVersionID = GetElementValue(element, "UBLVersionID",  UBLVersionIDnamespace);

                    if (UBLVersionID.IsNullOrEmpty())
                    {
                        UBLVersionID = "2.1";
                    }

                    var CustomizationIDnamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
                    var CustomizationID = GetElementValue(element, "CustomizationID", CustomizationIDnamespace);

                    if (CustomizationID.IsNullOrEmpty())
                    {
                        CustomizationID = "OIOUBL-2.1";
                    }

                    return (CustomizationID + "::" + UBLVersionID);
                }
                else
                {
                    return scopeID;
                }

                
            }else
            {
                throw new Exception(("Payload null" + element.ToString()));
            }
           
                
        }

        /// <summary>
        /// Returns the concatenated text of the first matching descendant anywhere in the document;
        /// a parse failure and a missing element both give null, which callers treat as absent.
        /// </summary>
        private static string GetElementValue(string xmlString, string elementName, string cbcNameSpace)
        {
            try
            {
                XDocument xmlDoc = XDocument.Parse(xmlString);
                XNamespace elementNamespace = cbcNameSpace;

                var element = xmlDoc.Descendants(elementNamespace + elementName).FirstOrDefault();

                if (element != null)
                {
                    return element.Value;
                }
                else
                {
                    return null;
                }

            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Like GetElementValue, malformed XML yields null instead of throwing, and a found element
        /// without the attribute also yields null.
        /// </summary>
        private static string GetElementAttributeValue(string xmlString, string elementName, string namespaceUrl, string attributeName)
        {
            try
            {
                // Parse the XML string
                XDocument xmlDoc = XDocument.Parse(xmlString);

                // The element is found by its namespace, whatever prefix or default declares it.
                XNamespace nx = XNamespace.Get(namespaceUrl);

                // Find the element with the specified name
                XElement element = xmlDoc.Descendants(nx + elementName).FirstOrDefault();

                // Check if the element is found
                if (element != null)
                {
                    // A nemkonto message has no customization ID, so it is "NKS", followed by the
                    // requested attribute's value, e.g. "NKS::2.0".
                    XAttribute attribute = element.Attribute(attributeName);

                    if(attribute != null)
                    {
                        return "NKS::" + attribute.Value;
                    }else
                    {
                        return null;
                    }
                    
                }

                // Element or attribute not found
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the string into a fresh document and returns its root; malformed XML throws
        /// XmlException to the caller.
        /// </summary>
        public static XmlElement GetElement(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }
     
        /// <summary>
        /// Writes the document through an XmlTextWriter with default settings, so no indentation is
        /// added.
        /// </summary>
        private string GetXMLAsString(XmlDocument myxml)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter tx = new XmlTextWriter(sw);
            myxml.WriteTo(tx);
            return sw.ToString();
        }

        

        /// <summary>
        /// Re-reading the document strips comments, so FirstChild and LastChild land on the header
        /// and payload elements instead of on comment nodes. The root must hold the header first
        /// and the payload last; with a single child, both refer to the same node. Failures carry
        /// the message, the stack trace and the whole document XML.
        /// </summary>
        public static StandardBusinessDocument LoadDocument(XmlDocument doc)
        {
            try
            {
                if (doc == null || string.IsNullOrEmpty(doc.InnerXml))
                {
                    throw new ArgumentException("XML document is null or empty.");
                }

                // Use an XmlReader to load the document, ignoring comments
                var settings = new XmlReaderSettings
                {
                    IgnoreComments = true
                };

                XmlDocument docWithoutComments = new XmlDocument();

                using (XmlReader reader = XmlReader.Create(new StringReader(doc.OuterXml), settings))
                {
                    docWithoutComments.Load(reader);
                }

                var documentElement = docWithoutComments.DocumentElement;

                var sbdh = documentElement.FirstChild;
                var payload = documentElement.LastChild;

                StandardBusinessDocument retVal = new StandardBusinessDocument();

                try
                {
                    // Only the header is deserialized; the payload is kept as its outer XML
                    // string.
                    retVal.SBDH = NS_Utility.DeserializeXml<StandardBusinessDocument.StandardBusinessDocumentHeader>(sbdh.OuterXml);
                    retVal.payload = payload.OuterXml;
                   
                }
                catch (Exception e)
                {
                    throw new Exception("Could not parse XML to object : " + e.Message);
                }
               


                return retVal;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in LoadDocument: " + ex.Message + " " + ex.StackTrace + doc?.OuterXml);
            }
        }

        /// <summary>
        /// Deserializes from the root element. An InvalidOperationException is written to the
        /// console and yields default, which is null for reference types; other exceptions
        /// propagate.
        /// </summary>
        public static T DeserializeXml<T>(XmlDocument xmlDoc)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            using (XmlNodeReader reader = new XmlNodeReader(xmlDoc.DocumentElement))
            {

                try
                {
                    return (T)serializer.Deserialize(reader);
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine("Error deserializing XML: " + e.Message);
                    return default;
                }
            }
        }

        /// <summary>
        /// Reporting UTF-8 makes an XmlWriter that writes to this declare utf-8 instead of the
        /// UTF-16 that a StringWriter reports by default.
        /// </summary>
        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

    }

}
