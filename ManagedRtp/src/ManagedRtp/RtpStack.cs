/*
 * Wraps a native CCCNMediaTerm object for managed callers. The constructor obtains the object
 * through Module1 and keeps its pointer. Subscribers to a synchronized event receive three-integer
 * notifications through raise_TelephonyEventRX.
 */
using System;
using System.Runtime.CompilerServices;

namespace ManagedRtp
{
	public delegate void TelephonyEventRXDelegate(int p0, int p1, int p2);

	public partial class RtpStack
	{
		public event TelephonyEventRXDelegate TelephonyEventRX
		{
			// Synchronized locks this instance, so concurrent add and remove calls cannot lose a
			// handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				telephonyEventRX = (TelephonyEventRXDelegate)Delegate.Combine(telephonyEventRX, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				telephonyEventRX = (TelephonyEventRXDelegate)Delegate.Remove(telephonyEventRX, value);
			}
		}

		[SpecialName]
		protected void raise_TelephonyEventRX(int value0, int value1, int value2)
		{
			// Copying to a local first means a handler removed after the null check is never
			// invoked as null.
			TelephonyEventRXDelegate handler = this.telephonyEventRX;
			if (handler != null)
			{
				handler(value0, value1, value2);
			}
		}

		private unsafe CCCNMediaTerm* ccnmediaterm;

		private TelephonyEventRXDelegate telephonyEventRX;

		public unsafe RtpStack()
			: base()
        {
			CCCNMediaTerm *g_pTerm = (CCCNMediaTerm *) Module1.@new(1776U);
			CCCNMediaTerm *pTerm;
			try
			{
				if (g_pTerm != null)
				{
					pTerm = Module1.amy(g_pTerm);
				}
				else
				{
					// A null allocation leaves ccnmediaterm null.
					pTerm = null;
				}
			}
			catch
			{
				// If amy throws, the allocated block is released before rethrowing, so it does not
				// leak.
				Module1.delete(g_pTerm);
				throw;
			}
			this.ccnmediaterm = pTerm;
        }

		public static object GetLock()
		{
			// The null check re-creates the shared lock if it is ever cleared.
			if (_lock == null)
			{
				_lock = new object();
			}
			return _lock;
		}

		private static object _lock = new object();
	}
}
