/*
 * Offers utility endpoints for reading a day's log, looking up NHR registry data, listing new
 * messages and changing a message's status. Most calls go through ActionEnrollment with the
 * caller's database name. GetLog instead tags the logger thread with that name and calls
 * DocumentService directly after checking the date. NHRLookup first checks the requested base URL
 * against the NHRBaseURLs setting.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using GarlaVia.Enums;
using GarlaVia.Handler_Classes;
using GarlaVia.Handler_Classes.DB_EntityFramwork;
using GarlaVia.Models;
using GarlaVia.Models.NS_ExchangeContext;
using GarlaVia.Object_Classes;

namespace GarlaVia.Controllers
{
    [Route("api/[controller]")]
    [Consumes("application/xml")]
    [Produces("application/xml")]
    [ApiController]
    public class UtilityController : Controller
    {
        private IConfiguration _configuration;
        private INSDBContextProvider _contextProvider;

        public UtilityController(IConfiguration configuration, INSDBContextProvider contextProvider)
        {
            _contextProvider = contextProvider;
            _configuration = configuration;
            Logger.Initialize(configuration);

        }

        [HttpGet]
        [Route("getLog")]
        public IActionResult GetLog(string date,string navDB)
        {
            // The thread's database is set before validation, ahead of either early return.
            Logger.SetThreadDatabase(navDB);
            if (string.IsNullOrEmpty(date))
            {
                APIErrorResponse response = new(400, "date cannot be null or empty.")
                {
                    Status = "ERROR"
                };
                return Ok(response);
            }

            // Parsing only checks that the date is readable; DocumentService.GetLog receives the
            // original string, not datetimeResult.
            if (!DateTime.TryParse(date, out DateTime datetimeResult))
            {
                APIErrorResponse response = new(400, "Invalid date format. Please provide a valid date in dd-MM-yyyy format.")
                {
                    Status = "ERROR"
                };
                return Ok(response);
            }

            string log = DocumentService.GetLog(date, navDB);
            // Success returns the raw log text, while the failures above return an
            // APIErrorResponse; both go out with HTTP 200.
            return Ok(log);
        }


        [HttpPost]
        [Route("NHR")]
        public IActionResult NHRLookup([FromBody] NHRLookupRequest request,string navDB)
        {
            // Lookups go only to the NHR registries named in the settings "NHRBaseURLs".
            if (!_configuration.GetSection("NHRBaseURLs").Get<string[]>().Contains(request.BaseURL))
            {
                APIErrorResponse response = new(400, "BaseURL is not a configured NHR registry.")
                {
                    Status = "ERROR"
                };
                return Ok(response);
            }
            // The handler is built inside the closure, so it is created only when ActionEnrollment
            // invokes it and only for a base URL that passed the check.
            Func<IAPIResponse> function = () =>
            {
                // Create handler with NHR API base URL  
                NHR_API_Handler nhrHandler = new NHR_API_Handler(request.BaseURL);

                // Call LookupNHRAPI with required parameters  
                return nhrHandler.LookupNHRAPI(request);
            };

            var result = ActionEnrollment.Run(function, navDB);
            return Ok(result);
        }


        [HttpPost]
        [Route("getnewmessages")]
        public IActionResult GetNewMessages(Transaction transaction,string navDB)
        {
            // RunList is used here because this service returns a list of status responses rather
            // than a single IAPIResponse.
            Func<List<DocumentStatusResponse>> function = () => DocumentService.GetNewMessages(transaction, _configuration);
            var result = ActionEnrollment.RunList<DocumentStatusResponse>(function, navDB);
            return Ok(result);
        }

        [HttpPost]
        [Route ("ChangeStatus")]
        public IActionResult ChangeStatus([FromBody] MySQLDBInfo mysqlinfo, string messageUUID, string status, MessageDirection INorOut)
        {
            Func<IAPIResponse> function = () => DocumentService.ChangeDocStatus(mysqlinfo, messageUUID, status, _configuration, INorOut);
            // Passes null for the database name, since this endpoint takes none.
            var result = ActionEnrollment.Run(function, null);
            return Ok(result);
        }
    }
}
