/*
 * Supplies the Publisher base with a presence event whose entity and body come from the current
 * PresenceState, sent as application/pidf+xml under the presence event type. Any PresenceChanged
 * on the attached state triggers Publish, and subclasses can override Body to change the document.
 */
using ZentaTor.APE.Flows.Presence;
using ZentaTor.APE.Flows.SubscriptionManagement;
using ZentaTor.APE.Exception;

namespace ZentaTor.APE.Flows.PublishingManagement
{
    public class PresenceEventPublisher : Publisher
    {
        private PresenceState _presenceState;
        public PresenceState PresenceState
        {
            get
            {
                return _presenceState;
            }
            set
            {
                // Null is rejected with ApeException, so Entity, Body and Dispose can rely on a
                // state being attached.
                if (value == null)
                {
                    throw new ApeException("Null reference is setting to PresenceEventSubscription.PresenceState");
                }
                // Detaches Publish from the previous state before attaching it to the new one, so
                // only the current state triggers publishing.
                if (_presenceState != null)
                {
                    _presenceState.PresenceChanged -= new PresenceChangedEventHandler(Publish);
                }

                _presenceState = value;
                _presenceState.PresenceChanged += new PresenceChangedEventHandler(Publish);
            }
        }

        protected override string Entity
        {
            get 
            {
                return _presenceState.Entity;
            }
        }
        protected override string EventType
        {
            get
            {
                return "presence";
            }
        }
        protected override string ContentType
        {
            get
            {
                return "application/pidf+xml";
            }
        }
        protected override string Body
        {
            get
            {
                return _presenceState.ToString();
            }
        }
        public override void Dispose()
        {
            // Unhooks Publish before base disposal so later presence changes no longer reach this
            // publisher.
            _presenceState.PresenceChanged -= new PresenceChangedEventHandler(Publish);
            base.Dispose();
        }

        public PresenceEventPublisher(Ape ape, PresenceState presenceState) 
            : base(ape)
        {
            PresenceState = presenceState;
        }
    }
}
