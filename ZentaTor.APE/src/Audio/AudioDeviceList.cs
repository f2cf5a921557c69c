/*
 * Holds the wave-in, wave-out and combined audio device lists that derived classes fill, and finds
 * a device by id string within one class. The constructor allocates all three lists and then calls
 * the virtual Refresh, so an override runs before the derived constructor body.
 */
using System;
using System.Collections.Generic;
using ZentaTor.LogUtils;

namespace ZentaTor.APE.Audio
{
	public abstract class AudioDeviceListBase
	{
		protected List<AudioDeviceBase> _waveInDevices;
		protected List<AudioDeviceBase> _waveOutDevices;
		protected List<AudioDeviceBase> _allDevices;

		public List<AudioDeviceBase> AllDevices
		{
			get { return _allDevices; }
		}
		public List<AudioDeviceBase> WaveInDevices
		{
			get { return _waveInDevices; }
		}
		public List<AudioDeviceBase> WaveOutDevices
		{
			get { return _waveOutDevices; }
		}

		/// <summary>
		/// Compares lowercased ids, so the match ignores case; only waveIn and waveOut are
		/// searched, and any other class or no match returns null.
		/// </summary>
		public AudioDeviceBase GetDeviceByIdString( string deviceIdString, AudioDeviceClass deviceClass )
		{
			List<AudioDeviceBase> deviceList;
			switch( deviceClass )
			{
				case AudioDeviceClass.waveIn:
					deviceList = WaveInDevices;
					break;
				case AudioDeviceClass.waveOut:
					deviceList = WaveOutDevices;
					break;
				default:
					deviceList = null;
					break;
			}
			if( deviceList != null )
			{
				foreach( AudioDeviceBase device in deviceList )
				{
					if( device.DeviceIdString.ToLowerInvariant().CompareTo( deviceIdString.ToLowerInvariant() ) == 0 )
					{
						return device;
					}
				}
			}
			return null;
		}

		public virtual void Refresh()
		{
			_waveInDevices.Clear();
			_waveOutDevices.Clear();
			_allDevices.Clear();
		}

		public AudioDeviceListBase()
		{
			_waveInDevices = new List<AudioDeviceBase>();
			_waveOutDevices = new List<AudioDeviceBase>();
			_allDevices = new List<AudioDeviceBase>();
			Refresh();
		}
	}
}
