// Stand-in for Prism's event aggregator (Prism is not served here): the members the plug-in and its
// host call. Subscribers run on the publishing thread; disposing a subscription token unsubscribes.
namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : new();
    }

    public sealed class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> _events = new();

        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEvent), out var existing))
                {
                    existing = new TEvent();
                    _events[typeof(TEvent)] = existing;
                }
                return (TEvent)existing;
            }
        }
    }

    public class PubSubEvent<TPayload>
    {
        private readonly List<Action<TPayload>> _subscribers = new();

        public IDisposable Subscribe(Action<TPayload> action)
        {
            // A wrapper per subscription, so disposing one token never removes another subscriber.
            Action<TPayload> subscriber = payload => action(payload);
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
            return new SubscriptionToken(() =>
            {
                lock (_subscribers)
                {
                    _subscribers.Remove(subscriber);
                }
            });
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber(payload);
            }
        }
    }

    public sealed class SubscriptionToken : IDisposable
    {
        private Action? _unsubscribe;

        internal SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

        public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
    }
}
