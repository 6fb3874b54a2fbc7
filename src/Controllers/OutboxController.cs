/*
 * Sends outbound documents and reports their progress through XML POST endpoints. Send first
 * builds the Navision, MySQL, logging-database and Outbox handlers from the request, and answers
 * with an ERROR response if any constructor throws. How it then runs the send depends on
 * waitResponse and the EnableRealAsync setting: through ActionEnrollment with a wait for the
 * result, as a background task, or awaited directly. Each of the three send paths disposes the
 * logging database's EF resources once the send ends. The other endpoints wrap a DocumentService
 * query in ActionEnrollment.Run, keyed by a database name.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using GarlaVia.Handler_Classes;
using GarlaVia.Handler_Classes.DB_EntityFramwork;
using GarlaVia.Models.NS_ExchangeContext;
using GarlaVia.Object_Classes;

namespace GarlaVia.Controllers
{
    [Route("api/[controller]")]
    [Consumes("application/xml")]
    [Produces("application/xml")]
    [ApiController]
	public class OutboxController : ControllerBase
	{
		private IConfiguration _configuration;
		private INSDBContextProvider _contextProvider;

		public OutboxController(IConfiguration configuration, INSDBContextProvider contextProvider)
		{
			_contextProvider = contextProvider;
			_configuration = configuration;
			Logger.Initialize(configuration);
		}

		[HttpPost]
		[Route("send")]
		public async Task<IActionResult> Send([FromBody] Transaction inputTransaction, bool waitResponse)
		{
			NavisionDBHandler navisionDB;   
			MySQLHandler oxalisDB;
			LoggingDB loggingDB;
			Outbox outbox;
			
			// All four handlers are built up front, so an exception from any constructor is
			// answered with an ERROR response before any sending starts.
			try
            {
				navisionDB = new(_contextProvider, _configuration, inputTransaction.DatabaseInfo.NavisionDBInfo, inputTransaction.DatabaseInfo.CompanyName, _configuration.GetValue<bool>("useSSL"), _configuration.GetValue<bool>("MultiSubnetFailover"), _configuration.GetValue<string>("MultiSubnetNavSqlServer"));
				oxalisDB = new(inputTransaction.DatabaseInfo.MySQLInfo, _configuration);
				loggingDB = new(inputTransaction.DatabaseInfo.LoggingDBInfo, _configuration.GetValue<bool>("useSSL"), _configuration.GetValue<bool>("MultiSubnetFailover"));
				outbox = new(inputTransaction.OxalisLoginInfo);				
			}
			catch (Exception e)
			{
				APIResponse response = new()
				{
					Status = "ERROR",
					Message = "Error in input parameters: " + (e.Message)
				};
				Logger.Error("Could not create DB handlers", e);
				// Errors are still returned with HTTP 200; the failure shows only in the Status
				// field.
				return Ok(response);
			}

			if (waitResponse)
			{
				Func<Task<IAPIResponse>> function = async () =>
				{
					try
					{
						return await DocumentService.SendDocumentAsync(inputTransaction, _configuration, navisionDB, oxalisDB, loggingDB, outbox);
					}
					finally
					{
						// The finally block releases the logging database's EF resources whether
						// the send succeeds or throws.
						loggingDB.DisposeEF();
					}
				};

				IAPIResponse result = await ActionEnrollment.RunAsync(function, inputTransaction.DatabaseInfo.NavisionDBInfo.Database);
				return Ok(result);
			}
			else
			{
				if (_configuration.GetValue<bool>("EnableRealAsync"))
				{
					// The handlers captured here stay in use after the response has been sent, and
					// the outcome of the discarded task is never observed.
					_ = Task.Run(async () => 
					{
                        Func<Task<IAPIResponse>> function = async () =>
                        {
                            try
                            {
                                return await DocumentService.SendDocumentAsync(inputTransaction, _configuration, navisionDB, oxalisDB, loggingDB, outbox);
                            }
                            finally
                            {
                                loggingDB.DisposeEF();
                            }
                        };
                        await ActionEnrollment.RunAsync(function, inputTransaction.DatabaseInfo.NavisionDBInfo.Database);
                    });
				}
				else
				{
					// With EnableRealAsync off (also the case when the setting is missing), the
					// send is awaited here, so the OK reply below goes out only after it finishes.
					try
					{
						await DocumentService.SendDocumentAsync(inputTransaction, _configuration, navisionDB, oxalisDB, loggingDB, outbox);
					}
					finally
					{
						loggingDB.DisposeEF();
					}
				}
				return Ok(new APIResponse
				{
					Status = "OK",
					Message = "Running Send Async",
				});
			}
		}

		[HttpPost]
		[Route("getUpdates")]
		public IActionResult GetOutboxUpdates([FromBody] Transaction inputTransaction, INSDBContextProvider contextProvider)
		{
			Func<IAPIResponse> function = () => DocumentService.GetDocumentUpdatesFromOutbox(inputTransaction, _configuration, contextProvider);
			var result = ActionEnrollment.Run(function, inputTransaction.DatabaseInfo.NavisionDBInfo.Database);
			return Ok(result);
		}

		[HttpPost]
		[Route("GetMessageStatus")]
		public IActionResult GetMessageStatus([FromBody] MySQLDBInfo mySQLInfo, string messageUUID, string navDB)
		{
			// A null or empty UUID short-circuits to an UNSENT status without calling
			// DocumentService.
			if (messageUUID.IsNullOrEmpty())
			{
				APIResponse response = new DocumentStatusResponse(messageUUID, "OK", "UNSENT");
				return Ok(response);
			}
			Func<IAPIResponse> function = () => DocumentService.GetDocumentStatus(messageUUID, mySQLInfo, _configuration);
			var result = ActionEnrollment.Run(function, navDB);
			return Ok(result);
		}

	}
}
