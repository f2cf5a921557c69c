/*
 * Event data carrying a list of SupportedCodec values, which must not be null.
 */
using System;
using System.Collections.Generic;
using ZentaTor.APE.Misc;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    public class AudioCodecPrioritiesEventArgs : EventArgs
    {
        private List<SupportedCodec> _codecPriorities;
        //--------------------------------------------------------------

        public List<SupportedCodec> CodecPriorities
        {
            get { return _codecPriorities; }
        }
        //--------------------------------------------------------------

        public AudioCodecPrioritiesEventArgs(List<SupportedCodec> codec_priorities)
        {
            if (codec_priorities == null)
            {
                throw new ArgumentNullException("codec_priorities");
            }
            // The list reference is stored, not copied, so the sender and every handler share the
            // same list and see each other's changes.
            _codecPriorities = codec_priorities;
        }
    }
}
