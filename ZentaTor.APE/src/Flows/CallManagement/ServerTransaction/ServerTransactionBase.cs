using System;
using System.Threading;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.CallManagement.ServerTransaction
{
    /// <summary>
    /// A server transaction inside a parent flow (a call). It ends by raising Terminated or
    /// Cancelled, which also sets TransactionTerminationEvent, and it may run an expiration
    /// timer on the agent's periodic timer.
    /// </summary>
    public abstract class ServerTransactionBase : Flow
    {
        private readonly Flow _ParentFlow;
        /// <summary>
        /// A ManualResetEvent stays set after termination, so waiters that arrive later also see
        /// it.
        /// </summary>
        private readonly ManualResetEvent _TransactionTerminationEvent = new ManualResetEvent(false);
        private MultipleCounterTimerCounter _ExpirationTimerCounter = new MultipleCounterTimerCounter(ApeConst.ExpirationTimerCapsuleInterval);
        private OneShotTimerCapsule _ExpirationTimerCapsule;

        public event TransactionEvent Terminated;
        public event TransactionEvent Cancelled;

        protected ServerTransactionBase(Flow parent)
            : base(parent)
        {
            _ParentFlow = parent;
        }

        public Flow ParentFlow
        {
            get { return _ParentFlow; }
        }

        public WaitHandle TransactionTerminationEvent
        {
            get { return _TransactionTerminationEvent; }
        }

        public MultipleCounterTimerCounter ExpirationTimerCounter
        {
            get { return _ExpirationTimerCounter; }
            set { _ExpirationTimerCounter = value; }
        }

        protected void FireTerminatedEvent()
        {
            // Set before the handlers run, so waiters are released even if a handler throws or
            // blocks.
            _TransactionTerminationEvent.Set();
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot make the call null.
            TransactionEvent handler = Terminated;
            if (handler != null)
                handler();
        }

        protected void FireCancelledEvent()
        {
            _TransactionTerminationEvent.Set();
            TransactionEvent handler = Cancelled;
            if (handler != null)
                handler();
        }

        public void StartExpirationTimer()
        {
            // Stopping first means a restart never leaves two capsules registered. At most one
            // expiration is pending.
            StopExpirationTimer();
            _ExpirationTimerCapsule = new OneShotTimerCapsule(_ExpirationTimerFired, null, null);
            // The counter in place at registration is used, so a new ExpirationTimerCounter only
            // affects later starts.
            Ape.PeriodicCallsTimer.RegisterCapsule(_ExpirationTimerCapsule, _ExpirationTimerCounter);
        }

        public void StopExpirationTimer()
        {
            OneShotTimerCapsule capsule = _ExpirationTimerCapsule;
            // The field is cleared before unregistering, so a second Stop finds nothing and does
            // not unregister twice.
            _ExpirationTimerCapsule = null;
            if (capsule != null)
                Ape.PeriodicCallsTimer.UnregisterCapsule(capsule);
        }

        private MethodInvocationResult _ExpirationTimerFired(ICallbackCapsuleArgs args)
        {
            // Cleared before the override runs, so it can start a new timer, and a later Stop does
            // not unregister the fired capsule.
            _ExpirationTimerCapsule = null;
            OnExpirationTimerFire();
            return new MethodInvocationResult();
        }

        protected virtual void OnExpirationTimerFire()
        {
        }

        public override void Dispose()
        {
            // The timer is stopped before base disposal, so it cannot fire into a disposed
            // transaction.
            StopExpirationTimer();
            base.Dispose();
        }
    }
}
