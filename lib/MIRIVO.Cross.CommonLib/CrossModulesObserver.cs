/*
 * Keeps one process-wide list of callbacks and hands each event to all of them;
 * EncryptServiceConnection raises FullTrustProcessDied through it when the front end's service
 * closes.
 */
using System;
using System.Collections.Generic;

namespace MIRIVO.Cross.CommonLib
{
    /// <summary>
    /// Hands events that concern every module to each subscriber.
    /// </summary>
    public class CrossModulesObserver
    {
        public enum CrossModulesObserverEvent
        {
            FullTrustProcessDied
        }

        private static readonly CrossModulesObserver _instance = new CrossModulesObserver();

        private readonly List<Action<CrossModulesObserverEvent>> _subscribers = new List<Action<CrossModulesObserverEvent>>();

        public static CrossModulesObserver GetInstance()
        {
            return _instance;
        }

        public void Subscribe(Action<CrossModulesObserverEvent> subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
        }

        public void Notify(CrossModulesObserverEvent eventId)
        {
            Action<CrossModulesObserverEvent>[] subscribers;
            lock (_subscribers)
            {
                // The copy lets callbacks run outside the lock and subscribe without changing the
                // list being walked; a new subscriber misses the current event.
                subscribers = _subscribers.ToArray();
            }

            foreach (Action<CrossModulesObserverEvent> subscriber in subscribers)
            {
                // Runs on the caller's thread in subscription order; an exception skips later
                // subscribers and reaches Notify's caller.
                subscriber(eventId);
            }
        }
    }
}
