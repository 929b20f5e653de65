using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Core;
using Microsoft.Extensions.Hosting;

// The worker runs extension startups only for the type this attribute names.
[assembly: WorkerExtensionStartupCodeExecutorInfo(typeof(durablefunctionsmonitor.dotnetisolated.WorkerExtensionStartupCodeExecutor))]

new HostBuilder().ConfigureFunctionsWorkerDefaults().Build().Run();
