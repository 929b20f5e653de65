using System.Threading.Tasks;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Serves the page at the app's root.
	/// </summary>
	public class HttpRoot
	{
		/// <summary>
		/// Hands the request on to <see cref="ServeStatics" />.
		/// </summary>
		[Function(nameof(ServeDfMonStatics))]
		public Task<HttpResponseData> ServeDfMonStatics(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "{p1?}/{p2?}/{p3?}")] HttpRequestData req,
			string p1,
			string p2,
			string p3)
		{
			return new ServeStatics().DfmServeStaticsFunction(req, p1, p2, p3);
		}
	}
}
