// Stand-in for Prism 5's Microsoft.Practices.Prism.PubSubEvents: an event aggregator that delivers on the asked thread.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Microsoft.Practices.Prism.PubSubEvents
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public class SubscriptionToken { }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out EventBase found))
                {
                    found = new TEventType { SynchronizationContext = _context };
                    _events.Add(typeof(TEventType), found);
                }
                return (TEventType)found;
            }
        }
    }

    public abstract class EventBase
    {
        internal readonly List<Subscription> Subscriptions = new List<Subscription>();

        /// <summary>Where UIThread subscribers run; null runs them on the publisher's thread.</summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (Subscriptions)
                Subscriptions.RemoveAll(s => s.Token == token);
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) =>
            Subscribe(action, ThreadOption.PublisherThread, false, null);

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive) =>
            Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive, null);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) =>
            Subscribe(action, threadOption, false, null);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive) =>
            Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);

        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            var subscription = new Subscription(action, filter, threadOption, keepSubscriberReferenceAlive);
            lock (Subscriptions)
                Subscriptions.Add(subscription);
            return subscription.Token;
        }

        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (Subscriptions)
                Subscriptions.RemoveAll(s => Equals(s.Action.Get(), subscriber));
        }

        public virtual void Publish(TPayload payload)
        {
            var deliveries = new List<Action>();
            lock (Subscriptions)
            {
                foreach (Subscription s in Subscriptions.ToArray())
                {
                    var action = (Action<TPayload>)s.Action.Get();
                    var filter = (Predicate<TPayload>)s.Filter?.Get();
                    if (action == null || (s.Filter != null && filter == null))
                        Subscriptions.Remove(s);
                    else if (filter == null || filter(payload))
                        deliveries.Add(Deliver(s.ThreadOption, () => action(payload)));
                }
            }
            deliveries.ForEach(d => d());
        }

        private Action Deliver(ThreadOption option, Action run)
        {
            SynchronizationContext context = SynchronizationContext;
            switch (option)
            {
                case ThreadOption.UIThread when context != null:
                    return () => context.Post(_ => run(), null);
                case ThreadOption.BackgroundThread:
                    return () => ThreadPool.QueueUserWorkItem(_ => run());
                default:
                    return run;
            }
        }
    }

    internal sealed class Subscription
    {
        public readonly SubscriptionToken Token = new SubscriptionToken();
        public readonly DelegateReference Action;
        public readonly DelegateReference Filter;
        public readonly ThreadOption ThreadOption;

        public Subscription(Delegate action, Delegate filter, ThreadOption threadOption, bool keepAlive)
        {
            Action = new DelegateReference(action, keepAlive);
            Filter = filter == null ? null : new DelegateReference(filter, keepAlive);
            ThreadOption = threadOption;
        }
    }

    /// <summary>Holds a delegate strongly, or only weakly through its target so that the subscriber can be collected.</summary>
    internal sealed class DelegateReference
    {
        private readonly Delegate _strong;
        private readonly WeakReference _target;
        private readonly MethodInfo _method;
        private readonly Type _type;

        public DelegateReference(Delegate d, bool keepAlive)
        {
            if (keepAlive || d.Target == null)
            {
                _strong = d;
                return;
            }
            _target = new WeakReference(d.Target);
            _method = d.Method;
            _type = d.GetType();
        }

        public Delegate Get()
        {
            if (_strong != null)
                return _strong;
            object target = _target.Target;
            return target == null ? null : Delegate.CreateDelegate(_type, target, _method);
        }
    }
}
