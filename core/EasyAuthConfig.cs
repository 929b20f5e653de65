using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Http;

namespace DurableFunctionsMonitor.DotNetIsolated
{
	/// <summary>
	/// Gives the page the sign-in settings it needs.
	/// </summary>
	public class EasyAuthConfig
	{
		/// <summary>
		/// Returns clientId and authority from WEBSITE_AUTH_CLIENT_ID and WEBSITE_AUTH_OPENID_ISSUER.
		/// </summary>
		[Function(nameof(DfmGetEasyAuthConfigFunction))]
		public Task<HttpResponseData> DfmGetEasyAuthConfigFunction(
			[HttpTrigger(AuthorizationLevel.Anonymous, "get", Route = "api/easyauth-config")] HttpRequestData req)
		{
			return req.ReturnJson(new
			{
				clientId = Environment.GetEnvironmentVariable("WEBSITE_AUTH_CLIENT_ID"),
				authority = Environment.GetEnvironmentVariable("WEBSITE_AUTH_OPENID_ISSUER"),
			});
		}
	}
}
