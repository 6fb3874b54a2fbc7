/*
 * Exposes inbox operations as XML POST endpoints, each wrapping a DocumentService call in a
 * closure that is handed to ActionEnrollment together with the target Navision database name. The
 * get, fillNavisionStatusTable and getAsync endpoints also pass the company name and the
 * InboxTimeout setting. updateDocumentStatus and getDocument take the database name as a simple
 * parameter rather than from the body. getAsync starts its work in the background and answers
 * before that work finishes.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using GarlaVia.Models.NS_ExchangeContext;
using GarlaVia.Handler_Classes;
using GarlaVia.Object_Classes;
using Microsoft.IdentityModel.Tokens;

namespace GarlaVia.Controllers
{
	[Route("api/[controller]")]
	[Consumes("application/xml")]
	[Produces("application/xml")]
	[ProducesResponseType(200)]
	[ProducesResponseType(400)]
	[ApiController]

	public class InboxController : ControllerBase
	{
		private IConfiguration _configuration;
		private INSDBContextProvider _contextProvider;

		/// <summary>
		/// Logger.Initialize runs on every construction, which in ASP.NET Core happens once per
		/// request by default.
		/// </summary>
		public InboxController(IConfiguration configuration, INSDBContextProvider contextProvider)
		{
			_contextProvider = contextProvider;
			_configuration = configuration;
			Logger.Initialize(configuration);
		}
		[HttpPost]

		[Route("get")]
		public IActionResult Getinbox([FromBody]Transaction inputTransaction)
		{
			// The closure defers the service call until ActionEnrollment invokes it.
			Func<IAPIResponse> function = () => DocumentService.GetNewDocumentsFromInbox(inputTransaction, _configuration, _contextProvider);
			// GetValue returns 0 when InboxTimeout is not configured, and that 0 is what gets
			// passed on.
			int inboxTimeout = _configuration.GetValue<int>("InboxTimeout");
			var result = ActionEnrollment.runAsSingleton(function, typeof(DocumentListResponse), inputTransaction.DatabaseInfo.NavisionDBInfo.Database, inputTransaction.DatabaseInfo.CompanyName, inboxTimeout);
			return Ok(result);
		}

		[HttpPost]
		[Route("fillNavisionStatusTable")]
		public IActionResult FillNavisionStatusTable([FromBody] Transaction inputTransaction, Status status)
		{
			Func<IAPIResponse> function = () => DocumentService.FillNSTSOxalisStatusTables(inputTransaction, status, _configuration, _contextProvider);
			int inboxTimeout = _configuration.GetValue<int>("InboxTimeout");
			var result = ActionEnrollment.runAsSingleton(function, typeof(DocumentListResponse), inputTransaction.DatabaseInfo.NavisionDBInfo.Database, inputTransaction.DatabaseInfo.CompanyName, inboxTimeout);
			return Ok(result);
		}

		[HttpPost]
		[Route("updateDocumentStatus")]
		public IActionResult UpdateDocumentStatus([FromBody] MySQLDBInfo inputMySQLinfo, string messageUUID, string status, string navDB)
		{

			// Unlike the get endpoints, this path needs only the MySQL connection info from the
			// body; the UUID, status and database name come as simple parameters.
			Func<IAPIResponse> function = () => DocumentService.InboxUpdateStatus(messageUUID, status, inputMySQLinfo, _configuration);
			var result = ActionEnrollment.Run(function, navDB);
			return Ok(result);
		}

		[HttpPost]
		[Route("getDocument")]
		public IActionResult GetDocument([FromBody] LoggingDBInfo loggingDBInfo, string messageUUID, string Receiver, string navDB)
		{
			Func<IAPIResponse> function = () => DocumentService.GetDocument(loggingDBInfo, messageUUID, Receiver, _configuration);
			var result = ActionEnrollment.Run(function, navDB);
			return Ok(result);
		}
		[HttpPost]
		[Route("getAsync")]
		public IActionResult getAsync([FromBody] Transaction inputTransaction)
		{
			Func<Task<IAPIResponse>> function = async () => await DocumentService.GetNewDocumentsFromInboxAsync(inputTransaction, _configuration, _contextProvider);      
			int inboxTimeout = _configuration.GetValue<int>("InboxTimeout");
			// The task is discarded, so the OK response below is sent without waiting, and the
			// caller never sees any result or exception from the background run.
			_ = Task.Run(async () => await ActionEnrollment.RunAsSingletonAsync(function, typeof(DocumentListResponse), inputTransaction.DatabaseInfo.NavisionDBInfo.Database, inputTransaction.DatabaseInfo.CompanyName, inboxTimeout));
			return Ok(new APIResponse
			{
				Status = "OK",
				Message = "Running Async",
			});
		}
	}
}
