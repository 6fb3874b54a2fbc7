/*
 * Static helpers for handling XML, building messages and mapping service errors. The XML helpers
 * serialize objects to and from strings and documents and read a document's root name, namespace
 * URI, prefix and the CustomizationID child of its root. The message builders return either an XML
 * envelope (a TSRoot element with Status, Message and Time) for HTTP replies or plain text for a
 * log, and they escape, wrap and indent the text first. Many methods report a failure by returning
 * a string that starts with "Error. " instead of throwing, so callers test that prefix. The
 * root-info methods follow a fixed order: get the root, namespace and prefix, derive the component
 * namespace from them, then look up CustomizationID in it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using GarlaVia;

namespace GarlaVia.Handler_Classes
{
    public static class NS_Utility
    {
        /// <summary>
        /// Normalizes every message status of the transaction in place. Each status is upper-cased
        /// and then run through all the pairs. Each pair replaces a substring, not the whole value,
        /// so "received" becomes "SENT" and "not received" becomes "NOT SENT". Keys that map to ""
        /// blank out their text. For example, "Unsent" becomes "".
        /// </summary>
        public static void UpdateMessageStatuses(Transaction transaction)
        {
            // Create a dictionary for replacements
            Dictionary<string, string> replacements = new Dictionary<string, string>
            {
                { "MISLYKKET", "ERROR" },
                { "FAILED", "ERROR" },
                { "USENDT", "" },
                { "UNSENT", "" },
                { "RECEIVED", "SENT" },
                { "MODTAGET", "SENT" },
                { "AWAITING RESPONSE", "" }
            };

            // Update the Status of each message
            transaction.Utility.Messages.ForEach(message =>
            {
                // All pairs are applied to the output of the previous pair, in the order the
                // dictionary enumerates them, so a replacement value could itself be matched by a
                // later key.
                foreach (var replacement in replacements)
                {
                    // ToUpper runs on every pass, so matching is case-insensitive and the stored
                    // status always ends upper-case; a null Status throws here.
                    message.Status = message.Status.ToUpper().Replace(replacement.Key, replacement.Value);
                }
            });
        }

    /// <summary>
    /// Reads one object of type T from a reader that the caller positions and owns. Serializer
    /// exceptions, such as InvalidOperationException for malformed input, pass through unwrapped.
    /// </summary>
    public static T DeserializeXml<T>(System.Xml.XmlReader xmlReader)
    {
        var serializer = new XmlSerializer(typeof(T));
        return (T)serializer.Deserialize(xmlReader);
    }

    /// <summary>
    /// Deserializes a complete XML string into T and throws instead of ever returning null. The
    /// serializer reports bad XML or a type mismatch as InvalidOperationException, which becomes a
    /// plain Exception with the type name and the original as inner exception. The null-result
    /// Exception is not an InvalidOperationException, so it passes the catch unchanged, and a null
    /// xml argument fails in the StringReader constructor outside the catch.
    /// </summary>
    public static T DeserializeXml<T>(string xml)
    {
        try
        {
            var serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                T result = (T)serializer.Deserialize(reader);

                if (result == null)
                {
                    throw new Exception($"Deserialization returned null for type {typeof(T)}.");
                }

                return result;
            }
        }
        catch (InvalidOperationException ex)
        {
            // Handle invalid XML or serialization issues
            throw new Exception($"Failed to deserialize XML to {typeof(T)}: {ex.Message}", ex);
        }
    }

/// <summary>
/// Serializes obj to indented XML text with an XML declaration, using the same writer settings as
/// SerializeToXmlDocument but returning a string.
/// </summary>
public static string SerializeToXmlString<T>(T obj, string namespaceUri = "")
{
    // Create namespaces (empty if not provided)
    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
    // A non-empty URI is declared with an empty prefix, so elements are written as xmlns="uri"
    // rather than with a prefix.
    if (!string.IsNullOrEmpty(namespaceUri))
    {
        ns.Add("", namespaceUri);  // Default namespace
    }

    // Serialize the object
    XmlSerializer serializer = new XmlSerializer(typeof(T));
    // Writing goes into a byte buffer first so the declaration reports UTF-8; the encoder is
    // created without a BOM, so the decoded string has no leading BOM character.
    using (var memoryStream = new MemoryStream())
    {
        // Create an XmlWriterSettings with proper encoding and indentation
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false), // UTF-8 encoding without BOM
            OmitXmlDeclaration = false, // Ensure the XML declaration is included
            Indent = true,              // Enable pretty formatting (indentation)
            ConformanceLevel = ConformanceLevel.Document // Ensures valid XML document structure
        };

        // Serialize into the memory stream using the XmlWriter
        using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, settings))
        {
            // The writer buffers output and flushes it only when it is disposed at the end of this
            // using block, which must happen before the stream is read below, or the string would
            // be cut short.
            serializer.Serialize(xmlWriter, obj, ns);  // Use the xmlWriter here
        }

        // Convert the memory stream to a string with XML declaration
        return Encoding.UTF8.GetString(memoryStream.ToArray());
    }
}





    /// <summary>
    /// Fills the four ref values from the document and returns "" on success or an "Error. " text
    /// on failure, never throwing. The root, namespace and prefix come from XMLHandler_GetInfo,
    /// then the cbc namespace is derived from them to find CustomizationID as a direct child of the
    /// root. CustomizationID is optional here and comes back as "" when absent.
    /// </summary>
    public static string GetRootNamespaceCustomizationIdFromXmlDocument(ref string thisRoot, ref string thisNameSpace, 
    ref string thisPrefix, ref string thisCustomizationID, XmlDocument thisXmlDocument)
    {
        string status = "";
        try
        {
            // Get Root and Namespace
            thisRoot = XMLHandler_GetInfo(thisXmlDocument, "root", "");
            thisNameSpace = XMLHandler_GetInfo(thisXmlDocument, "namespace", "");
            thisPrefix = XMLHandler_GetInfo(thisXmlDocument, "prefix", "");
            // Swaps the root name inside the document namespace for CommonBasicComponents, so an
            // Invoice namespace ending in Invoice-2 gives one ending in CommonBasicComponents-2.
            string thisNamespaceCBC = GetNamespaceFromRootName(thisRoot, "cbc", thisNameSpace);
            thisCustomizationID = XMLHandler_GetElementValue(thisXmlDocument, "CustomizationID", thisNamespaceCBC, false);
            // XMLHandler_GetInfo signals failure through the "Error. " prefix instead of an
            // exception, so each part is checked for it here.
            if (thisRoot.StartsWith("Error. ") || thisNameSpace.StartsWith("Error. ") || thisPrefix.StartsWith("Error. "))
            {
                status = "Error. Root, Namespace, or Prefix error. Root=" + thisRoot + " Namespace=" + thisNameSpace + " Prefix=" + thisPrefix;
            }
            // An empty root replaces any status set by the check above.
            if (thisRoot == "")
            {
                status = "Error. Root empty.";
            }
        }
        catch (Exception Ex)
        {
            // The ref values already set before the exception are still shown, which tells how far
            // the lookup got.
            status = "Error. Root, Namespace, or Prefix Exception Root=" + thisRoot + " Namespace=" + thisNameSpace + " Prefix=" + thisPrefix + " Exception=" + Ex.Message;
        }
        return status;
    }
    /// <summary>
    /// Returns the text value of a direct child of the root. A missing element makes
    /// XMLHandler_GetElement return null, and reading .Value then throws; mustExist decides whether
    /// that becomes an "Error. " text or just "".
    /// </summary>
    public static string XMLHandler_GetElementValue(XmlDocument theDocument, string elementName, string elementNamespace, bool mustExist)
    {
        string thisElementValue = "";
        try
        {
            // The element's Value joins the text of all its descendants, not just its own first
            // text node.
            thisElementValue = XMLHandler_GetElement(theDocument, elementName, elementNamespace).Value;
        }
        catch (Exception Ex)
        {
            if (mustExist)
            {
                thisElementValue = "Error. TSHandler.Handler.XMLHandler_GetElementValue: ElementName=" + elementName + ". Exception=" + Ex.Message;
            }
            else
            {
                thisElementValue = "";
            }
        }
        return thisElementValue;
    }
    /// <summary>
    /// Finds the first element with this namespace and local name directly under the root; deeper
    /// elements are not searched, and null is returned when none matches. The XmlDocument is copied
    /// to an XDocument on every call.
    /// </summary>
    public static XElement XMLHandler_GetElement(XmlDocument theDocument, string elementName, string elementNamespace)
    {
        XDocument theXDocument = ToXDocument(theDocument);
        XNamespace nsUbl = elementNamespace;
        XElement root = theXDocument.Root;
        // XNamespace plus a string builds an expanded name, so the match is on namespace URI and
        // local name, whatever prefix the document uses.
        XElement theElement = root.Element(nsUbl + elementName);
        return theElement;
    }
    /// <summary>
    /// Derives a component namespace by replacing the root name inside the document namespace. For
    /// example, root "Invoice", prefix "cac" and a namespace ending in Invoice-2 give one ending in
    /// CommonAggregateComponents-2. An empty prefix gives "".
    /// </summary>
    public static string GetNamespaceFromRootName(string rootName, string prefix, string defaultNamespace)
    {
        string componentNamespace = string.Empty;
        string componentsName = string.Empty;
        // A prefix other than cac or cbc leaves componentsName empty, so the root name is simply
        // removed from the namespace.
        switch (prefix)
        {
            case "cac":
                componentsName = "CommonAggregateComponents";
                break;
            case "cbc":
                componentsName = "CommonBasicComponents";
                break;

        }
        if (!prefix.Equals(""))
        {
            // Replace changes every occurrence of the root name in the URI, not only the last path
            // part.
            componentNamespace = defaultNamespace.Replace(rootName, componentsName);
        }
        return componentNamespace;
    }
    /// <summary>
    /// Reads one kind of information from the document, chosen case-insensitively by type; xPath is
    /// used only by debug, node and childnode. No node found gives "", and both an unknown type and
    /// any exception give an "Error. " text, so this method does not throw.
    /// </summary>
    public static string XMLHandler_GetInfo(XmlDocument theDocument, string type, string xPath)
    {
        string thisInfoValue = "";

        try
        {
            switch (type.ToLower())
            {
                // Returns the XPath that BuildXPath would produce, without querying the document.
                case "debug":
                    thisInfoValue = BuildXPath(xPath);
                    break;
                case "node":
                    XmlNode thisNode = theDocument.DocumentElement.SelectSingleNode(BuildXPath(xPath));

                    if (thisNode != null)
                    {
                        thisInfoValue = thisNode.InnerText;
                    }
                    break;

                // Returns the text of the first child node of the match, which may be a text or
                // whitespace node, not only an element.
                case "childnode":
                    XmlNode thisChildNode = theDocument.DocumentElement.SelectSingleNode(BuildXPath(xPath));

                    if (thisChildNode != null && thisChildNode.HasChildNodes)
                    {
                        XmlNodeList childNodes = thisChildNode.ChildNodes;

                        // The loop only takes the first child and stops.
                        foreach (XmlNode node in childNodes)
                        {
                            thisInfoValue = node.InnerText;
                            break;
                        }
                    }
                    break;

                // LocalName has no prefix, so a root written as ubl:Invoice gives "Invoice".
                case "root":
                    thisInfoValue = theDocument.DocumentElement.LocalName;
                    break;

                case "namespace":
                    thisInfoValue = theDocument.DocumentElement.NamespaceURI;
                    break;

                case "prefix":
                    thisInfoValue = theDocument.DocumentElement.Prefix;
                    break;

                // Callers recognize this through the "Error. " prefix, like the exception case
                // below.
                default:
                    thisInfoValue = "Error. TSHandler.Handler.XMLHandler_GetInfo: Unknown type parameter: " + type;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Covers a null document, a document without a root element and an XPath that cannot
            // be parsed, for example a name containing an apostrophe.
            thisInfoValue = "Error. TSHandler.Handler.XMLHandler_GetInfo: type=" + type + ". Exception=" + ex.Message;
        }

        return thisInfoValue;
    }
    /// <summary>
    /// XPath can be list of elements separated with /
    /// </summary>
    public static string BuildXPath(string xpath)
    {
        string thisXml = "/";
        string[] segments = xpath.Split('/');
        // GetUpperBound(0) is 0 when there is no slash, so the single-name form below is used; a
        // leading slash produces an empty first segment that matches no element.
        if (segments.GetUpperBound(0) > 0)
        {
            foreach (string element in segments)
            {
                thisXml += "/*[name()='" + element + "']";
            }
        }
        else
        {
            // An empty xpath gives name()='', which matches no element.
            thisXml = "//*[name()='" + xpath + "']";
        }
        return thisXml;
    }

    /// <summary>
    /// Escapes the five characters that XML reserves. The ampersand is replaced first so the
    /// ampersands of the entities added later are not escaped again.
    /// </summary>
    public static string ReplaceXmlEntityReferences(string xmlString)
    {
        return xmlString.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                        .Replace("'", "&apos;").Replace("\"", "&quot;");
    }

    /// <summary>
    /// Builds an error report either as a TSRoot envelope with Status ERROR for HTTP replies or as
    /// a framed text block for the log, chosen by messageToLog. The message is escaped, cut to 1024
    /// characters only in the HTTP form, wrapped at 80 characters and indented. TraceIt has each
    /// tag placed on its own line.
    /// </summary>
    public static string ERRORHandler_BuildErrorMessage(string classname, string methodname,
                                                               string TraceIt, string message,
                                                               string timesec = null, bool messageToLog = false)
    {
        // A missing time is filled with the current local time as day-month-year and 24-hour time.
        if (string.IsNullOrEmpty(timesec))
        {
            timesec = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
        }

        // Escaping happens before splitting and indenting, so entities like &amp; count toward the
        // 80-character line length.
        string vMessage = MakeXmlText(message);

        // The length check uses the escaped text; the cut takes at most 1024 raw characters and
        // escapes them, so no entity is split.
        if (vMessage.Length > 1024 && !messageToLog)
        {
            // For example, a 1500-character message is cut to its first 1024 raw characters before
            // escaping, so the escaped result can still be longer than 1024.
            vMessage = MakeXmlText(message.Substring(0, Math.Min(message.Length, 1024)));
        }

        // Pretty print XML and format the TraceIt for logs
        string prettyTraceIt = PrettyPrintXmlInLog(TraceIt);

        // Define the max line length for splitting
        int maxLineLength = 80;

        // Split long lines and indent for better readability
        prettyTraceIt = SplitIntoLines(prettyTraceIt, maxLineLength);
        // Wrapping only breaks at spaces, and an entity such as &amp; contains no space, so no
        // entity is split across lines.
        vMessage = SplitIntoLines(vMessage, maxLineLength);

        // Indent the log for better formatting
        prettyTraceIt = IndentLines(prettyTraceIt, "    ");  // Use 4 spaces for indentation
        // Only the lines after a break get the four spaces; the first line stays where the label
        // puts it.
        vMessage = IndentLines(vMessage, "    ");

        // Terminal (Log) Version
        if (messageToLog)
        {
            // The log form keeps the whole message, because the cut above is skipped when
            // messageToLog is true.
            return $"\n========= ERROR LOG =========\nClass: {classname}\nMethod: {methodname}\nTime: {timesec}\nTrace: {prettyTraceIt}\nMessage: {vMessage}\n===============================\n";
        }

        // HTTP Version (well-formed XML)
        return $"<TSRoot><Status>ERROR</Status><Message>{classname}.{methodname}. TraceIt={prettyTraceIt}. Message={vMessage}</Message><Time>{timesec}</Time></TSRoot>";
    }



    /// <summary>
    /// Builds an informational message with Status OK, in the same HTTP or log forms as the error
    /// builder and with the same escaping, cut and wrapping. Its trace is a fixed text. For the
    /// log, startOfLog adds a header with the class name, and otherwise a single bracketed line is
    /// returned.
    /// </summary>
    public static string INFOHandler_BuildINFOMessage(string classname, string methodname, string message,
                                                             string timesec = null, bool messageToLog = false,
                                                             bool startOfLog = false)
    {
        if (string.IsNullOrEmpty(timesec))
        {
            timesec = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
        }

        string vMessage = MakeXmlText(message);

        // Same cut as in the error builder.
        if (vMessage.Length > 1024 && !messageToLog)
        {
            vMessage = MakeXmlText(message.Substring(0, Math.Min(message.Length, 1024)));
        }

        // Pretty print XML and format the TraceIt for logs
        string prettyTraceIt = PrettyPrintXmlInLog("TraceIt TO BE IMPLEMENTET IN LOG");

        // Define the max line length for splitting
        int maxLineLength = 80;

        // Split long lines and indent for better readability
        prettyTraceIt = SplitIntoLines(prettyTraceIt, maxLineLength);
        vMessage = SplitIntoLines(vMessage, maxLineLength);

        // Indent the log for better formatting
        prettyTraceIt = IndentLines(prettyTraceIt, "    ");  // Use 4 spaces for indentation
        vMessage = IndentLines(vMessage, "    ");

        // Terminal (Log) Version
        if (messageToLog)
        {
            // The header form starts a block of log lines; later calls pass startOfLog false to
            // append one line each.
            if (startOfLog)
            {
                return $"==================== INFO LOG ====================\nClass: {classname} Method: {methodname}\n[Time: {timesec}] [message]: {vMessage}";
            }
            else
            {
                return $"[Time: {timesec}][Method: {methodname}][message]: {vMessage}";
            }
        }

        // HTTP Version (well-formed XML); vMessage is already escaped.
        return $"<TSRoot><Status>OK</Status><Message>{MakeXmlText(classname)}.{MakeXmlText(methodname)}. TraceIt={MakeXmlText(prettyTraceIt)}. Message={vMessage}</Message><Time>{timesec}</Time></TSRoot>";
    }

// Helper function to pretty-print XML within the log message
    private static string PrettyPrintXmlInLog(string logMessage)
    {
        // Matches either an XML declaration or any tag; the replacement places each match between
        // newlines. For example, "a<b>c</b>" becomes "a\n<b>\nc\n</b>" after the cleanup below.
        string xmlPattern = @"(<\?xml.*?\?>|<[^>]+>)"; // Regex to identify XML declarations and tags
        string replacement = "\n$1\n"; // Add newlines before and after XML parts for formatting

        // Format XML
        string formattedMessage = Regex.Replace(logMessage, xmlPattern, replacement);

        // Clean up extra newlines
        formattedMessage = Regex.Replace(formattedMessage, @"\n+", "\n").Trim();

        return formattedMessage;
    }
// Helper method to indent each line by a specified number of spaces
    public static string IndentLines(string text, string indent)
    {
        // Adds indent after every newline, so "a\nb" with four spaces becomes "a\n    b"; the
        // first line is not indented.
        return string.Join("\n" + indent, text.Split('\n'));
    }


    /// <summary>
    /// Wraps text greedily at single spaces so lines stay within maxLineLength where possible; a
    /// word longer than the limit is kept whole on its own line. For example, "aaaa bbbb cccc" with
    /// a limit of 10 gives "aaaa bbbb\ncccc". Empty text returns "".
    /// </summary>
    public static string SplitIntoLines(string text, int maxLineLength)
    {
        List<string> lines = new List<string>();

        // Split by spaces
        string[] words = text.Split(' ');
        System.Text.StringBuilder currentLine = new System.Text.StringBuilder();
        // Runs of spaces yield empty words, which are appended after a separator space, so the
        // original spacing survives within a line. Newlines already in the text count as part of a
        // word's length.
        foreach (string word in words)
        {
            // Check if the word will exceed the max line length
            if (currentLine.Length + word.Length + 1 > maxLineLength)
            {
                // If adding this word exceeds the limit, push current line and start a new one
                lines.Add(currentLine.ToString());
                // The check counts the separator space even for an empty line, so a word of
                // maxLineLength or more characters at the start of a line is preceded by an empty
                // line.
                currentLine.Clear();
            }

            // Add the word to the current line
            if (currentLine.Length > 0)
            {
                currentLine.Append(" "); // Add space before new word if it's not the first word in the line
            }

            currentLine.Append(word);
        }

        // Add the last line if there's anything left
        if (currentLine.Length > 0)
        {
            lines.Add(currentLine.ToString());
        }

        // Return combined lines as a string
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Escapes the five XML-reserved characters in the same order as ReplaceXmlEntityReferences;
    /// null input throws.
    /// </summary>
    public static string MakeXmlText(string theText)
    {
        char quote = '"';
        // The ampersand goes first so that the entities added by the later replacements are not
        // escaped a second time.
        string Preparedstring = theText.Replace("&", "&amp;");
        Preparedstring = Preparedstring.Replace("<", "&lt;");
        Preparedstring = Preparedstring.Replace(">", "&gt;");
        Preparedstring = Preparedstring.Replace("'", "&apos;");
        Preparedstring = Preparedstring.Replace(quote.ToString(), "&quot;");
        return Preparedstring;
    }

    /// <summary>
    /// Decodes the bytes as UTF-8 and parses them into a new document. Null or empty input raises
    /// ArgumentException, and a parse failure is rethrown as a plain Exception with the
    /// XmlException inside.
    /// </summary>
    public static XmlDocument ConvertByteArrayToXml(byte[] byteArray)
    {
        if (byteArray == null || byteArray.Length == 0)
            throw new ArgumentException("Byte array cannot be null or empty", nameof(byteArray));

        // Convert the byte array to a string
        string xmlString = System.Text.Encoding.UTF8.GetString(byteArray);

        // Create an XmlDocument and load the string into it
        XmlDocument xmlDocument = new XmlDocument();
        try
        {
            // LoadXml needs a single root element; text that is not well-formed XML throws
            // XmlException.
            xmlDocument.LoadXml(xmlString);
        }
        catch (XmlException ex)
        {
            // Handle the XML parsing error
            throw new Exception("Failed to load XML from byte array", ex);
        }

        return xmlDocument;
    }

    /// <summary>
    /// Same lookup as XMLHandler_GetInfo's node and childnode cases, but returns the node itself.
    /// Any other type, no match or any exception gives null, so callers must check for null.
    /// </summary>
    public static XmlNode XMLHandler_GetNode(XmlDocument theDocument, string type, string xPath)
    {
        XmlNode theNode = null;

        try
        {
            switch (type.ToLower())
            {
                case "node":
                    XmlNode thisNode = theDocument.DocumentElement.SelectSingleNode(BuildXPath(xPath));

                    if (thisNode != null)
                    {
                        theNode = thisNode;
                    }
                    break;

                case "childnode":
                    XmlNode thisChildNode = theDocument.DocumentElement.SelectSingleNode(BuildXPath(xPath));

                    // As in XMLHandler_GetInfo, the first child may be a text node rather than an
                    // element.
                    if (thisChildNode != null && thisChildNode.HasChildNodes)
                    {
                        XmlNodeList childNodes = thisChildNode.ChildNodes;

                        foreach (XmlNode node in childNodes)
                        {
                            theNode = node;
                            break;
                        }
                    }
                    break;
            }
        }
        catch (Exception)
        {

        }

        // Exceptions are swallowed by the empty catch above, so the caller cannot tell a failed
        // query from a missing node.
        return theNode;
    }

    /// <summary>
    /// Fills DocumentInfo with the root, namespace, prefix and CustomizationID in the same order as
    /// GetRootNamespaceCustomizationIdFromXmlDocument, but throws on failure instead of returning a
    /// status. Fields set before the failure stay set on the object passed in.
    /// </summary>
    public static void GetRootNamespace(XmlDocument thisXmlDocument, DocumentInfo DocumentInfo)
    {
        string status = "";

        try
        {
            // Get Root and Namespace
            DocumentInfo.Root = NS_Utility.XMLHandler_GetInfo(thisXmlDocument, "root", "");
            DocumentInfo.Namespace = NS_Utility.XMLHandler_GetInfo(thisXmlDocument, "namespace", "");
            DocumentInfo.Prefix = NS_Utility.XMLHandler_GetInfo(thisXmlDocument, "prefix", "");
            string thisNamespaceCBC = NS_Utility.GetNamespaceFromRootName(DocumentInfo.Root, "cbc", DocumentInfo.Namespace);
            DocumentInfo.CustomizationID = NS_Utility.XMLHandler_GetElementValue(thisXmlDocument, "CustomizationID", thisNamespaceCBC, false);
            // The "Error. " prefix from XMLHandler_GetInfo is turned into an exception here.
            if (DocumentInfo.Root.StartsWith("Error. ") || DocumentInfo.Namespace.StartsWith("Error. ") || DocumentInfo.Prefix.StartsWith("Error. "))
            {
                status = "Error. Root, Namespace, or Prefix error. Root=" + DocumentInfo.Root + " Namespace=" + DocumentInfo.Namespace + " Prefix=" + DocumentInfo.Prefix;

                throw new System.Exception(status);
            }
            if (DocumentInfo.Root == "")
            {
                status = "Error. Root empty.";

                throw new System.Exception(status);
            }
        }
        catch (Exception)
        {
            // Every exception, including the two thrown above, ends here and is replaced by this
            // one message without an inner exception, so the "Root empty." text never reaches the
            // caller.
            status = "Error. Root, Namespace, or Prefix error. Root=" + DocumentInfo.Root + " Namespace=" + DocumentInfo.Namespace + " Prefix=" + DocumentInfo.Prefix;
            throw new System.Exception(status);
        }
    }

    /// <summary>
    /// Joins class, method, trace and exception text into one line; only the exception text is
    /// XML-escaped.
    /// </summary>
    public static string ERRORHandler_ErrorMessage(string classname, string methodname,
                                                        string TraceIt, string errorEx)
    {
        return classname + "." + methodname
                                + " - TraceIt=" + TraceIt + " - Exception="
                                + MakeXmlText(errorEx);
    }

    ///Evaluates if response is containing a validationMessageType node or errorMessageType node and composes the corresponding error
    //Otherwise returns empty string meaning that the call was successful
    public static string ResultEvaluator(XmlDocument responseAsXml)
    {
        // Elements are looked up by tag name anywhere in the document. A missing tag makes the
        // indexer give no node, and the exception that follows is swallowed so the next check
        // runs.
        try
        {
            // Only the first validationMessageType counts; if its text is empty, the errorResponse
            // check below is tried.
            string responseNodeValue = responseAsXml.GetElementsByTagName("validationMessageType")[0].InnerText;
            if (responseNodeValue != String.Empty) return ErrorCodeTranslator(responseAsXml.GetElementsByTagName("code")[0].InnerText, responseAsXml.GetElementsByTagName("message")[0].InnerText);
        }
        catch { }
        // The errorResponse check is only reached when no validation message was found, so a
        // validation message takes precedence.
        try
        {
            string responseNodeValue = responseAsXml.GetElementsByTagName("errorResponse")[0].InnerText;
            if (responseNodeValue != String.Empty) return ErrorCodeTranslator(responseAsXml.GetElementsByTagName("errorCode")[0].InnerText, responseAsXml.GetElementsByTagName("errorMessage")[0].InnerText);
        }
        catch { }

        // An empty string means neither error shape was found, which callers treat as success.
        return "";
    }
    /// <summary>
    /// Maps a known service error code to a fixed description and appends the service's own
    /// message. For example, "E-APS21014" with "x" gives "Could not send message. Errorcode:
    /// E-APS21014: Schematron error, x".
    /// </summary>
    public static string ErrorCodeTranslator(string errorCode, string errorMessage)
    {
        string returnmessage = "Could not send message. Errorcode: " + errorCode + ": ";
        switch (errorCode)
        {
            case "E-APS21001":
                returnmessage = returnmessage + "No Nemhandel e - Delivery document signature found";
                return returnmessage + ", " + errorMessage;
            case "E-APS21002":
                returnmessage = returnmessage + "Invalid Nemhandel e - Delivery document signature. E container is invalid";
                return returnmessage + ", " + errorMessage;
            case "E-APS21003":
                returnmessage = returnmessage + "No standard - business - document.xml file found in Nemhandel e -Delivery document signature";
                return returnmessage + ", " + errorMessage;
            case "E-APS21004":
                returnmessage = returnmessage + "Standard Business Document does not match the standard - business - document.xml in the Nemhandel eDelivery document signature. The document may have been altered by a third party without resigning.";
                return returnmessage + ", " + errorMessage;
            case "E-APS21005":
                returnmessage = returnmessage + "Found multiple Nemhandel e - Delivery document signatures. Only one document signature is allowed per level.";
                return returnmessage + ", " + errorMessage;
            case "E-APS21006":
                returnmessage = returnmessage + "No Nemhandel e - Delivery transfer delegation found in document signature";
                return returnmessage + ", " + errorMessage;
            case "E-APS21007":
                returnmessage = returnmessage + "original - standard - business - document.xml is not a StandardBusinessDocument in Nemhandel e - Delivery document signature";
                return returnmessage + ", " + errorMessage;
            case "E-APS21008":
                returnmessage = returnmessage + "The transfer delegation's Receiver CVR does not match the expected CVR";
                return returnmessage + ", " + errorMessage;
            case "E-APS21009":
                returnmessage = returnmessage + "The transfer delegation's Receiver CVR SchemeID does not match the expected SchemeID";
                return returnmessage + ", " + errorMessage;
            case "E-APS21010":
                returnmessage = returnmessage + "The transfer delegation's Sender CVR SchemeID does not match the expected SchemeID";
                return returnmessage + ", " + errorMessage;
            case "E-APS21011":
                returnmessage = returnmessage + "The transfer delegation's Sender CVR does not match the expected CVR";
                return returnmessage + ", " + errorMessage;
            case "E-APS21012":
                returnmessage = returnmessage + "Missing Sender CVR in the transfer delegation";
                return returnmessage + ", " + errorMessage;
            case "E-APS21013":
                returnmessage = returnmessage + "Missing Receiver CVR in the transfer delegation";
                return returnmessage + ", " + errorMessage;
            case "E-APS21014":
                returnmessage = returnmessage + "Schematron error";
                return returnmessage + ", " + errorMessage;
            case "E-APS21015":
                returnmessage = returnmessage + "Schematron warning";
                return returnmessage + ", " + errorMessage;
            case "E-APS21016":
                returnmessage = returnmessage + "Schema error";
                return returnmessage + ", " + errorMessage;
            case "E-APS21017":
                returnmessage = returnmessage + "Schema warning";
                return returnmessage + ", " + errorMessage;
            case "E-APS21018":
                returnmessage = returnmessage + "Invalid certificate used for signing";
                return returnmessage + ", " + errorMessage;
            // An unknown code keeps the generic text and still passes the service message through,
            // so no detail is lost.
            default:
                returnmessage = returnmessage + "Unknown Error code, printing Stacktrace:";
                return returnmessage + ", " + errorMessage;
        }
    }
    // Extension method to convert XmlDocument to XDocument
    public static XDocument ToXDocument(this XmlDocument document)
    {
        // Uses no load options; see the overload below.
        return ToXDocument(document, LoadOptions.None);
    }

    // Extension method to convert XmlDocument to XDocument with LoadOptions
    public static XDocument ToXDocument(this XmlDocument document, LoadOptions options)
    {
        // Load the XmlDocument into an XmlNodeReader and then convert it to XDocument
        using (var nodeReader = new XmlNodeReader(document))
        {
            // Builds a new XDocument tree from the reader, so later changes to either document do
            // not reach the other.
            return XDocument.Load(nodeReader, options);
        }
    }

    /// <summary>
    /// Copies an XDocument into a new XmlDocument through a reader over the tree.
    /// </summary>
    public static XmlDocument ToXmlDocument(this XDocument xDocument)
    {
        XmlDocument xmlDocument = new XmlDocument();
        using (var xmlReader = xDocument.CreateReader())
        {
            xmlDocument.Load(xmlReader);
        }
        return xmlDocument;
    }

    private static string FormatJson(string json)
    {
        // Parsing to a dynamic token and writing it again with indentation reformats any valid
        // JSON; invalid JSON throws from Json.NET.
        dynamic parsedJson = JsonConvert.DeserializeObject(json);
        return JsonConvert.SerializeObject(parsedJson, Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// Math.Round rounds a midpoint to even, and any result below the input is raised by one unit
    /// in the last place. So 1.2 with 0 places gives 2 and 2.341 with 2 gives 2.35, while 2.5 with
    /// 0 first rounds to 2 and is then raised to 3. A negative input such as -1.2 rounds to -1 and
    /// is not raised.
    /// </summary>
    public static double RoundUpValue(double value, int decimalpoint)
    {
        double roundedValue = Math.Round(value, decimalpoint);
        // Round half to up
        if (roundedValue < value)
            roundedValue += Math.Pow(10, (-decimalpoint));
        // Adding a power of ten is floating-point arithmetic, so the result can differ from the
        // exact decimal in the last digits.
        return roundedValue;
    }


    /// <summary>
    /// Formats the message UUID and the error code and message as three lines, the last two
    /// indented by two spaces.
    /// </summary>
    public static string PrettyErrorResponse(GarlaVia.Object_Classes.ErrorResponse errorResponse)
    {
        // Use the object fields directly
        var prettyErrorResponse = new StringBuilder();

        prettyErrorResponse.AppendLine($"Message UUID: {errorResponse.MessageUuid}");
        prettyErrorResponse.AppendLine($"  Error Code: {errorResponse.Errors.ErrorCode}");
        prettyErrorResponse.AppendLine($"  Error Message: {errorResponse.Errors.ErrorMessage}");

        return prettyErrorResponse.ToString();
    }


    /// <summary>
    /// Serializes obj with the same settings as SerializeToXmlString and then parses the bytes
    /// back, so the result is a loaded XmlDocument rather than text.
    /// </summary>
    public static XmlDocument SerializeToXmlDocument<T>(T obj, string namespaceUri = "")
    {
        // Create a namespace manager if a namespace is provided
        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
        if (!string.IsNullOrEmpty(namespaceUri))
        {
            ns.Add("", namespaceUri);  // Default namespace
        }

        // Create the XML serializer
        XmlSerializer serializer = new XmlSerializer(typeof(T));

        // The writer is disposed at the end of the inner using block, which flushes all output
        // into the stream before it is read.
        using (var memoryStream = new MemoryStream())
        {
            // Create an XmlWriterSettings with proper encoding and indentation
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false), // UTF-8 without BOM
                OmitXmlDeclaration = false,         // Ensure the XML declaration is included
                Indent = true,                      // Enable pretty formatting (indentation)
                ConformanceLevel = ConformanceLevel.Document // Ensures valid XML document structure
            };

            // Serialize the object into the memory stream using the XmlWriter
            using (XmlWriter writer = XmlWriter.Create(memoryStream, settings)) // Use settings here
            {
                serializer.Serialize(writer, obj, ns);  // Serialize the object
            }

            // Create an XmlDocument and load the XML from the memory stream
            XmlDocument xmlDoc = new XmlDocument();
            // Writing leaves the position at the end of the stream, and Load reads from the
            // current position, so without this reset the document would be empty and Load would
            // throw.
            memoryStream.Position = 0;  // Reset stream position to the beginning
            xmlDoc.Load(memoryStream);

            return xmlDoc;
        }
    }

    /// <summary>
    /// Rejects null or empty JSON with ArgumentException; whitespace and malformed JSON go to
    /// Json.NET, which decides the outcome.
    /// </summary>
    public static T DeserializeJsonToObject<T>(string jsonString)
    {
        if (string.IsNullOrEmpty(jsonString))
        {
            throw new ArgumentException("JSON string cannot be null or empty", nameof(jsonString));
        }

        // Deserialize JSON string into an object of type T
        return JsonConvert.DeserializeObject<T>(jsonString);
    }

    /// <summary>
    /// Serializes a non-null object to indented JSON; null is rejected with ArgumentNullException
    /// rather than written as "null".
    /// </summary>
    public static string SerializeObjectToJson<T>(T obj)
    {
        if (obj == null)
        {
            throw new ArgumentNullException(nameof(obj), "Object cannot be null");
        }

        // Serialize the object into a JSON string
        return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// Cuts request.NodeValue into pieces of request.SplitLength characters. Each piece is escaped
    /// and wrapped in a Node element inside an OK TSRoot envelope with the elapsed seconds. For
    /// example, a value of 10 characters with length 4 gives pieces of 4, 4 and 2. Any exception
    /// gives the ERROR envelope from ERRORHandler_BuildErrorMessage, with TraceIt showing the last
    /// step reached.
    /// </summary>
    public static XmlDocument SplitNode(SplitNodeRequest request)
    {
        // Inputparameters
        int maxLengthAllowed = 0;
        int tjekCalc = 0;
        int i = 0;
        string vNodeValue = "";
        string returnString = "";
        string Preparedstring = "";
        DateTime startTime = DateTime.Now;

        // Setup for error handling
        string TraceIt = "SplitNode";
        string classname = "EDeliveryInvoker";
        string methodname = "SplitNode";

        // Building XMLResult
        XmlDocument returnXmlDocument = new XmlDocument();

        try
        {
            // Each step appends to TraceIt, so an error shows a path like SplitNode/Get
            // Inputparameters/Get SplitNode.
            TraceIt = TraceIt + "/Get Inputparameters";

            // Get Inputparameters
            maxLengthAllowed = request.SplitLength;

            TraceIt = TraceIt + "/Get SplitNode";
            // Get SplitNode
            vNodeValue = request.NodeValue;
            // A null NodeValue throws here and leads to the error envelope.
            tjekCalc = vNodeValue.Length;
            if (tjekCalc > 0)
            {
                // A value no longer than the split length goes to the single-node branch below.
                if (tjekCalc > maxLengthAllowed)
                {
                    i = 0;
                    // Full pieces are taken while another full piece would still leave characters
                    // behind. With length 8 and split 4, only the piece at 0 is taken here and the
                    // piece at 4 by the remainder step.
                    while (((i + maxLengthAllowed) < tjekCalc))
                    {
                        TraceIt = TraceIt + "/SplitNode loop";
                        Preparedstring = vNodeValue.Substring(i, maxLengthAllowed);
                        Preparedstring = Preparedstring.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                        returnString = returnString + "<Node>" + Preparedstring + "</Node>";
                        i = i + maxLengthAllowed;
                    }
                    // Takes the rest from i, which is between 1 and maxLengthAllowed characters
                    // once the loop ends.
                    if (tjekCalc > (i - maxLengthAllowed))
                    {
                        TraceIt = TraceIt + "/SplitNode endloop";
                        Preparedstring = vNodeValue.Substring(i);
                        Preparedstring = Preparedstring.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                        returnString = returnString + "<Node>" + Preparedstring + "</Node>";
                    }
                }
                else
                {
                    TraceIt = TraceIt + "/SplitNode one";
                    // Unlike the pieces above, the single-node case also escapes apostrophes and
                    // quotes.
                    vNodeValue = ReplaceXmlEntityReferences(vNodeValue);
                    returnString = "<Node>" + vNodeValue + "</Node>";
                }
            }
            else
            {
                // An empty value still yields one empty Node, so the result always has at least
                // one.
                returnString = "<Node></Node>";
            }
            // Seconds is only the seconds part of the TimeSpan, between 0 and 59, not the total
            // elapsed time.
            TimeSpan theTime = DateTime.Now - startTime;
            TraceIt = TraceIt + "/Load returnXmlDocument";

            // The pieces are escaped before they are joined, so the markup parses as long as the
            // value has no characters that XML disallows.
            returnXmlDocument.LoadXml("<TSRoot><Status>OK</Status><Time>" + theTime.Seconds.ToString()
                                           + "</Time><Message></Message><SplitNode>" + returnString
                                           + "</SplitNode></TSRoot>");
        }
        catch (Exception ex)
        {
            // The builder escapes the exception message, so the error envelope can be loaded into
            // the same document.
            returnXmlDocument.LoadXml(NS_Utility.ERRORHandler_BuildErrorMessage(classname, methodname, TraceIt, ex.Message));
        }

        return returnXmlDocument;
    }

    /// <summary>
    /// Joins the Text of every note in request.ConcatNotes, in list order and with no separator,
    /// into one note carrying the LanguageID of request.Result.Note. A null list or Result raises
    /// an exception, which gives an ERROR response with an empty note and the exception message.
    /// </summary>
    public static ConcatNodeResponse ConcatNode(ConcatNodeRequest request)
    {
        StringBuilder stringBuilder = new StringBuilder();
        // Setup for error handling
        DateTime startTime = DateTime.Now;

        string TraceIt = "";

        try
        {
            TraceIt = TraceIt + "/Get Inputparameters";

            // Get Inputparameters
            List<ConcatNodeRequest.Note> concatNotes = request.ConcatNotes;

            TraceIt = TraceIt + "/For Each concatNode";

            // An empty list gives an empty Text but still an OK status.
            foreach(ConcatNodeRequest.Note note in concatNotes)
            {
                stringBuilder.Append(note.Text);
            }
            
            ConcatNodeResponse.Note concatNote =  new ConcatNodeResponse.Note()
            {
                LanguageID = request.Result.Note.LanguageID,
                Text = stringBuilder.ToString()

            };

            // As in SplitNode, Seconds is only the seconds part of the elapsed time.
            TimeSpan theTime = DateTime.Now - startTime;
            
            return new ConcatNodeResponse()
            {
                Status = "OK",
                Time = theTime.Seconds,
                Message = "",
                _Note = concatNote
            };
        }
        catch (Exception ex)
        {
            // The error response always carries a note object, so callers can read _Note without a
            // null check.
            return new ConcatNodeResponse()
            {
                Status = "ERROR",
                Time = 0,
                Message = ex.Message,
                _Note = new ConcatNodeResponse.Note()
                {
                    LanguageID = "",
                    Text = ""

                }
            };
        }

    }

    /// <summary>
    /// Formats a validation result as indented lines. When errors or warnings is null, the matching
    /// block is replaced by a single "No errors found." or "No warnings found." line.
    /// </summary>
    public static string PrettyValidationResponse(GarlaVia.Object_Classes.validationResult validationResult)
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine($"Message UUID: {validationResult.messageUuid}");
        sb.AppendLine($"Validation Type: {validationResult.validationType}");

        // Only one error and one warning object are printed, since both are single objects rather
        // than lists.
        if (validationResult.errors != null)
        {
            sb.AppendLine("Errors:");
            sb.AppendLine($"  Validation Message Type: {validationResult.errors.validationMessageType}");
            sb.AppendLine($"  Code: {validationResult.errors.code}");
            sb.AppendLine($"  Message: {validationResult.errors.message}");
            sb.AppendLine($"  Line Reference: {validationResult.errors.lineReference}");
        }
        else
        {
            sb.AppendLine("No errors found.");
        }

        if (validationResult.warnings != null)
        {
            sb.AppendLine("Warnings:");
            sb.AppendLine($"  Validation Message Type: {validationResult.warnings.validationMessageType}");
            sb.AppendLine($"  Code: {validationResult.warnings.code}");
            sb.AppendLine($"  Message: {validationResult.warnings.message}");
            sb.AppendLine($"  Line Reference: {validationResult.warnings.lineReference}");
        }
        else
        {
            sb.AppendLine("No warnings found.");
        }

        return sb.ToString();
    }

}
}
