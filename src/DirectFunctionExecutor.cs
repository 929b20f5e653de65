/*
 * Routes each function invocation to its handler method. The invoked function's entry point name
 * picks a branch. Inputs are bound by the worker, and the activator supplies an instance of the
 * handler class. The awaited return value then becomes the invocation result. Handler classes come
 * from a table keyed by full type name, built once when the executor is created. Because the host
 * registration makes the executor a singleton, that table lives for the life of the host.
 * Arguments reach each handler by position, so the order of bound values must match each method's
 * parameter order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Context.Features;
using Microsoft.Azure.Functions.Worker.Invocation;
using Microsoft.Azure.Functions.Worker.Converters;
using Microsoft.Azure.Functions.Worker.Extensions.Abstractions;
using Microsoft.Azure.Functions.Worker.Extensions.Http;
using Microsoft.Azure.Functions.Worker.Extensions.DurableTask;
using Microsoft.DurableTask.Entities;
using Microsoft.DurableTask.Client.Entities;
using DurableFunctionsMonitor.DotNetIsolated;
namespace durablefunctionsmonitor.dotnetisolated 
{
	/// <summary>
	/// Calls every handler method directly with explicit casts. Supporting a new function therefore
	/// needs both a table entry and a matching branch in ExecuteAsync.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	class DirectFunctionExecutor : IFunctionExecutor 
	{
		/// <summary>
		/// Supplies handler instances. It is handed the function context on every call, so an
		/// instance is requested per invocation and never held by the executor.
		/// </summary>
		private readonly IFunctionActivator _functionActivator;
		/// <summary>
		/// Maps a full type name to the Type resolved from its assembly-qualified name while the
		/// executor is constructed. ExecuteAsync looks up by key only, and a key absent here throws
		/// KeyNotFoundException. HttpRoot resolves from a different assembly than the other twelve
		/// entries.
		/// </summary>
		private readonly Dictionary<string, Type> types = new Dictionary<string, Type> {
				{"DurableFunctionsMonitor.DotNetIsolated.HttpRoot", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.HttpRoot, durablefunctionsmonitor.dotnetisolated, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.About", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.About, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.CleanEntityStorage", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.CleanEntityStorage, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.DeleteTaskHub", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.DeleteTaskHub, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.EasyAuthConfig", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.EasyAuthConfig, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.FunctionMap", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.FunctionMap, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.IdSuggestions", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.IdSuggestions, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.ManageConnection", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.ManageConnection, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.Orchestration", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.Orchestration, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.Orchestrations", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.Orchestrations, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.PurgeHistory", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.PurgeHistory, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.ServeStatics", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.ServeStatics, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
				{"DurableFunctionsMonitor.DotNetIsolated.TaskHubNames", Type.GetType("DurableFunctionsMonitor.DotNetIsolated.TaskHubNames, durablefunctionsmonitor.dotnetisolated.core, Version=6.7.1.0, Culture=neutral, PublicKeyToken=null")},
			};

	    /// <summary>
	    /// Receives the activator through dependency injection when the host resolves
	    /// IFunctionExecutor.
	    /// </summary>
	    public DirectFunctionExecutor(IFunctionActivator functionActivator)
        {
            // A null activator fails here, when the executor is built, instead of with a null
            // dereference inside ExecuteAsync.
            _functionActivator = functionActivator ?? throw new ArgumentNullException(nameof(functionActivator));
        }

	    /// <summary>
	    /// Binds all inputs first, then compares the definition's EntryPoint, a class full name
	    /// plus method name, against each supported entry point in turn. The first match runs. If
	    /// none matches, no handler is called and the invocation result is left untouched.
	    /// </summary>
	    public async ValueTask ExecuteAsync(FunctionContext context)
		{
			// The input binding feature comes from the context's feature collection. Binding has
			// to finish before any branch runs, because every branch reads the bound values by
			// index.
			var bindingFeature = context.Features.Get<IFunctionInputBindingFeature>();
			
			var functionInputs = await bindingFeature.BindFunctionInputAsync(context);

			// Holds one bound object per parameter, in parameter order. For example, for
			// DfmGetIdSuggestionsFunction, index 0 is the HTTP request, index 1 is the
			// DurableTaskClient, and indexes 2 to 4 are strings.
			var arguments = functionInputs.Values;

			// Ordinal comparison is case-sensitive, so an entry point differing from these
			// literals only in letter case matches no branch.
			if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.HttpRoot.ServeDfMonStatics", StringComparison.Ordinal)) 
			{
				// The Type is taken from the table by key, so this class resolves through its
				// assembly-qualified name in the HttpRoot assembly.
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.HttpRoot"];
				// The activator builds the instance with the current context. The as-cast gives
				// the concrete class, so the method below is called without reflection.
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.HttpRoot);
				// The result holder is fetched before the call and filled only after the handler
				// completes. An exception from the handler leaves Value unassigned and propagates
				// out of ExecuteAsync.
				var result = context.GetInvocationResult();
				// Passes four bound values: the HTTP request, then three strings, cast in the same
				// order as the method's parameters.
				var invocationResult = await instance.ServeDfMonStatics
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(string)arguments[1],
					(string)arguments[2],
					(string)arguments[3]					
				);
				// Stores the handler's returned object as this invocation's output for the worker
				// to send back.
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.About.DfmAboutFunction", StringComparison.Ordinal)) 
			{
				// About is looked up under its own key and resolved from the core assembly, like
				// every entry except HttpRoot.
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.About"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.About);
				var result = context.GetInvocationResult();
				// The fourth bound value is cast to FunctionContext, so the binding for this
				// function supplies a context object in position 3.
				var invocationResult = await instance.DfmAboutFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(string)arguments[1],
					(string)arguments[2],
					(Microsoft.Azure.Functions.Worker.FunctionContext)arguments[3]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.CleanEntityStorage.DfmCleanEntityStorageFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.CleanEntityStorage"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.CleanEntityStorage);
				var result = context.GetInvocationResult();
				// Position 1 holds the DurableTaskClient bound for this function. The two strings
				// in positions 2 and 3 follow it.
				var invocationResult = await instance.DfmCleanEntityStorageFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.DeleteTaskHub.DfmDeleteTaskHubFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.DeleteTaskHub"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.DeleteTaskHub);
				var result = context.GetInvocationResult();
				// Same argument shape as the entity-storage branch: request, DurableTaskClient,
				// two strings.
				var invocationResult = await instance.DfmDeleteTaskHubFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.EasyAuthConfig.DfmGetEasyAuthConfigFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.EasyAuthConfig"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.EasyAuthConfig);
				var result = context.GetInvocationResult();
				// Only position 0, the request, is passed. Any further bound values are not read.
				var invocationResult = await instance.DfmGetEasyAuthConfigFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.FunctionMap.DfmGetFunctionMap", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.FunctionMap"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.FunctionMap);
				var result = context.GetInvocationResult();
				// Request plus two strings. There is no durable client at position 1 here, unlike
				// the branches that take one.
				var invocationResult = await instance.DfmGetFunctionMap
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(string)arguments[1],
					(string)arguments[2]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.IdSuggestions.DfmGetIdSuggestionsFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.IdSuggestions"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.IdSuggestions);
				var result = context.GetInvocationResult();
				// Five values are read: request, DurableTaskClient, and three strings in positions
				// 2 to 4.
				var invocationResult = await instance.DfmGetIdSuggestionsFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3],
					(string)arguments[4]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.ManageConnection.DfmGetConnectionInfoFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.ManageConnection"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.ManageConnection);
				var result = context.GetInvocationResult();
				// Same shape as the function-map branch: request followed by two strings.
				var invocationResult = await instance.DfmGetConnectionInfoFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(string)arguments[1],
					(string)arguments[2]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.Orchestration.DfmGetOrchestrationFunction", StringComparison.Ordinal)) 
			{
				// Orchestration backs five entry points in a row. Each branch asks the activator
				// for its own instance for that invocation, so this executor shares no handler
				// object between them.
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.Orchestration"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.Orchestration);
				var result = context.GetInvocationResult();
				var invocationResult = await instance.DfmGetOrchestrationFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3],
					(string)arguments[4]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.Orchestration.DfmGetOrchestrationHistoryFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.Orchestration"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.Orchestration);
				var result = context.GetInvocationResult();
				// Same five-value shape as DfmGetOrchestrationFunction, but a different method on
				// the same class.
				var invocationResult = await instance.DfmGetOrchestrationHistoryFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3],
					(string)arguments[4]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.Orchestration.DfmStartNewOrchestrationFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.Orchestration"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.Orchestration);
				var result = context.GetInvocationResult();
				// Reads four values, one string fewer than the neighbouring Orchestration
				// branches, so index 4 is not touched.
				var invocationResult = await instance.DfmStartNewOrchestrationFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.Orchestration.DfmPostOrchestrationFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.Orchestration"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.Orchestration);
				var result = context.GetInvocationResult();
				// The widest call: request, DurableTaskClient, and four strings in positions 2 to
				// 5, so the binding must yield at least six values.
				var invocationResult = await instance.DfmPostOrchestrationFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3],
					(string)arguments[4],
					(string)arguments[5]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.Orchestration.DfmGetOrchestrationTabMarkupFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.Orchestration"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.Orchestration);
				var result = context.GetInvocationResult();
				// Also reads six values, matching DfmPostOrchestrationFunction's layout.
				var invocationResult = await instance.DfmGetOrchestrationTabMarkupFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3],
					(string)arguments[4],
					(string)arguments[5]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.Orchestrations.DfmGetOrchestrationsFunction", StringComparison.Ordinal)) 
			{
				// Orchestrations, plural, is a separate table entry from Orchestration. Swapping
				// the two keys would create the wrong class, and the as-cast would then give null.
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.Orchestrations"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.Orchestrations);
				var result = context.GetInvocationResult();
				var invocationResult = await instance.DfmGetOrchestrationsFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.PurgeHistory.DfmPurgeHistoryFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.PurgeHistory"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.PurgeHistory);
				var result = context.GetInvocationResult();
				// Request, DurableTaskClient, then two strings, the same layout as the list and
				// entity-storage branches.
				var invocationResult = await instance.DfmPurgeHistoryFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(Microsoft.DurableTask.Client.DurableTaskClient)arguments[1],
					(string)arguments[2],
					(string)arguments[3]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.ServeStatics.DfmServeStaticsFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.ServeStatics"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.ServeStatics);
				var result = context.GetInvocationResult();
				// Same argument shape as HttpRoot.ServeDfMonStatics, but the call goes to a
				// different class and method.
				var invocationResult = await instance.DfmServeStaticsFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0],
					(string)arguments[1],
					(string)arguments[2],
					(string)arguments[3]					
				);
				result.Value = invocationResult;
			}
			else if (string.Equals(context.FunctionDefinition.EntryPoint,"DurableFunctionsMonitor.DotNetIsolated.TaskHubNames.DfmGetTaskHubNamesFunction", StringComparison.Ordinal)) 
			{
				var targetType = types["DurableFunctionsMonitor.DotNetIsolated.TaskHubNames"];
				var instance = (_functionActivator.CreateInstance(targetType, context) as DurableFunctionsMonitor.DotNetIsolated.TaskHubNames);
				var result = context.GetInvocationResult();
				// Only the request is passed, as in the EasyAuth branch.
				var invocationResult = await instance.DfmGetTaskHubNamesFunction
				(
					(Microsoft.Azure.Functions.Worker.Http.HttpRequestData)arguments[0]					
				);
				// Last branch. An entry point that reaches past it gets no handler call and no
				// result value.
				result.Value = invocationResult;
			}
		}
	}
}
