/*
 * Lets the cloud client call and register external operations through the point-of-sale host's
 * operation service. Each call fetches the service anew. It then picks the target terminal by
 * checking whether the operation is registered locally. The host's call exception is turned into
 * the cloud client's exception type with a mapped reason. Registration wraps the typed handler so
 * that only the first item of the host's tuple argument reaches it.
 */
using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.CloudApi.Client;
using FrontOperations = Brarovo.Front.Api.IOperationService;
using ICloudApiExternalOperations = Brarovo.Front.Api.CloudApi.Client.ICloudApiExternalOperations;

namespace Brarovo.Front.Api.Arrivals.Services;

public sealed class CloudApiExternalOperationsAdapter : ICloudApiExternalOperations
{
	/// <summary>
	/// Invoked on every call rather than once, so the default constructor reads
	/// PluginContext.Operations at call time.
	/// </summary>
	private readonly Func<FrontOperations> operations;

	public CloudApiExternalOperationsAdapter()
		: this(() => PluginContext.Operations)
	{
	}

	/// <summary>
	/// Lets a different operation service source be supplied instead of PluginContext.
	/// </summary>
	internal CloudApiExternalOperationsAdapter(Func<FrontOperations> operations)
	{
		this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
	}

	public TResponse CallExternalOperation<TRequest, TResponse>(
		int pluginModuleId,
		string serviceName,
		string operationName,
		TRequest request,
		SerializationBinder binder = null)
	{
		var operationService = operations();
		// Target resolution runs inside the try, so a host call exception that it raises is
		// converted too.
		try
		{
			return operationService.CallExternalOperation<TRequest, TResponse>(
				pluginModuleId,
				serviceName,
				operationName,
				request,
				ResolveTargetTerminal(operationService, pluginModuleId, serviceName, operationName),
				binder);
		}
		catch (Brarovo.Front.Api.Exceptions.ExternalOperationCallingException exception)
		{
			// The host exception is kept as the inner exception.
			throw new Brarovo.Front.Api.CloudApi.Client.ExternalOperationCallingException(
				MapReason(exception.Reason),
				exception.Message,
				exception);
		}
	}

	/// <summary>
	/// Returns <c>null</c> when the operation is found among the registered external
	/// operations; otherwise routes the call to the main terminal of the host
	/// terminals group.
	/// </summary>
	private static Brarovo.Front.Api.Data.Organization.ITerminal ResolveTargetTerminal(
		FrontOperations service,
		int pluginModuleId,
		string serviceName,
		string operationName)
	{
		if (IsRegisteredOnHostTerminal(service, pluginModuleId, serviceName, operationName))
		{
			return null;
		}

		// If the host terminals group is null, the target is null as well.
		return service.GetHostTerminalsGroup()?.MainTerminal;
	}

	/// <summary>
	/// Checks whether an operation with the given module id, service name and
	/// operation name is among the registered external operations.
	/// </summary>
	private static bool IsRegisteredOnHostTerminal(
		FrontOperations service,
		int pluginModuleId,
		string serviceName,
		string operationName)
	{
		var operations = service.GetExternalOperations();
		if (operations is null)
		{
			return false;
		}

		foreach (var operation in operations)
		{
			// The module id and both names must all match; names compare ordinally, so case
			// matters.
			if (operation.Item1 == pluginModuleId &&
			    string.Equals(operation.Item2, serviceName, StringComparison.Ordinal) &&
			    string.Equals(operation.Item3, operationName, StringComparison.Ordinal))
			{
				return true;
			}
		}

		return false;
	}

	public IDisposable RegisterExternalOperation<TRequest, TResponse>(
		string serviceName,
		string operationName,
		Func<TRequest, TResponse> handler)
	{
		// The host passes the request inside a tuple, and only its first item reaches the handler;
		// the host's IDisposable is returned as is.
		return operations().RegisterExternalOperation<TRequest, TResponse>(
			serviceName,
			operationName,
			tuple => handler(tuple.Item1));
	}

	private static Brarovo.Front.Api.CloudApi.Client.ExternalOperationCallingExceptionReason MapReason(
		Brarovo.Front.Api.Exceptions.ExternalOperationCallingExceptionReason reason)
	{
		switch (reason)
		{
			case Brarovo.Front.Api.Exceptions.ExternalOperationCallingExceptionReason.NotFound:
				return Brarovo.Front.Api.CloudApi.Client.ExternalOperationCallingExceptionReason.NotFound;
			case Brarovo.Front.Api.Exceptions.ExternalOperationCallingExceptionReason.TimedOut:
				return Brarovo.Front.Api.CloudApi.Client.ExternalOperationCallingExceptionReason.TimedOut;
			// Any reason other than NotFound and TimedOut becomes Other.
			default:
				return Brarovo.Front.Api.CloudApi.Client.ExternalOperationCallingExceptionReason.Other;
		}
	}
}
