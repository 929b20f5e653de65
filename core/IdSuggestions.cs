using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;
using Microsoft.DurableTask.Client;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Suggests instance ids as the user types.
	/// </summary>
	public class IdSuggestions
	{
		/// <summary>
		/// Returns up to 50 instance ids that start with prefix.
		/// </summary>
		[Function(nameof(DfmGetIdSuggestionsFunction))]
		public async Task<HttpResponseData> DfmGetIdSuggestionsFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/id-suggestions/{prefix}")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName,
			string prefix)
		{
			var ids = await durableClient.GetAllInstancesAsync(new OrchestrationQuery(InstanceIdPrefix: prefix, PageSize: 50))
				.Take(50)
				.Select(i => i.InstanceId)
				.ToArrayAsync();
			return await req.ReturnJson(ids);
		}
	}
}
