/*
 * XML shapes for the access point's REST API: replies to a send, errors, validation results,
 * message lists and the status-update request. Every root is bound to OxalisApi.Namespace, so
 * XmlSerializer only accepts elements in that namespace. Classes without XmlElement attributes
 * rely on their property names already matching the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GarlaVia.Object_Classes
{
    /// <summary>
    /// The access point's REST messages, in its XML namespace with camelCase element names.
    /// </summary>
    public static class OxalisApi
    {
        public const string Namespace = "http://www.erst.dk/oxalis/api";
    }

    [XmlRoot("messageResponse", Namespace = OxalisApi.Namespace)]
    public class MessageResponse
    {
        [XmlElement("messageUuid")]
        public string MessageUuid { get; set; }
    }

    [XmlRoot("errorResponse", Namespace = OxalisApi.Namespace)]
    public class ErrorResponse
    {
        [XmlElement("messageUuid")]
        public string MessageUuid { get; set; }

        [XmlElement("errors")]
        public ErrorResponseErrors Errors { get; set; }
    }

    public class ErrorResponseErrors
    {
        [XmlElement("errorCode")]
        public string ErrorCode { get; set; }

        [XmlElement("errorMessage")]
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// With no name given, the root element is named after the class, validationResult.
    /// </summary>
    [XmlRoot(Namespace = OxalisApi.Namespace)]
    public class validationResult
    {
        public string messageUuid { get; set; }
        public string validationType { get; set; }
        /// <summary>
        /// Errors and warnings are each a single element, not a list.
        /// </summary>
        public validationResultMessage errors { get; set; }
        public validationResultMessage warnings { get; set; }
    }

    public class validationResultMessage
    {
        public string validationMessageType { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public string lineReference { get; set; }
    }

    [XmlRoot(Namespace = OxalisApi.Namespace)]
    public class listMessageResponse
    {
        /// <summary>
        /// XmlElement on a list reads repeated messages elements directly under the root, with no
        /// wrapper element.
        /// </summary>
        [XmlElement("messages")]
        public List<listMessageResponseMessages> messages { get; set; } = new List<listMessageResponseMessages>();
    }

    public class listMessageResponseMessages
    {
        public string messageUuid { get; set; }
        public string direction { get; set; }
        public string status { get; set; }
        public string sender { get; set; }
        public string receiver { get; set; }
        public string channel { get; set; }
        public string documentTypeId { get; set; }
        public string peppolProcessId { get; set; }
        /// <summary>
        /// XmlSerializer parses this as an xs:dateTime value.
        /// </summary>
        public DateTime received { get; set; }
    }

    [XmlRoot("messageLogResponse", Namespace = OxalisApi.Namespace)]
    public class MessageLogResponse
    {
    }

    public class MessageModelResponse
    {
    }

    [XmlRoot("updateStatusRequest", Namespace = OxalisApi.Namespace)]
    public class UpdateStatusRequest
    {
        [XmlElement("messageStatus")]
        public string MessageStatus { get; set; }

        /// <summary>
        /// XmlSerializer needs this constructor to build the type.
        /// </summary>
        public UpdateStatusRequest()
        {
        }

        /// <summary>
        /// Example: new UpdateStatusRequest(s) serializes as updateStatusRequest holding one
        /// messageStatus element that contains s.
        /// </summary>
        public UpdateStatusRequest(string messageStatus)
        {
            MessageStatus = messageStatus;
        }
    }
}
