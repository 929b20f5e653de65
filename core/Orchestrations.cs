/*
 * Lists a hub's instances for the page. Status names from the query are checked first, and any
 * unknown name stops the request with 400. Every instance matching the time and status filter is
 * then fetched, and sorting and paging happen in memory on that full list.
 */
using System.Net;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;
using Microsoft.DurableTask.Client;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Lists a hub's instances.
	/// </summary>
	public class Orchestrations
	{
		/// <summary>
		/// Returns the instances filtered by timeFrom, timeTill and runtimeStatus, newest first, paged by $top and $skip.
		/// </summary>
		[Function(nameof(DfmGetOrchestrationsFunction))]
		public async Task<HttpResponseData> DfmGetOrchestrationsFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/orchestrations")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName)
		{
			var query = req.Query;
			var statuses = new List<OrchestrationRuntimeStatus>();
			// runtimeStatus is comma-separated and case-insensitive: "running,completed" gives
			// Running and Completed, and no parameter gives an empty list.
			foreach (var name in query["runtimeStatus"]?.Split(',') ?? [])
			{
				// IsDefined turns away numeric strings such as "99", which TryParse accepts.
				if (!Enum.TryParse(name, true, out OrchestrationRuntimeStatus status) || !Enum.IsDefined(status))
				{
					return req.CreateResponse(HttpStatusCode.BadRequest);
				}
				statuses.Add(status);
			}

			var filter = new OrchestrationQuery(
				CreatedFrom: query["timeFrom"] is string from ? DateTimeOffset.Parse(from) : null,
				CreatedTo: query["timeTill"] is string till ? DateTimeOffset.Parse(till) : null,
				Statuses: statuses);

			// $skip and $top count after the newest-first sort, so $skip=20&$top=10 gives the 21st
			// to 30th newest; values that aren't numbers mean no skip and no limit.
			var instances = await durableClient.GetAllInstancesAsync(filter).ToListAsync();
			var page = instances
				.OrderByDescending(i => i.CreatedAt)
				.Skip(int.TryParse(query["$skip"], out var skip) ? skip : 0)
				.Take(int.TryParse(query["$top"], out var top) ? top : int.MaxValue)
				.Select(i => new
				{
					instanceId = i.InstanceId,
					name = i.Name,
					runtimeStatus = i.RuntimeStatus,
					createdTime = i.CreatedAt,
					lastUpdatedTime = i.LastUpdatedAt,
				});
			return await req.ReturnJson(page);
		}
	}
}
