using System.Runtime.InteropServices;

namespace ZentaTor.APE.Flows.CallManagement
{
    /// <summary>
    /// Keypad tones, valued by their ASCII codes.
    /// </summary>
    [ComVisible( true )]
    public enum DTMF
    {
        /// <summary>
        /// Rtp casts these to int for the media library and casts received codes back, so the
        /// values must stay ASCII.
        /// </summary>
        Zero = 48,
        One = 49,
        Two = 50,
        Three = 51,
        Four = 52,
        Five = 53,
        Six = 54,
        Seven = 55,
        Eight = 56,
        Nine = 57,
        Asterisk = 42,
        Hash = 35
    }
}
