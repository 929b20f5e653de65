using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Serves the map of the app's functions that the page draws.
	/// </summary>
	public class FunctionMap
	{
		/// <summary>
		/// Returns dfm-func-map.{hubName}.json, else dfm-func-map.json, from DFM_CUSTOM_FOLDER.
		/// </summary>
		[Function(nameof(DfmGetFunctionMap))]
		public async Task<HttpResponseData> DfmGetFunctionMap(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/function-map")] HttpRequestData req,
			string connName,
			string hubName)
		{
			var folder = Environment.GetEnvironmentVariable("DFM_CUSTOM_FOLDER") ?? "";
			var path = Path.Combine(folder, $"dfm-func-map.{hubName}.json");
			if (!File.Exists(path))
			{
				path = Path.Combine(folder, "dfm-func-map.json");
			}
			if (folder == "" || !File.Exists(path))
			{
				return req.CreateResponse(HttpStatusCode.NotFound);
			}

			return await req.ReturnJson(JsonNode.Parse(await File.ReadAllTextAsync(path)));
		}
	}
}
