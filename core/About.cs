using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Tells which version of the monitor serves which hub.
	/// </summary>
	public class About
	{
		/// <summary>
		/// Returns the core library's version, connName and hubName.
		/// </summary>
		[Function(nameof(DfmAboutFunction))]
		public Task<HttpResponseData> DfmAboutFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/about")] HttpRequestData req,
			string connName,
			string hubName,
			FunctionContext executionContext)
		{
			var version = typeof(About).Assembly.GetName().Version.ToString(3);
			return req.ReturnJson(new { version, connName, hubName });
		}
	}
}
