// Stand-in for Prism.Events (Prism 9), which no registry serves here: the event aggregator the app
// publishes and subscribes through. Written from the app's calls: GetEvent, Subscribe(Action<T>),
// Publish, Unsubscribe(token). As in Prism, subscribers run on the publisher's thread and are held
// weakly, so a subscriber that nothing else holds stops getting events.
using System.Reflection;

namespace Prism.Events
{
    /// <summary>
    /// Identifies one subscription; a token of another event is simply not found there.
    /// </summary>
    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        private readonly Guid _id = Guid.NewGuid();

        public bool Equals(SubscriptionToken other) => other != null && other._id == _id;

        public override bool Equals(object obj) => Equals(obj as SubscriptionToken);

        public override int GetHashCode() => _id.GetHashCode();
    }

    public abstract class EventBase
    {
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<(SubscriptionToken Token, WeakReference Target, MethodInfo Method, Action<TPayload> Static)> _subscriptions = new();

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            ArgumentNullException.ThrowIfNull(action);
            var token = new SubscriptionToken();
            lock (_subscriptions)
            {
                _subscriptions.Add(action.Target == null
                    ? (token, null, null, action)
                    : (token, new WeakReference(action.Target), action.Method, null));
            }
            return token;
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Token.Equals(token));
            }
        }

        public void Publish(TPayload payload)
        {
            var live = new List<Action<TPayload>>();
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Static == null && !s.Target.IsAlive);
                foreach (var s in _subscriptions)
                {
                    var target = s.Target?.Target;
                    if (s.Static != null)
                        live.Add(s.Static);
                    else if (target != null)
                        live.Add((Action<TPayload>)s.Method.CreateDelegate(typeof(Action<TPayload>), target));
                }
            }
            foreach (var action in live)
                action(payload);
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                    _events[typeof(TEventType)] = existing = new TEventType();
                return (TEventType)existing;
            }
        }
    }
}
