/*
 * Runs the Durable Task worker extension's startup configuration on the application builder. Any
 * exception from it is written to standard error instead of ending this Configure call.
 */
using System;
using Microsoft.Azure.Functions.Worker.Core;
using Microsoft.Azure.Functions.Worker.Extensions.DurableTask;
using System.ComponentModel;
namespace durablefunctionsmonitor.dotnetisolated
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    class WorkerExtensionStartupCodeExecutor : WorkerExtensionStartup
    {
        /// <summary>
        /// Implementation of [WorkerExtensionStartup].Configure.
        /// </summary>
        public override void Configure(Microsoft.Azure.Functions.Worker.IFunctionsWorkerApplicationBuilder applicationBuilder)
        {
            // Exceptions are caught and printed with their details, not rethrown. Registrations
            // the extension made before a failure stay on the builder; later ones are skipped.
            try
            {
                new Microsoft.Azure.Functions.Worker.Extensions.DurableTask.DurableTaskExtensionStartup().Configure(applicationBuilder);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error calling Configure on Microsoft.Azure.Functions.Worker.Extensions.DurableTask.DurableTaskExtensionStartup instance." + e);
            }
        }
    }
}
