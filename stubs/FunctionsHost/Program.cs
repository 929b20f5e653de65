// A stand-in for the Azure Functions host, which can't be installed here: it reads the app folder, starts the worker,
// speaks FunctionRpc with it, maps its HTTP routes, binds the DurableTaskClient and serves an in-memory Durable Task
// backend, with a few orchestrators of its own. The backend keeps one store for every hub name.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using AzureFunctionsRpcMessages;
using DurableTask.Core;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.DurableTask;
using Microsoft.DurableTask.Testing.Sidecar;
using Microsoft.DurableTask.Testing.Sidecar.Grpc;
using Microsoft.DurableTask.Worker;
using Microsoft.Extensions.Options;
using Case = AzureFunctionsRpcMessages.StreamingMessage.ContentOneofCase;
using P = Microsoft.DurableTask.Protobuf;

const int HttpPort = 7071, GrpcPort = 7072;
var grpcUrl = $"http://127.0.0.1:{GrpcPort}/";
// The app folder: the first argument, else the app's own build output beside this one
var appDir = Path.GetFullPath(args.FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net10.0"));
JsonNode ReadJson(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(appDir, name)));
var functions = ReadJson("functions.metadata").AsArray();
var routePrefix = (string)ReadJson("host.json")["extensions"]?["http"]?["routePrefix"] ?? "api";

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k =>
{
	k.ListenLocalhost(HttpPort);
	// h2c needs a port of its own
	k.ListenLocalhost(GrpcPort, o => o.Protocols = HttpProtocols.Http2);
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Host.ConfigureHostOptions(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
builder.Services.AddGrpc();
builder.Services.AddSingleton<RecordingOrchestrationService>();
builder.Services.AddSingleton<Sidecar>();
builder.Services.AddDurableTaskWorker(b =>
{
	b.AddTasks(r =>
	{
		r.AddOrchestratorFunc<string, string>("Hello", (ctx, name) => ctx.CallActivityAsync<string>("SayHello", name));
		r.AddActivityFunc<string, string>("SayHello", (ctx, name) => $"Hello, {name}!");
		r.AddOrchestratorFunc<object, object>("Fail", (ctx, input) => throw new InvalidOperationException("Failed on purpose"));
		r.AddOrchestratorFunc<object, object>("WaitForEvent", (ctx, input) => ctx.WaitForExternalEvent<object>("Go"));
		// Given an id starting with '@', leaves an empty entity there: a finished instance with no output
		r.AddOrchestratorFunc<string, object>("EmptyEntity", async (ctx, id) => id == null ? null : await ctx.CallSubOrchestratorAsync<object>("EmptyEntity", null, new SubOrchestrationOptions(instanceId: id)));
	});
	b.UseGrpc(GrpcChannel.ForAddress(grpcUrl));
});

var app = builder.Build();
app.MapGrpcService<Sidecar>();
app.MapGrpcService<WorkerChannel>();
foreach (var function in functions)
{
	var bindings = function["bindings"].AsArray();
	var trigger = bindings.FirstOrDefault(b => (string)b["type"] == "httpTrigger");
	if (trigger != null)
	{
		var methods = trigger["methods"].AsArray().Select(m => ((string)m).ToUpperInvariant());
		app.MapMethods($"{routePrefix}/{trigger["route"]}", methods, ctx => Invoke(ctx, (string)function["name"], (string)trigger["name"], bindings));
	}
}

WorkerChannel.AppDir = appDir;
WorkerChannel.Functions = functions;
await app.StartAsync();
var settings = ReadJson("local.settings.json")["Values"].AsObject();
var worker = new ProcessStartInfo("dotnet", $"durablefunctionsmonitor.dotnetisolated.dll --functions-uri {grpcUrl} --functions-worker-id {Guid.NewGuid()} --functions-request-id {Guid.NewGuid()} --functions-grpc-max-message-length 2147483647") { WorkingDirectory = appDir };
worker.Environment["FUNCTIONS_APPLICATION_DIRECTORY"] = appDir;
foreach (var (name, value) in settings)
{
	// The environment the host is started with wins over the file
	worker.Environment[name] = Environment.GetEnvironmentVariable(name) ?? (string)value;
}
var workerProcess = Process.Start(worker);
app.Lifetime.ApplicationStopping.Register(() => workerProcess.Kill(true));
await app.WaitForShutdownAsync();

// Turns one HTTP request into an InvocationRequest and the worker's answer into the HTTP response.
async Task Invoke(HttpContext ctx, string functionId, string triggerName, JsonArray bindings)
{
	await WorkerChannel.Loaded.Task.WaitAsync(TimeSpan.FromSeconds(60));
	var http = new RpcHttp { Method = ctx.Request.Method, Url = ctx.Request.GetDisplayUrl(), Body = new TypedData { Bytes = await ByteString.FromStreamAsync(ctx.Request.Body) } };
	foreach (var (name, value) in ctx.Request.Headers)
	{
		http.NullableHeaders[name] = new NullableString { Value = value.ToString() };
	}
	var request = new InvocationRequest { InvocationId = Guid.NewGuid().ToString(), FunctionId = functionId, TraceContext = new RpcTraceContext() };
	request.InputData.Add(new ParameterBinding { Name = triggerName, Data = new TypedData { Http = http } });
	foreach (var (name, value) in ctx.Request.RouteValues)
	{
		request.TriggerMetadata[name] = new TypedData { String = value.ToString() };
	}
	string Fill(string pattern) => ctx.Request.RouteValues.Aggregate(pattern ?? "", (s, v) => s.Replace($"{{{v.Key}}}", v.Value.ToString()));
	foreach (var client in bindings.Where(b => (string)b["type"] == "durableClient"))
	{
		var input = new { rpcBaseUrl = grpcUrl, taskHubName = Fill((string)client["taskHub"]), connectionName = Fill((string)client["connectionName"]), maxGrpcMessageSizeInBytes = int.MaxValue };
		request.InputData.Add(new ParameterBinding { Name = (string)client["name"], Data = new TypedData { String = JsonSerializer.Serialize(input) } });
	}

	var response = await WorkerChannel.Invoke(request);
	if (response.Result.Status != 1)
	{
		ctx.Response.StatusCode = 500;
		await ctx.Response.WriteAsync(response.Result.Exception?.Message ?? "");
		return;
	}
	var result = response.ReturnValue?.Http ?? new RpcHttp();
	ctx.Response.StatusCode = int.TryParse(result.StatusCode, out var status) ? status : 200;
	foreach (var (name, value) in result.Headers)
	{
		ctx.Response.Headers[name] = value;
	}
	await ctx.Response.Body.WriteAsync(result.Body?.Bytes.Memory ?? default);
}

/// <summary>
/// The host's side of the worker's FunctionRpc event stream.
/// </summary>
class WorkerChannel : FunctionRpc.FunctionRpcBase
{
	public static readonly TaskCompletionSource Loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private static readonly ConcurrentDictionary<string, TaskCompletionSource<InvocationResponse>> Pending = new();
	private static readonly SemaphoreSlim WriteLock = new(1);
	private static IServerStreamWriter<StreamingMessage> stream;
	public static string AppDir;
	public static JsonArray Functions;

	/// <summary>
	/// Sends an invocation to the worker and waits for its response.
	/// </summary>
	public static async Task<InvocationResponse> Invoke(InvocationRequest request)
	{
		TaskCompletionSource<InvocationResponse> response = new(TaskCreationOptions.RunContinuationsAsynchronously);
		Pending[request.InvocationId] = response;
		await Send(new StreamingMessage { InvocationRequest = request });
		return await response.Task;
	}

	private static async Task Send(StreamingMessage message)
	{
		// The stream takes one write at a time
		await WriteLock.WaitAsync();
		try
		{
			await stream.WriteAsync(message);
		}
		finally
		{
			WriteLock.Release();
		}
	}

	/// <summary>
	/// Initialises the worker, loads every function of functions.metadata, then matches the invocation responses.
	/// </summary>
	public override async Task EventStream(IAsyncStreamReader<StreamingMessage> requestStream, IServerStreamWriter<StreamingMessage> responseStream, ServerCallContext context)
	{
		var loaded = 0;
		await foreach (var message in requestStream.ReadAllAsync(context.CancellationToken))
		{
			switch (message.ContentCase)
			{
				case Case.StartStream:
					stream = responseStream;
					await Send(new StreamingMessage { WorkerInitRequest = new WorkerInitRequest() });
					break;
				case Case.WorkerInitResponse:
					foreach (var function in Functions)
					{
						var name = (string)function["name"];
						var metadata = new RpcFunctionMetadata { Name = name, FunctionId = name, Directory = AppDir, ScriptFile = (string)function["scriptFile"], EntryPoint = (string)function["entryPoint"] };
						foreach (var binding in function["bindings"].AsArray())
						{
							metadata.Bindings[(string)binding["name"]] = new BindingInfo { Type = (string)binding["type"], Direction = (string)binding["direction"] == "Out" ? 1 : 0 };
						}
						await Send(new StreamingMessage { FunctionLoadRequest = new FunctionLoadRequest { FunctionId = name, Metadata = metadata } });
					}
					break;
				case Case.FunctionLoadResponse when ++loaded == Functions.Count:
					Loaded.TrySetResult();
					break;
				case Case.InvocationResponse when Pending.TryRemove(message.InvocationResponse.InvocationId, out var response):
					response.SetResult(message.InvocationResponse);
					break;
			}
		}
	}
}

/// <summary>
/// The in-memory orchestration service, keeping each instance's history events for the sidecar to stream.
/// </summary>
class RecordingOrchestrationService : InMemoryOrchestrationService, IOrchestrationService
{
	public readonly ConcurrentDictionary<string, List<DurableTask.Core.History.HistoryEvent>> History = new();

	/// <summary>
	/// Records the instance's events, then saves its state as the base service does.
	/// </summary>
	Task IOrchestrationService.CompleteTaskOrchestrationWorkItemAsync(TaskOrchestrationWorkItem workItem, OrchestrationRuntimeState newState, IList<TaskMessage> outboundMessages, IList<TaskMessage> orchestratorMessages, IList<TaskMessage> timerMessages, TaskMessage continuedAsNewMessage, OrchestrationState state)
	{
		History[newState.OrchestrationInstance.InstanceId] = newState.Events.ToList();
		return CompleteTaskOrchestrationWorkItemAsync(workItem, newState, outboundMessages, orchestratorMessages, timerMessages, continuedAsNewMessage, state);
	}
}

/// <summary>
/// The Durable Task sidecar, with the history and entity clean-up calls the base server leaves out.
/// </summary>
class Sidecar(IHostApplicationLifetime lifetime, ILoggerFactory loggerFactory, RecordingOrchestrationService store, IOptions<TaskHubGrpcServerOptions> options)
	: TaskHubGrpcServer(lifetime, loggerFactory, store, store, options)
{
	/// <summary>
	/// Streams the recorded history of a running or finished instance.
	/// </summary>
	public override async Task StreamInstanceHistory(P.StreamInstanceHistoryRequest request, IServerStreamWriter<P.HistoryChunk> responseStream, ServerCallContext context)
	{
		var chunk = new P.HistoryChunk();
		chunk.Events.AddRange(store.History.GetValueOrDefault(request.InstanceId, []).Select(ProtobufUtils.ToHistoryEventProto));
		await responseStream.WriteAsync(chunk);
	}

	/// <summary>
	/// Purges by filter, from the earliest time where the filter names none, as the base server can't.
	/// </summary>
	public override Task<P.PurgeInstancesResponse> PurgeInstances(P.PurgeInstancesRequest request, ServerCallContext context)
	{
		if (request.PurgeInstanceFilter is { CreatedTimeFrom: null } filter)
		{
			filter.CreatedTimeFrom = new Google.Protobuf.WellKnownTypes.Timestamp();
		}
		return base.PurgeInstances(request, context);
	}

	/// <summary>
	/// Removes the empty entities: here, instances whose id starts with '@' that finished with no output. No locks are held.
	/// </summary>
	public override async Task<P.CleanEntityStorageResponse> CleanEntityStorage(P.CleanEntityStorageRequest request, ServerCallContext context)
	{
		var removed = 0;
		if (request.RemoveEmptyEntities)
		{
			var entities = await store.GetOrchestrationWithQueryAsync(new DurableTask.Core.Query.OrchestrationQuery { InstanceIdPrefix = "@", PageSize = int.MaxValue }, context.CancellationToken);
			foreach (var entity in entities.OrchestrationState.Where(s => s.OrchestrationStatus == OrchestrationStatus.Completed && s.Output is null or "" or "null"))
			{
				removed += (await store.PurgeInstanceStateAsync(entity.OrchestrationInstance.InstanceId)).DeletedInstanceCount;
			}
		}
		return new P.CleanEntityStorageResponse { EmptyEntitiesRemoved = removed };
	}
}
