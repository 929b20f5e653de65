using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;
using Microsoft.DurableTask.Client;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Purges instances by created time and status.
	/// </summary>
	public class PurgeHistory
	{
		/// <summary>
		/// Purges the instances that match body {timeFrom, timeTill, statuses} and returns their count.
		/// </summary>
		[Function(nameof(DfmPurgeHistoryFunction))]
		public async Task<HttpResponseData> DfmPurgeHistoryFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "post", Route = "api/{connName}-{hubName}/purge-history")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName)
		{
			var request = await req.ReadJson<PurgeHistoryRequest>();
			var result = await durableClient.PurgeAllInstancesAsync(new PurgeInstancesFilter(request?.TimeFrom, request?.TimeTill, request?.Statuses));
			return await req.ReturnJson(new { instancesDeleted = result.PurgedInstanceCount });
		}

		private record PurgeHistoryRequest(DateTimeOffset? TimeFrom, DateTimeOffset? TimeTill, OrchestrationRuntimeStatus[] Statuses);
	}
}
