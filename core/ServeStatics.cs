using System.Net;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Serves the page's static files.
	/// </summary>
	public class ServeStatics
	{
		private static readonly string Root = Path.Combine(Path.GetDirectoryName(typeof(ServeStatics).Assembly.Location), "DfmStatics");

		private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
		{
			{ ".html", "text/html; charset=utf-8" },
			{ ".js", "application/javascript" },
			{ ".css", "text/css" },
			{ ".json", "application/json" },
		};

		/// <summary>
		/// Returns the file p1/p2/p3 from the statics folder, or index.html where none is named.
		/// </summary>
		[Function(nameof(DfmServeStaticsFunction))]
		public async Task<HttpResponseData> DfmServeStaticsFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "dfm/{p1?}/{p2?}/{p3?}")] HttpRequestData req,
			string p1,
			string p2,
			string p3)
		{
			var path = Path.GetFullPath(Path.Combine(Root, p1 ?? "", p2 ?? "", p3 ?? ""));

			// Never a file outside the statics folder
			if (!path.StartsWith(Root + Path.DirectorySeparatorChar) || !File.Exists(path))
			{
				path = Path.Combine(Root, "index.html");
			}

			var response = req.CreateResponse(HttpStatusCode.OK);
			response.Headers.Add("Content-Type", ContentTypes.GetValueOrDefault(Path.GetExtension(path).ToLowerInvariant(), "application/octet-stream"));
			await response.WriteBytesAsync(await File.ReadAllBytesAsync(path));
			return response;
		}
	}
}
