/*
 * Base for event triggers that publish themselves through an Rx stream whenever Trigger is called.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Lannoto.Contracts.Interfaces.EventHandling;

namespace Lannoto.Contracts.Data.EventHandling
{
    public abstract class BaseEventTrigger : IEventTrigger
    {
        /// <summary>
        /// Subject keeps no history, so subscribers see only triggers raised after they subscribe.
        /// </summary>
        readonly Subject<IEventTrigger> triggered = new Subject<IEventTrigger>();

        public DateTime TriggerTime { get; private set; }

        /// <summary>
        /// AsObservable hides the subject, so outside code can subscribe but cannot push values.
        /// </summary>
        public IObservable<IEventTrigger> Triggered => triggered.AsObservable();

        public void Trigger()
        {
            // Set before OnNext so subscribers read this trigger's time.
            TriggerTime = DateTime.UtcNow;
            triggered.OnNext(this);
        }
    }
}
