/*
 * Publishes presence with a compact summary of the current dialogs appended to the person
 * activity. CodeDialogInfo writes each dialog as a parenthesised group of state, direction and
 * remote number. It joins the groups with commas and puts a marker in front of the
 * StringCoder-encrypted text. DecodeDialogInfo reverses this: it checks the marker, decrypts when
 * needed and rebuilds DialogElements. The publisher listens to Ape.CallActivity, remembers the
 * last call whose state changed and republishes. Body adds the summary only while a call exists or
 * the remembered call is not terminated.
 */
using System;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Flows.Presence;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage;
using ZentaTor.APE.Flows.SubscriptionManagement.Server;

namespace ZentaTor.APE.Flows.PublishingManagement
{
    public class DialogOverPresenceEventPublisher : PresenceEventPublisher
    {
        private SipCall _CachedCall;

        /// <summary>
        /// Both markers end in a space, which DecodeDialogInfo strips along with the marker before
        /// parsing.
        /// </summary>
        private const string dialogInfoMarker = "dialog-info ";
        private const string dialogInfoMarkerEncrypted = "dialog-info+encrypt ";
        
        public static string CodeDialogInfo(DialogInfoNotifyBody dialogInfoBody)
        {
            // Selects the encrypted form; with it set to true, the output is the encrypted marker
            // followed by StringCoder's output for the joined groups.
            bool codingEnabled = true;
            
            string result = "";
            // Each dialog becomes a group such as (s:… d:… r:1001) followed by a comma, so two
            // dialogs give two groups and a trailing comma; an empty dialog list contributes no
            // groups.
            foreach (DialogElement dialog in dialogInfoBody.Dialogs)
            {
                string chunk = "(";
                chunk += "s:" + EnumUtils.GetAbbreviation(typeof(SipDialogState), dialog.State.Value);
                chunk += " d:" + EnumUtils.GetAbbreviation(typeof(DialogDirectionType), dialog.Direction);
                chunk += " r:" + SipUriConverter.SIPContactToNumber(dialog.RemoteIdentity.Identity);
                chunk += ")";

                result += chunk + ",";
            }

            if (codingEnabled)
            {
                return dialogInfoMarkerEncrypted + StringCoder.EncryptString(result);
            }
            else
            {
                return dialogInfoMarker + result;
            }
        }

        /// <summary>
        /// Returns null when the text starts with neither marker, so callers must check the result
        /// before using it.
        /// </summary>
        public static DialogInfoNotifyBody DecodeDialogInfo(string coded_dialogInfoBody)
        {
            string dialogInfoBody;

            if (coded_dialogInfoBody.StartsWith(dialogInfoMarkerEncrypted))
            {
                dialogInfoBody = StringCoder.DecryptString(
                    coded_dialogInfoBody.Substring(dialogInfoMarkerEncrypted.Length));
            }
            else if (coded_dialogInfoBody.StartsWith(dialogInfoMarker))
            {
                dialogInfoBody = coded_dialogInfoBody.Substring(dialogInfoMarker.Length);
            }
            else
            {
                return null;
            }

            DialogInfoNotifyBody result = new DialogInfoNotifyBody();

            // RemoveEmptyEntries drops the empty piece after the trailing comma that
            // CodeDialogInfo writes.
            string[] chunks = dialogInfoBody.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            string markerBeg = "(";
            string markerEnd = ")";

            foreach (string chunk in chunks)
            {
                // Pieces not wrapped in parentheses are skipped without error.
                if (chunk.StartsWith(markerBeg) && chunk.EndsWith(markerEnd))
                {
                    string allPropertyes = chunk.Substring(
                        markerBeg.Length,
                        chunk.Length - markerBeg.Length - markerEnd.Length
                        );

                    // Starts from an element built with empty strings and a zero span; only the
                    // keys found in the group overwrite its fields.
                    DialogElement dialog = new DialogElement("", "", "", new TimeSpan() );
                    // Splits on single spaces, matching the separators CodeDialogInfo puts between
                    // s:, d: and r:.
                    string[] kvs = allPropertyes.Split(new char[] { ' ' });
                    
                    foreach (string kv in kvs)
                    {
                        // Tokens without a colon, and keys other than s, d, l and r, are ignored;
                        // the value is everything after the first colon.
                        int colon_pos = kv.IndexOf(':');
                        if (colon_pos != -1)
                        {
                            string key = kv.Substring(0, colon_pos);
                            string value = kv.Substring(colon_pos + 1);
                            switch (key)
                            {
                                case "s":
                                    DialogStateElement state = new DialogStateElement();
                                    state.Value = (SipDialogState)EnumUtils.GetEnumByAbbreviation(typeof(SipDialogState), value);
                                    dialog.State = state;
                                    break;
                                case "d":
                                    dialog.Direction =
                                        (DialogDirectionType)
                                        EnumUtils.GetEnumByAbbreviation(typeof(DialogDirectionType), value);
                                    break;
                                // The l key is read as the local identity; CodeDialogInfo itself
                                // writes only s, d and r.
                                case "l":
                                    DialogLocalIdentityElement local_id = new DialogLocalIdentityElement();
                                    local_id.Identity = SipUriConverter.NumberToSIPContact(value, "_");
                                    dialog.LocalIdentity = local_id;
                                    break;
                                case "r":
                                    DialogRemoteIdentityElement remote_id = new DialogRemoteIdentityElement();
                                    remote_id.Identity = SipUriConverter.NumberToSIPContact(value, "_");
                                    dialog.RemoteIdentity = remote_id;
                                    break;
                            }
                        }
                    }

                    result.Dialogs.Add(dialog);

                }
            }
            return result;
        }

        protected override string Body
        {
            get
            {
                // Uses the cached call as well (the last one whose state changed), so a call that
                // has left Ape.Calls is still described until it is terminated.
                if ((Ape.Calls.Length > 0) || (_CachedCall != null && _CachedCall.State != SipCallState.Terminated) )
                {
                    // Works on a clone so the suffix never lands in the shared PresenceState;
                    // appending to the original would make the activity longer on every publish.
                    PresenceState patchedPresence = PresenceState.Clone();

                    // The dialog summary follows the existing activity after a semicolon and is
                    // built by GenerateDialogInfoNotifyBody from Ape and the cached call.
                    patchedPresence.PersonActivity += ";" +
                        DialogOverPresenceEventPublisher.CodeDialogInfo(
                        DialogEventSubscription.GenerateDialogInfoNotifyBody(Ape, _CachedCall));

                    return patchedPresence.ToString();
                }
                else
                {
                    // With no live calls, the presence is published unchanged.
                    return PresenceState.ToString();

                }
            }
        }
        
        private void _CallActivityHandler(SipCall call, CallActivityType event_type)
        {
            // Every call state change republishes; the call is kept so Body can describe it after
            // it leaves Ape.Calls.
            if (event_type == CallActivityType.StateChanged)
            {
                _CachedCall = call;
                Publish();
            }
        }

        public override void Terminate()
        {
            // A new delegate over the same instance and method compares equal, so this removes the
            // handler added in the constructor; removing it first stops call events from
            // republishing during shutdown.
            Ape.CallActivity -= new CallActivityEventHandler(_CallActivityHandler);

            _CachedCall = null;

            base.Terminate();
        }

        public DialogOverPresenceEventPublisher(Ape ape, PresenceState presenceState) 
            : base(ape, presenceState)
        {
            // The base constructor has already attached PresenceState, so both presence changes
            // and call state changes lead to Publish.
            ape.CallActivity += new CallActivityEventHandler(_CallActivityHandler);
        }
    }
}
