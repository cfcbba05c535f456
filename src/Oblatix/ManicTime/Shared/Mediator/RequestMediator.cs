using Autofac;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request that its handler answers with a <typeparamref name="TResponse"/>.
/// </summary>
public interface IRequest<TResponse>
{
}

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> HandleAsync(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Sends a request to its handler, resolved from the container's current scope.
/// </summary>
public class RequestMediator
{
    private readonly ILifetimeScope _scope;

    public RequestMediator(ILifetimeScope scope)
    {
        _scope = scope;
    }

    public Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken)
    {
        dynamic handler = _scope.Resolve(typeof(IRequestHandler<,>).MakeGenericType(request.GetType(), typeof(TResponse)));
        return handler.HandleAsync((dynamic)request, cancellationToken);
    }
}
