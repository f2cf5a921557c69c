using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    // <summary>Provides information about a BLF notification event.</summary>
    // <remarks>Instances of this class are sent as notification data to any <see cref="SubscriptionType.Blf"/> 
    // subscriber registered via the Pete object's <see cref="IPete.Subscribe"/> method.</remarks> 
    internal class PeteBlfEventArgs : EventArgs
    {
        /// <summary>
        /// Never null after construction, since the constructor rejects a null blf.
        /// </summary>
        private IPeteBlf _blf = null;
        //--------------------------------------------------------------

        // <summary>
        // Gets the <see cref="IPeteBlf"/> describing the state of the BLF subscription.
        // </summary>
        public IPeteBlf Blf
        {
            get { return _blf; }
        }
        //--------------------------------------------------------------

        public PeteBlfEventArgs(IPeteBlf blf)
        {
            if (blf == null)
            {
                throw new ArgumentNullException("blf == null!");
            }
            _blf = blf;
        }
    }
}
