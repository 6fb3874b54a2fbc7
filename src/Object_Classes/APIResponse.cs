/*
 * Response bodies that the API returns through the XML serializer formatters. All of them derive
 * from APIResponse, so each carries Status and Message and can turn itself into an ObjectResult.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace GarlaVia.Object_Classes
{
    public class APIResponse : IAPIResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }

        public void LogStatusChange()
        {
            // Writes to the log of whichever database is set for the current flow.
            Logger.Info($"Status changed to {Status}: {Message}");
        }

        /// <summary>
        /// The given status code when Status is APIStatus, else 400; the body is this response.
        /// </summary>
        public IActionResult GenerateResponse(string APIStatus = "OK", HttpStatusCode positiveResponseStatus = HttpStatusCode.OK)
        {
            // Example: Status "OK" with positiveResponseStatus Created gives 201; an
            // APIErrorResponse has Status "ERROR" and gives 400 unless "ERROR" is passed as
            // APIStatus.
            return new ObjectResult(this)
            {
                StatusCode = Status == APIStatus ? (int)positiveResponseStatus : (int)HttpStatusCode.BadRequest
            };
        }
    }

    public class APIErrorResponse : APIResponse
    {
        public int ErrorCode { get; set; }

        /// <summary>
        /// The parameterless constructors let XmlSerializer create these types.
        /// </summary>
        public APIErrorResponse()
        {
        }

        public APIErrorResponse(int errorCode, string message)
        {
            ErrorCode = errorCode;
            Status = "ERROR";
            Message = message;
        }
    }

    public class DocumentListResponse : APIResponse
    {
        public int Count { get; set; }
        public List<string> DocumentUUIDs { get; set; }
    }

    public class DocumentStatusResponse : APIResponse
    {
        public string MessageUUID { get; set; }

        public DocumentStatusResponse()
        {
        }

        /// <summary>
        /// The caller's document status becomes Status, so GenerateResponse answers 400 for any
        /// status other than APIStatus.
        /// </summary>
        public DocumentStatusResponse(string messageUUID, string status, string message)
        {
            MessageUUID = messageUUID;
            Status = status;
            Message = message;
        }
    }

    public class NHRResponse : APIResponse
    {
        public DateTime Time { get; set; }
        public string ToEANNumber { get; set; }
        public string ToKeyType { get; set; }
        public string ProfileFound { get; set; }
        public string Network { get; set; }
    }

    public class NHRLookupRequest
    {
        public string BaseURL { get; set; }
        public string KeyType { get; set; }
        public string Key { get; set; }
        public bool? IsApplicationResponse { get; set; }
        /// <summary>
        /// Starts empty, so an omitted list comes through as an empty list, not null.
        /// </summary>
        public List<string> NavProfiles { get; set; } = new List<string>();
    }
}
