/*
 * Reads, starts, acts on and renders single instances of the hub named in the route. GetDetails
 * builds the one instance shape that both the details endpoint and the custom-tab renderer use, so
 * a template sees the same fields the page gets. ParseJson turns the stored input, output and
 * custom status into JSON nodes, so they go out as JSON rather than as quoted strings. Request
 * bodies bind to the private records through ReadJson, and an empty body gives a null record,
 * which each handler allows for.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fluid;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;
using Microsoft.DurableTask.Client;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Shows one instance and acts on it.
	/// </summary>
	public class Orchestration
	{
		/// <summary>
		/// Returns the instance with its inputs and outputs; 404 where it is unknown.
		/// </summary>
		[Function(nameof(DfmGetOrchestrationFunction))]
		public async Task<HttpResponseData> DfmGetOrchestrationFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/orchestrations/{instanceId}")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName,
			string instanceId)
		{
			// GetDetails gives null when the client finds no instance with this id, and that null
			// becomes the 404.
			var details = await GetDetails(durableClient, instanceId);
			return details == null ? req.CreateResponse(HttpStatusCode.NotFound) : await req.ReturnJson(details);
		}

		/// <summary>
		/// Returns the instance's history events.
		/// </summary>
		[Function(nameof(DfmGetOrchestrationHistoryFunction))]
		public async Task<HttpResponseData> DfmGetOrchestrationHistoryFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/orchestrations/{instanceId}/history")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName,
			string instanceId)
		{
			var history = await durableClient.GetOrchestrationHistoryAsync(instanceId);
			// Each event becomes a flat object, with EventType written out as its enum name.
			return await req.ReturnJson(history.Select(e => new
			{
				timestamp = e.Timestamp,
				eventType = e.EventType.ToString(),
				eventId = e.EventId,
				// Only some event types carry a name, each on its own subclass
				name = e.GetType().GetProperty("Name")?.GetValue(e),
			}));
		}

		/// <summary>
		/// Schedules a new instance from body {name, id?, data?} and returns its id; 400 where name is empty.
		/// </summary>
		[Function(nameof(DfmStartNewOrchestrationFunction))]
		public async Task<HttpResponseData> DfmStartNewOrchestrationFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "post", Route = "api/{connName}-{hubName}/orchestrations")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName)
		{
			var request = await req.ReadJson<StartRequest>();
			// An empty or whitespace body makes request null, so a missing body and a missing name
			// both end here with 400.
			if (string.IsNullOrEmpty(request?.Name))
			{
				return req.CreateResponse(HttpStatusCode.BadRequest);
			}

			// The id returned is the one the client scheduled the instance under, which is
			// request.Id when the body gives one.
			var instanceId = await durableClient.ScheduleNewOrchestrationInstanceAsync(request.Name, request.Data, new Microsoft.DurableTask.StartOrchestrationOptions(request.Id));
			return await req.ReturnJson(new { instanceId });
		}

		/// <summary>
		/// Terminates, raises an event to, suspends, resumes, restarts or purges the instance; 400 for another action.
		/// </summary>
		[Function(nameof(DfmPostOrchestrationFunction))]
		public async Task<HttpResponseData> DfmPostOrchestrationFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "post", Route = "api/{connName}-{hubName}/orchestrations/{instanceId}/{action}")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName,
			string instanceId,
			string action)
		{
			// The body is read before the action is known, so all actions share one record; with
			// no body, every field below is null or false.
			var request = await req.ReadJson<ActionRequest>();
			switch (action)
			{
				case "terminate":
					await durableClient.TerminateInstanceAsync(instanceId, request?.Reason);
					break;
				case "raise-event":
					await durableClient.RaiseEventAsync(instanceId, request?.Name, request?.Data);
					break;
				case "suspend":
					await durableClient.SuspendInstanceAsync(instanceId, request?.Reason);
					break;
				case "resume":
					await durableClient.ResumeInstanceAsync(instanceId, request?.Reason);
					break;
				case "restart":
					// instanceId is replaced by the id RestartAsync returns, so the reply names
					// the new instance when a new id was asked for; the comparison with true turns
					// a null request into false.
					instanceId = await durableClient.RestartAsync(instanceId, request?.RestartWithNewInstanceId == true);
					break;
				case "purge":
					var result = await durableClient.PurgeInstanceAsync(instanceId);
					// Purge replies with a count instead of an id, so it returns here and skips
					// the shared reply below.
					return await req.ReturnJson(new { instancesDeleted = result.PurgedInstanceCount });
				// Action names are matched exactly and case-sensitively, so "Terminate" falls
				// through to 400.
				default:
					return req.CreateResponse(HttpStatusCode.BadRequest);
			}
			return await req.ReturnJson(new { instanceId });
		}

		/// <summary>
		/// Renders the Liquid template {templateName}.liquid from DFM_CUSTOM_FOLDER with the instance's details;
		/// 404 where the instance or the template is missing.
		/// </summary>
		[Function(nameof(DfmGetOrchestrationTabMarkupFunction))]
		public async Task<HttpResponseData> DfmGetOrchestrationTabMarkupFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/orchestrations/{instanceId}/custom-tab-markup/{templateName}")] HttpRequestData req,
			[DurableClient(TaskHub = "{hubName}", ConnectionName = "{connName}")] DurableTaskClient durableClient,
			string connName,
			string hubName,
			string instanceId,
			string templateName)
		{
			// With DFM_CUSTOM_FOLDER unset the folder part is empty and the template is looked up
			// relative to the process's working directory.
			var path = Path.Combine(Environment.GetEnvironmentVariable("DFM_CUSTOM_FOLDER") ?? "", templateName + ".liquid");
			var details = await GetDetails(durableClient, instanceId);
			// A missing instance and a missing template give the same 404.
			if (details == null || !File.Exists(path))
			{
				return req.CreateResponse(HttpStatusCode.NotFound);
			}

			var template = new FluidParser().Parse(await File.ReadAllTextAsync(path));
			var response = req.CreateResponse(HttpStatusCode.OK);
			response.Headers.Add("Content-Type", "text/html; charset=utf-8");
			// The details go through the same camelCase options as ReturnJson, so templates see
			// names such as runtimeStatus and customStatus.
			await response.WriteStringAsync(await template.RenderAsync(new TemplateContext(JsonSerializer.SerializeToNode(details, Globals.JsonOptions))));
			return response;
		}

		/// <summary>
		/// Passing true asks the client for inputs and outputs; the field names match the list
		/// items of the instances endpoint, plus the payloads and failureDetails.
		/// </summary>
		private static async Task<object> GetDetails(DurableTaskClient durableClient, string instanceId)
		{
			var instance = await durableClient.GetInstanceAsync(instanceId, true);
			return instance == null ? null : new
			{
				instanceId = instance.InstanceId,
				name = instance.Name,
				runtimeStatus = instance.RuntimeStatus,
				createdTime = instance.CreatedAt,
				lastUpdatedTime = instance.LastUpdatedAt,
				input = ParseJson(instance.SerializedInput),
				output = ParseJson(instance.SerializedOutput),
				customStatus = ParseJson(instance.SerializedCustomStatus),
				failureDetails = instance.FailureDetails,
			};
		}

		/// <summary>
		/// Null stays null and valid JSON becomes a node: stored text "abc" (with quotes) parses to
		/// a JSON string, while bare abc fails to parse and is wrapped as the string "abc".
		/// </summary>
		private static JsonNode ParseJson(string json)
		{
			try
			{
				return json == null ? null : JsonNode.Parse(json);
			}
			catch (JsonException)
			{
				// A failed instance's output is its error text
				return JsonValue.Create(json);
			}
		}

		/// <summary>
		/// The web defaults bind case-insensitively, so a body such as {"name": "Hello"} fills
		/// Name.
		/// </summary>
		private record StartRequest(string Name, string Id, JsonNode Data);

		/// <summary>
		/// One shape serves every action, and each case reads only the fields it needs: Reason for
		/// terminate, suspend and resume, Name and Data for raise-event.
		/// </summary>
		private record ActionRequest(string Reason, string Name, JsonNode Data, bool RestartWithNewInstanceId);
	}
}
