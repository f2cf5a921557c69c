/*
 * Allocates media ports from the inclusive range MinPort to MaxPort, 45000 to 50000 by default. It
 * hands out the lowest port that is neither reserved nor excluded, and -1 when none is left. A
 * nesting lock count freezes the configuration: while any Lock is outstanding, the range setters
 * ignore writes and ExcludedPorts returns null. Reservation keeps working while the range is
 * locked.
 */
using System;
using System.Collections.Generic;

namespace ZentaTor.APE.Misc
{
	public class MediaPortRange
	{
        private int _LockCount = 0;
		public void Lock()
		{
            _LockCount++;
		}
		/// <summary>
		/// Extra UnLock calls are ignored, so the count never drops below zero.
		/// </summary>
		public void UnLock()
		{
            if (_LockCount > 0)
            {
                _LockCount--;
            }
		}
        public bool Locked
        {
            get
            {
                return _LockCount > 0;
            }
        }
        private int _MinPort = 45000;
        public int MinPort
        {
            get
            {
                return _MinPort;
            }
            // Clamps into 0 to MaxPort: setting 60000 while MaxPort is 50000 stores 50000.
            set
            {
                if (!Locked)
                {
                    if (value < 0)
                    {
                        value = 0;
                    }
                    if (value > _MaxPort)
                    {
                        value = _MaxPort;
                    }
                    _MinPort = value;
                }
            }
        }
        private int _MaxPort = 50000;

        public int MaxPort
        {
            get
            {
                return _MaxPort;
            }
            // Clamps into MinPort to 65535: setting 70000 stores 65535.
            set
            {
                if (!Locked)
                {
                    if (value > 65535)
                    {
                        value = 65535;
                    }
                    if (value < _MinPort)
                    {
                        value = _MinPort;
                    }
                    _MaxPort = value;
                }
            }
        }
        
		private List<int> _UsedPorts = new List<int>();
		private List<int> _ExcludedPorts = new List<int>();

		public List<int> ExcludedPorts
		{
			get
            {
                if (Locked)
                {
                    return null;
                }
                else
                {
                    return _ExcludedPorts;
                }
			}
		}
		/// <summary>
		/// Scans upward under lock(this), so the first free port found is the lowest, and a
		/// released port is handed out again before any higher one.
		/// </summary>
		public int ReservePort()
		{
            lock (this)
            {
                if ((_MaxPort - _MinPort) >= 0)
                {
                    for (int i = _MinPort; i <= _MaxPort; i++)
                    {
                        if (!_UsedPorts.Contains(i) && !_ExcludedPorts.Contains(i))
                        {
                            _UsedPorts.Add(i);
                            return i;
                        }
                    }
                }
                return -1;
            }
		}
		public void ReleasePort(int port)
		{
            lock (this)
            {
                // Releasing a port that was never reserved, such as -1, leaves the list unchanged.
                _UsedPorts.Remove(port);
            }
		}

    }
}
