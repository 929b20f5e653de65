using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Shows the connection a hub is reached through.
	/// </summary>
	public class ManageConnection
	{
		/// <summary>
		/// Returns the connection string in the setting named connName, with its secrets masked.
		/// </summary>
		[Function(nameof(DfmGetConnectionInfoFunction))]
		public async Task<HttpResponseData> DfmGetConnectionInfoFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/{connName}-{hubName}/manage-connection")] HttpRequestData req,
			string connName,
			string hubName)
		{
			var connectionString = Environment.GetEnvironmentVariable(connName);
			if (connectionString == null)
			{
				return req.CreateResponse(HttpStatusCode.NotFound);
			}

			connectionString = Regex.Replace(connectionString, "(AccountKey|SharedAccessSignature)=[^;]*", "$1=*****", RegexOptions.IgnoreCase);
			return await req.ReturnJson(new { connName, hubName, connectionString });
		}
	}
}
