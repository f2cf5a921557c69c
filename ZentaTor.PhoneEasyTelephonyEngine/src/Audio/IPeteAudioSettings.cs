using System;
using System.Runtime.InteropServices;

using ZentaTor.APE.Misc;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
	/// <summary>
	/// The IPeteAudioSettings interface provides a interface which encapsulates
	/// methods that are used to obtain the device collections, specify
	/// ringing devices, speaker, etc...
	/// </summary>
	[ComVisible(true)]
	[Guid("A9A2D4B4-F940-4015-838D-7860427815F2")]
	public interface IPeteAudioSettings
	{
		#region Device collections
		/// <summary>
		/// Input devices.  Capture (recording devices).
		/// </summary>
		IPeteAudioDeviceCollection InputDevices
		{
			// Each read returns a snapshot copy of the current device list.
			get;
		}

		/// <summary>
		/// Output devices. Speakers.
		/// </summary>
		IPeteAudioDeviceCollection OutputDevices
		{
			get;
		}
		#endregion

		/// <summary>
		/// An object which handles the collection updates.
		/// </summary>
		IPeteAudioDevicesUpdatedEvent PeteAudioDevicesUpdated
		{
			get;
			// Called after a rescan that changed either device list, never when nothing changed.
			set;
		}

		#region Devices to be used
		/// <summary>
		/// The speakers device used to output the playback to.
		/// </summary>
		/// <remarks>
		/// If this device is null the hardware output will be muted,
		/// but playback will continue.  This functionality may be
		/// useful for muting the hardware.  HOWEVER, if the set value
		/// is incorrect or is null an exception will be thrown by the
		/// <see cref="Telephony`1.Process()"/> function.
		/// </remarks>
        IPeteAudioDevice SpeakersDevice
        {
            get;
			// Setting null throws; it becomes null only when a rescan finds no usable output
			// device.
			set;
        }

		/// <summary>
		/// Device used for outputting ringing.
		/// </summary>
		/// <remarks>
		/// If this device is null the ringing output will be muted.
		/// However, if the set value
		/// is incorrect or is null an exception will be thrown by the
		/// <see cref="Telephony`1.Process()"/> function.
		/// </remarks>
        IPeteAudioDevice RingingDevice
		{
			get;
			// Drawn from the output list and chosen separately from the speakers.
			set;
		}

		/// <summary>
		/// The input device used for voice transmission.
		/// </summary>
		/// <remarks>
		/// If this device is null the microphone will be muted.  However, if the set value
		/// is incorrect or is null an exception will be thrown by the
		/// <see cref="Telephony`1.Process()"/> function.
		/// </remarks>
        IPeteAudioDevice MicrophoneDevice
		{
			get;
			// Setting null throws; it becomes null only when a rescan finds no input device.
			set;
        }
		#endregion
 
		#region Tone sources
		/// <summary>
		/// When set to a valid file - this file will be the busy singal
		/// source, overriding the default PCC's busy signal.  This file
		/// overrides the busy signals of all configured telephones.
		/// </summary>
		/// <remarks>
		/// Pass NULL to this function to get back to the default setting.
		/// </remarks>
        string BusyToneFileName
		{
			get;
			set;
        }

		/// <summary>
		/// When set to a valid file - this file will be the call
		/// waiting tone source, overriding the default PCC's call waiting signal.
		/// This file overrides the call waiting signals of all configured telephones.
		/// </summary>
		/// <remarks>
		/// Pass NULL to this function to get back to the default setting.
		/// </remarks>
		string CallWaitingToneFileName
		{
			get;
			set;
		}

		/// <summary>
		/// When set to a valid file - this file will be the dial tone
		/// source, overriding the default PCC's dial signal.  This file
		/// overrides the dial tone signals of all configured telephones.
		/// </summary>
		/// <remarks>
		/// Pass NULL to this function to get back to the default setting.
		/// </remarks>
		string DialToneFileName
		{
			get;
			set;
		}

		/// <summary>
		/// When set to a valid file - this file will be the ringback tone source,
		/// overriding the default PCC's ringback tone.  This file overrides the
		/// ringback tones of all configured telephones.
		/// </summary>
		/// <remarks>
		/// Pass NULL to this function to get back to the default setting.
		/// </remarks>
		string RingbackToneFileName
		{
			get;
			set;
		}

		/// <summary>
		/// When set to a valid file - this file will be used as the ringtone
		/// source when an incoming call is available, overriding the default
		/// ringtone of the PCC. This file overrides the ring tones of all
		/// configured telephones.
		/// </summary>
		/// <remarks>
		/// Pass NULL to this function to get back to the default setting.
		/// </remarks>
		string RingToneFileName
		{
			get;
			set;
		}
		#endregion
		
		/// <summary>
		/// Available codecs
		/// </summary>
		string AvailableCodecs
		{
			get;
		}
		
		/// <summary>
		/// Codec priority preference string (ie prefered audio codecs)
		/// </summary>
		string CodecPrioritySequence
		{
			get;
			// A quoted, comma-separated list of names from AvailableCodecs; an unknown or repeated
			// name throws Bug.
			set;
		}
    }
}
