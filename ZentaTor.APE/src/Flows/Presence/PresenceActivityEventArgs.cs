/*
 * Event arguments that hold one read-only PresenceSipLine, assigned once at construction.
 */
using System;


namespace ZentaTor.APE.Flows.Presence
{
	public class PresenceActivityEventArgs : EventArgs
	{
		public readonly PresenceSipLine Line;

		public PresenceActivityEventArgs(PresenceSipLine line)
		{
			Line = line;
		}
	}
}
