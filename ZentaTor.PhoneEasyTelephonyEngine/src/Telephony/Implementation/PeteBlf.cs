/*
 * Snapshot of a monitored address's BLF state. It holds either a list of calls, from which Summary
 * is derived on every read, or a fixed summary given to the second constructor together with an
 * empty call list. Callers read Summary or walk the calls with CallInfoCount and GetCallInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    [Guid("93419161-9D56-4859-BD38-2A3C00B7F1B6")]
    [ComVisible(true)]
    public class PeteBlf : IPeteBlf
    {
        private string _monitoredUrl;
        private PeteBlfSummary _summary;
        private List<ICallInfo> _calls;
        /// <summary>
        /// True only for the summary constructor; Summary then returns _summary and ignores _calls.
        /// </summary>
        private bool _isSummaryHardCoded;
        public string MonitoredUrl
        {
            get { return _monitoredUrl; }
        }

        public PeteBlfSummary Summary
        {
            get 
            {
                PeteBlfSummary summary;
                if (_isSummaryHardCoded)
                {
                    summary = _summary;
                }
                else
                {
                    // With no calls the result stays Idle.
                    summary = PeteBlfSummary.Idle;
                    if (_calls.Count > 0)
                    {
                        bool found_established_call = false;
                        bool found_early_call = false;
                        // Every element is cast to CallInfo, so an ICallInfo of another type
                        // throws InvalidCastException here.
                        foreach (CallInfo info in _calls)
                        {
                            found_early_call |= (info.CallState == PeteBlfCallState.EarlyAlerting);
                            found_established_call |= (info.CallState == PeteBlfCallState.Active);
                        }

                        // One Active call and one EarlyAlerting call give CallWaiting, and two
                        // Active calls give Busy. A single EarlyAlerting call, or calls in other
                        // states with no Active one among them, fall through to Alerting.
                        if (found_established_call && found_early_call)
                        {
                            summary = PeteBlfSummary.CallWaiting;
                        }
                        else if (found_established_call && (!found_early_call))
                        {
                            summary = PeteBlfSummary.Busy;
                        }
                        else
                        {
                            // otherwise Alerting - that is, we have only early incoming alerting or
                            // outgoing alerting or a combination of both.
                            summary = PeteBlfSummary.Alerting;
                        }
                    }
                }
                return summary;
            }
        }

        public int CallInfoCount
        {
            get { return _calls.Count; }
        }

        public ICallInfo GetCallInfo(int i)
        {
            // Valid indices run from 0 to CallInfoCount - 1; any other index throws Bug.
            if ((i < 0) || (i >= _calls.Count))
            {
                throw new Bug("Index " + i + " is outside of the bounds of [0," + _calls.Count + ")!");
            }
            return _calls[i];
        }

        public PeteBlf(IEnumerable<ICallInfo> calls, string monitored_url)
        {
            if (calls == null)
            {
                throw new ArgumentNullException("calls == null!");
            }

            if (monitored_url == null)
            {
                throw new ArgumentNullException("monitored_url == null!");
            }

            if (monitored_url == String.Empty)
            {
                throw new ArgumentException("monitored_url == String.Empty!");
            }

            // The calls are copied into a new list, so later changes to the caller's collection do
            // not alter this snapshot.
            _calls = new List<ICallInfo>();
            if (calls != null)
            {
                _calls.AddRange(calls);
            }

            _monitoredUrl = monitored_url;
            _isSummaryHardCoded = false;
        }

        public PeteBlf(PeteBlfSummary summary, string monitored_url)
        {
            if (monitored_url == null)
            {
                throw new ArgumentNullException("monitored_url == null!");
            }

            if (monitored_url == String.Empty)
            {
                throw new ArgumentException("monitored_url == String.Empty!");
            }

            // An empty list, so CallInfoCount is 0 and GetCallInfo throws for any index in this
            // form.
            _calls = new List<ICallInfo>();
            _monitoredUrl = monitored_url;
            _summary = summary;
            _isSummaryHardCoded = true;
        }
    }
}
