// Stand-in of nopCommerce's Nop.Services.Events (event consumers and publisher) for the PayPlug plugin.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events;

public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary>Calls every registered <see cref="IConsumer{T}"/> of the event; a failing consumer is logged and the others still run.</summary>
public class EventPublisher(IServiceProvider serviceProvider, ILogger logger) : IEventPublisher
{
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception ex)
            {
                await logger.ErrorAsync($"Event consumer {consumer.GetType().Name} failed: {ex.Message}", ex);
            }
        }
    }
}
