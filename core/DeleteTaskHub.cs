using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;
using Microsoft.DurableTask.Client;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Removes a hub's data.
	/// </summary>
	public class DeleteTaskHub
	{
		/// <summary>
		/// Purges every instance of the hub and returns their count.
		/// </summary>
		[Function(nameof(DfmDeleteTaskHubFunction))]
		public async Task<HttpResponseData> DfmDeleteTaskHubFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "post", Route = "api/{connName}-{hubName}/delete-task-hub")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName)
		{
			var result = await durableClient.PurgeAllInstancesAsync(new PurgeInstancesFilter());
			return await req.ReturnJson(new { instancesDeleted = result.PurgedInstanceCount });
		}
	}
}
