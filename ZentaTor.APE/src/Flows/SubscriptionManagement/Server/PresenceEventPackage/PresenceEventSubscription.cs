/*
 * Serves a presence event subscription: it follows a PresenceState object and sends a NOTIFY with
 * the state as an application/pidf+xml body whenever that state raises PresenceChanged. The
 * constructor sets the state, which hooks the change handler, and then sends the first
 * notification at once.
 */
using System;
using Independentsoft.Sip;
using Independentsoft.Sip.Sdp;
using Independentsoft.Sip.Methods;
using Independentsoft.Sip.Responses;
using ZentaTor.APE.Flows;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Misc.Networking;
using ZentaTor.APE.Flows.Presence;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.APE.Exception;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.PresenceEventPackage
{
    public class PresenceEventSubscription : Subscription
    {
        private PresenceState _presenceState = null;

        #region Methods

        #region Private
        private void _PresenceChangedHandler()
        {
            SendNotification();
        }
        #endregion

        #region Public
        public PresenceState PresenceState
        {
            get { return _presenceState; }
            // Rejects null, and unhooks the previous state before hooking the new one, so the
            // handler stays attached to one state at a time and a replaced state no longer
            // triggers notifications.
            set //this module just uses the state changed event. It doesn't set the delegate.
            {
                if (value == null)
                    throw new ApeException("Null reference is setting to PresenceEventSubscription.PresenceState");

                if (_presenceState != null)
                    _presenceState.PresenceChanged -= _PresenceChangedHandler;
                _presenceState = value;

                _presenceState.PresenceChanged += _PresenceChangedHandler;
            }
        }

        public override void Dispose()
        {
            _presenceState.PresenceChanged -= _PresenceChangedHandler;
            base.Dispose();
        }

        protected override Notify GenerateNotifyRequest()
        {
            Notify _Request = base.GenerateNotifyRequest();

            _Request.ContentType = "application/pidf+xml";
            _Request.Body = PresenceState.ToString();

            return _Request;
        }

        /// <summary>
        /// Sends nothing while no state is set, since GenerateNotifyRequest reads
        /// PresenceState.ToString() for the body.
        /// </summary>
        public override void SendNotification()
        {
            if (PresenceState != null)
                base.SendNotification();
        }

        public override bool Terminate( TimeSpan timeout )
        {
            // Detaches the handler from the presence state of the Ape's presence event publisher
            // before the base class terminates the subscription.
            this.Ape.PresenceEventPublisher.PresenceState.PresenceChanged -= _PresenceChangedHandler;
            return base.Terminate( timeout );
        }

        #endregion

        #endregion

        public PresenceEventSubscription( Ape ape, Request subscribe, PresenceState presenceState )
            : base( ape, Flows.SubscriptionManagement.EventPackage.PRESENCE, subscribe )
        {
            PresenceState = presenceState;
            SendNotification();
        }

    }
}
