using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;
using Microsoft.DurableTask.Client;
using Microsoft.DurableTask.Client.Entities;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Cleans up the hub's entity storage.
	/// </summary>
	public class CleanEntityStorage
	{
		/// <summary>
		/// Removes empty entities and releases orphaned locks, as the body asks, and returns both counts.
		/// </summary>
		[Function(nameof(DfmCleanEntityStorageFunction))]
		public async Task<HttpResponseData> DfmCleanEntityStorageFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "post", Route = "api/{connName}-{hubName}/clean-entity-storage")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName)
		{
			var request = await req.ReadJson<CleanEntityStorageRequest>();
			var result = await durableClient.Entities.CleanEntityStorageAsync(request);
			return await req.ReturnJson(new { result.EmptyEntitiesRemoved, result.OrphanedLocksReleased });
		}
	}
}
