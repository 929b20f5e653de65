using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Helpers shared by the handlers.
	/// </summary>
	public static class Globals
	{
		/// <summary>
		/// camelCase out, case-insensitive in, enums by name.
		/// </summary>
		public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
		{
			Converters = { new JsonStringEnumConverter() }
		};

		/// <summary>
		/// Writes a value as a JSON response.
		/// </summary>
		public static async Task<HttpResponseData> ReturnJson(this HttpRequestData req, object value)
		{
			var response = req.CreateResponse(HttpStatusCode.OK);
			response.Headers.Add("Content-Type", "application/json");
			await response.WriteStringAsync(JsonSerializer.Serialize(value, JsonOptions));
			return response;
		}

		/// <summary>
		/// Reads the request body as JSON; an empty body gives the default.
		/// </summary>
		public static async Task<T> ReadJson<T>(this HttpRequestData req)
		{
			var body = await req.ReadAsStringAsync();
			return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions);
		}
	}
}
