/*
 * Hooks the executor into host startup. An IHostBuilder extension method registers
 * DirectFunctionExecutor as a singleton IFunctionExecutor. FunctionExecutorAutoStartup calls that
 * method when the worker runs its auto-configure startup types.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Invocation;
using Microsoft.Azure.Functions.Worker.Extensions.Abstractions;
namespace durablefunctionsmonitor.dotnetisolated 
{
	/// <summary>
	/// Startup registration for <see cref="DirectFunctionExecutor" />.
	/// </summary>
	public static class FunctionExecutorHostBuilderExtensions 
	{
		/// <summary>
		/// Registers the generated <see cref="IFunctionExecutor" /> into application startup
		/// </summary>
		public static IHostBuilder ConfigureGeneratedFunctionExecutor(this IHostBuilder builder)
		{
			return builder.ConfigureServices(s =>
			{
				// Singleton lifetime means the type table is built once and one executor serves
				// every invocation, so it must keep no per-invocation state.
				s.AddSingleton<IFunctionExecutor, DirectFunctionExecutor>();
			});
		}
	}
	
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class FunctionExecutorAutoStartup : IAutoConfigureStartup
	{
		public void Configure(IHostBuilder hostBuilder)
        {
            // The return value is dropped, since ConfigureServices queues its callback on this
            // same builder.
            hostBuilder.ConfigureGeneratedFunctionExecutor();
        }
	}
}
