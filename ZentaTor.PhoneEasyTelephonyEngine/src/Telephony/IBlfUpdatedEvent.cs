using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony
{
	/// <summary>
	/// Defines a member which will be called whenever a Busy Lamp Field object updates
	/// its internal status.
	/// </summary>
	[Guid("0C33D032-B13C-4a77-B13A-10D201EBD92F")]
	[ComVisible(true)]
	public interface IBlfUpdatedEvent
	{
		/// <summary>
		/// This method is called to notify user that a BLF object update has occured.
		/// </summary>
		/// <param name="blf">An <see cref="IPeteBlf"/> object which updated its status.</param>
		void HandleBlfUpdate(IPeteBlf blf);
	}
}
