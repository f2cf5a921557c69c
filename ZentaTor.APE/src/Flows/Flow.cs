using System;
using System.Collections.Generic;
using Independentsoft.Sip;

namespace ZentaTor.APE.Flows
{
    /// <summary>
    /// A message flow of the agent (a call, a subscription, a transaction...). A flow claims the
    /// received requests and responses that its criteria select and hands them to OnRequest and
    /// OnResponse, which by default pass them to the current state.
    /// A flow of its own is hooked to the agent's dispatcher and claims a message that any one of
    /// its criteria selects. A flow built on a parent flow (a server transaction) is tried by the
    /// parent, before the parent itself, for the messages the parent selects, and claims one only
    /// when all its criteria select it.
    /// </summary>
    public abstract class Flow : IDisposable
    {
        private readonly Ape _Ape;
        private readonly Flow _ParentFlow;
        private readonly List<Flow> _ChildFlows = new List<Flow>();
        private readonly List<ISipMessageSelectionCriterion> _RequestCriteria = new List<ISipMessageSelectionCriterion>();
        private readonly List<ISipMessageSelectionCriterion> _ResponseCriteria = new List<ISipMessageSelectionCriterion>();
        private FlowState _CurrentState;
        private bool _Disposed;

        protected Flow(Ape ape)
        {
            _Ape = ape;
            _Ape.SipMessageDispatcher.SipRequestReceived += _HandleRequest;
            _Ape.SipMessageDispatcher.SipResponseReceived += _HandleResponse;
        }

        protected Flow(Flow parent)
        {
            _Ape = parent.Ape;
            _ParentFlow = parent;
            lock (parent._ChildFlows)
                parent._ChildFlows.Add(this);
        }

        public Ape Ape
        {
            get { return _Ape; }
        }

        public FlowState CurrentState
        {
            get { return _CurrentState; }
            set { _CurrentState = value; }
        }

        public void RequireRequest(ISipMessageSelectionCriterion criterion)
        {
            _Add(_RequestCriteria, criterion);
        }

        public void RequireResponse(ISipMessageSelectionCriterion criterion)
        {
            _Add(_ResponseCriteria, criterion);
        }

        public void WithdrawRequest(ISipMessageSelectionCriterion criterion)
        {
            lock (_RequestCriteria)
                _RequestCriteria.Remove(criterion);
        }

        public void WithdrawResponse(ISipMessageSelectionCriterion criterion)
        {
            lock (_ResponseCriteria)
                _ResponseCriteria.Remove(criterion);
        }

        protected virtual void OnRequest(Request request)
        {
            FlowState state = _CurrentState;
            if (state != null)
                state.OnRequest(request);
        }

        protected virtual void OnResponse(Response response)
        {
            FlowState state = _CurrentState;
            if (state != null)
                state.OnResponse(response);
        }

        public virtual void Dispose()
        {
            if (_Disposed)
                return;
            _Disposed = true;
            lock (_RequestCriteria)
                _RequestCriteria.Clear();
            lock (_ResponseCriteria)
                _ResponseCriteria.Clear();
            if (_ParentFlow != null)
            {
                lock (_ParentFlow._ChildFlows)
                    _ParentFlow._ChildFlows.Remove(this);
            }
            else
            {
                _Ape.SipMessageDispatcher.SipRequestReceived -= _HandleRequest;
                _Ape.SipMessageDispatcher.SipResponseReceived -= _HandleResponse;
            }
        }

        private static void _Add(List<ISipMessageSelectionCriterion> criteria, ISipMessageSelectionCriterion criterion)
        {
            lock (criteria)
            {
                if (criterion != null && !criteria.Contains(criterion))
                    criteria.Add(criterion);
            }
        }

        private bool _Selects(List<ISipMessageSelectionCriterion> criteria, Predicate<ISipMessageSelectionCriterion> is_met)
        {
            ISipMessageSelectionCriterion[] copy;
            lock (criteria)
                copy = criteria.ToArray();
            if (copy.Length == 0)
                return false;
            return _ParentFlow != null ? Array.TrueForAll(copy, is_met) : Array.Exists(copy, is_met);
        }

        private Flow[] _Children()
        {
            lock (_ChildFlows)
                return _ChildFlows.ToArray();
        }

        private bool _HandleRequest(Request request)
        {
            if (!_Selects(_RequestCriteria, c => c.IsMet(request)))
                return false;
            foreach (Flow child in _Children())
            {
                if (child._HandleRequest(request))
                    return true;
            }
            OnRequest(request);
            return true;
        }

        private bool _HandleResponse(Response response)
        {
            if (!_Selects(_ResponseCriteria, c => c.IsMet(response)))
                return false;
            foreach (Flow child in _Children())
            {
                if (child._HandleResponse(response))
                    return true;
            }
            OnResponse(response);
            return true;
        }

        /// <summary>
        /// One state of a flow. ChangeState deactivates the flow's current state, makes the new
        /// one current and activates it.
        /// </summary>
        public abstract class FlowState
        {
            private readonly Flow _Flow;

            protected FlowState(Flow flow)
            {
                _Flow = flow;
            }

            public Flow Flow
            {
                get { return _Flow; }
            }

            public Ape Ape
            {
                get { return _Flow.Ape; }
            }

            public virtual void ChangeState(FlowState new_state)
            {
                FlowState old_state = _Flow.CurrentState;
                if (old_state != null)
                    old_state.OnStateDeactivated();
                _Flow.CurrentState = new_state;
                if (new_state != null)
                    new_state.OnStateActivated();
            }

            public virtual void OnStateActivated()
            {
            }

            public virtual void OnStateDeactivated()
            {
            }

            public virtual void OnRequest(Request request)
            {
            }

            public virtual void OnResponse(Response response)
            {
            }
        }

        /// <summary>
        /// The states of a flow, one instance for each key.
        /// </summary>
        public abstract class StateContainerBase<K, S> where S : FlowState
        {
            private readonly Dictionary<K, S> _States = new Dictionary<K, S>();

            protected void AddState(K key, S state)
            {
                _States[key] = state;
            }

            public S this[K key]
            {
                get { return _States[key]; }
            }
        }
    }
}
