/*
 * Common API reply: status and message, a hook that logs a status change, and conversion to an
 * IActionResult, by default with status OK and HTTP 200.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace GarlaVia.Object_Classes
{
	public interface IAPIResponse
	{
		string Status { get; set; }
		string Message { get; set; }
		public void LogStatusChange();
		public IActionResult GenerateResponse(string APIStatus = "OK", HttpStatusCode positiveResponseStatus = HttpStatusCode.OK);
	}
}
