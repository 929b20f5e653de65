using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Lists the hubs the monitor is set to show.
	/// </summary>
	public class TaskHubNames
	{
		/// <summary>
		/// Returns the hub names in app setting DFM_HUB_NAME.
		/// </summary>
		[Function(nameof(DfmGetTaskHubNamesFunction))]
		public Task<HttpResponseData> DfmGetTaskHubNamesFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/task-hub-names")] HttpRequestData req)
		{
			var names = (Environment.GetEnvironmentVariable("DFM_HUB_NAME") ?? "")
				.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			return req.ReturnJson(names);
		}
	}
}
