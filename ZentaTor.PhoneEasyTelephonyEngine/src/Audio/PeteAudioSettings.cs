using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

using ZentaTor.LogUtils;
using ZentaTor.PhoneEasyTelephonyEngine.MultiTimer;
using ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation;
using ZentaTor.APE.Misc;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
	/// <summary>
	/// Module that handles audio selection preferences and
	/// handles changing of devices.
	/// </summary>
	[ComVisible(true)]
	[Guid("EC6CCBF1-9C45-4f6c-975E-190EA517FB3C")]
	public class PeteAudioSettings : IPeteAudioSettings, ITimeoutable
	{
		private PeteAudioDeviceCollection _inputDevices;
		private PeteAudioDeviceCollection _outputDevices;

		private PeteAudioDevice _ringingDevice;
		private PeteAudioDevice _microphoneDevice;
		private PeteAudioDevice _speakersDevice;

		/// <summary>
		/// Guards only the three selected-device fields; events are fired after leaving it so
		/// handlers never run under this lock.
		/// </summary>
		private object _critSection; 

		private IPeteAudioDevicesUpdatedEvent _deviceUpdateHandler;

		private string _busyToneFileName;
		private string _callWaitingToneFileName;
		private string _dialToneFileName;
		private string _ringbackToneFileName;
		private string _ringToneFileName;

		private List<SupportedCodec> _codecPriorities;
		private Dictionary<SupportedCodec, string> _codecNamesMap;

		private event EventHandler _peteAudioDevicesUpdatedInternal;
		private event EventHandler<PeteSelectedAudioDevicesChangedEventArgs> _peteSelectedAudioDevicesChangedInternal;
		private event EventHandler<AudioCodecPrioritiesEventArgs> _peteAudioCodecsPrioritiesUpdatedInternal;
        
		private void _fireSelectedDeviceChanged(PeteAudioDevice old_device, PeteAudioDevice new_device)
		{
			try
			{
				// No event when the same instance is set again; devices are compared by reference,
				// not by name.
				if (_peteSelectedAudioDevicesChangedInternal != null &&
				    old_device != new_device) 
				{
					_peteSelectedAudioDevicesChangedInternal(
						this,
						new PeteSelectedAudioDevicesChangedEventArgs(old_device, new_device)
						);
				}
			}
			catch (Exception ex) 
			{
				// Handler failures are logged, never rethrown, so a faulty subscriber cannot stop
				// the device change.
				ApplicationLog<PeteLogCategories>.WriteEntry(ex.ToString(), LogDetailLevel.Problem, PeteLogCategories.Bug, 0, EventLogEntryType.Error);
			}
		}
    
		private void _setMicDevice(IPeteAudioDevice value)
		{
			PeteAudioDevice oldDevice = null;
			PeteAudioDevice newDevice = null;
			
			// startting to modify selected device, begin lock of small section
			lock (_critSection) 
			{
				oldDevice = _microphoneDevice;
				// Any IPeteAudioDevice that is not a PeteAudioDevice becomes null, i.e. the
				// selection is cleared.
				newDevice = value as PeteAudioDevice;

                _microphoneDevice = newDevice;
			}
			
			// ending small locked section.
			_fireSelectedDeviceChanged(oldDevice, newDevice);
		}

		/// <summary>
		/// Sets the speakers device.
		/// </summary>
		/// <param name="value">
		/// A <see cref="IPeteAudioDevice"/>
		/// </param>
		private void _setSpkDevice(IPeteAudioDevice value)
		{
			PeteAudioDevice oldDevice = null;
			PeteAudioDevice newDevice = null;
			
			// startting to modify selected device, begin lock of small section
			lock (_critSection) 
			{
				oldDevice = _speakersDevice;
				newDevice = value as PeteAudioDevice;
                
                _speakersDevice = newDevice;
			}
			
			// ending small locked section.
			_fireSelectedDeviceChanged(oldDevice, newDevice);
		}

		/// <summary>
		/// Sets the ringing device.
		/// </summary>
		/// <param name="value">
		/// A <see cref="IPeteAudioDevice"/>
		/// </param>
		private void _setRngDevice(IPeteAudioDevice value)
		{
			PeteAudioDevice oldDevice = null;
			PeteAudioDevice newDevice = null;
			
			// startting to modify selected device, begin lock of small section
			lock (_critSection) 
			{
				oldDevice = _ringingDevice;
				newDevice = value as PeteAudioDevice;

                _ringingDevice = newDevice;
			}
			
			// ending small locked section.
			_fireSelectedDeviceChanged(oldDevice, newDevice);
		}
 
		private void _trace(Exception e)
		{
			ApplicationLog<PeteLogCategories>.WriteEntry(e.ToString(), LogDetailLevel.Info, PeteLogCategories.Tracing, 0, EventLogEntryType.Error);
		}

		/// <summary>
		/// Internal event to be used in Telephony.
		/// Event is raised when audio devices are updated
		/// </summary>
		internal event EventHandler PeteAudioDevicesUpdatedInternal
		{
			add { _peteAudioDevicesUpdatedInternal += value; }
			remove { _peteAudioDevicesUpdatedInternal -= value; }
		}
		
		/// <summary>
		/// Internal event to be used in Telephony.
		/// Event is raised when a selected audio device changes
		/// </summary>
		internal event EventHandler<PeteSelectedAudioDevicesChangedEventArgs> PeteSelectedAudioDevicesChangedInternal
		{
			add { _peteSelectedAudioDevicesChangedInternal += value; }
			remove { _peteSelectedAudioDevicesChangedInternal -= value; }
		}
		
		/// <summary>
		/// Internal event to be used in Telephony.
		/// Event is raised when audio codec priorities are updated
		/// </summary>
		internal event EventHandler<AudioCodecPrioritiesEventArgs> PeteAudioCodecsPrioritiesUpdatedInternal
		{
			add { _peteAudioCodecsPrioritiesUpdatedInternal += value; }
			remove { _peteAudioCodecsPrioritiesUpdatedInternal -= value; }
		}
                



        /// <summary>Determines whether there is audio devices available.</summary>
        /// <value>Returns true only if both input and output devices are available.</value>
		internal bool HasAudioDevices
		{
			// False until both an input and an output device exist.
			get { return _outputDevices.HasDevices && _inputDevices.HasDevices; }
		}

		#region Tick Support

		/// <summary>
		/// Indicates whether instance is one shot - used by MultiTimer.
		/// </summary>
		bool ITimeoutable.IsOneShot
		{
			// Stays scheduled, so the device lists are rescanned on every period.
			get { return false; }
		}
		
		/// <summary>
		/// Called by MultiTimer to check the device lists for updates.
		/// </summary>
		/// <param name="state">State</param>
		void ITimeoutable.Timeout(object state)
		{
			// check the list of devices for updates.
			bool microphoneListUpdated;
			// Both lists are refreshed before any reselection, so a tick sees one consistent state
			// of both.
			_inputDevices.UpdateDeviceList(out microphoneListUpdated);
							
			bool speakersListUpdated;
			_outputDevices.UpdateDeviceList(out speakersListUpdated);
			
			// check if updates are available
			if (microphoneListUpdated)
			{
				// obtain the currently selected device
				string selectedInputDeviceName = String.Empty;
				
				// startting to read selected device, begin lock of small section
				lock (this._critSection)
				{
					if (this._microphoneDevice != null)
					{
						// Only the name is kept: the old device object may be gone from the new
						// list, so the choice is matched by name.
						selectedInputDeviceName = this._microphoneDevice.DeviceName;
					}
				}
				// ending small locked section.
                
                try
                {
					// If the old device vanished, GetDeviceByName falls back to the default
					// device; an empty list throws Bug and the selection is cleared.
					this._setMicDevice(this._inputDevices.GetCollection().GetDeviceByName(selectedInputDeviceName));
                }
                catch (Bug ex)
                {
					this._trace(ex);
					this._setMicDevice(null);
				}
			}
				
			// check if updates are available
			if (speakersListUpdated)
			{
				// obtain the currently selected device
				string selectedSpkDeviceName = String.Empty;
				// Ringer and speakers are tracked separately because both draw from the output
				// list but may be set to different devices.
				string selectedRngDeviceName = String.Empty;
      				
				// startting to read selected device, begin lock of small section
				lock (this._critSection) 
				{
					if (this._speakersDevice != null) {
						selectedSpkDeviceName = this._speakersDevice.DeviceName;
					}
					if (this._ringingDevice != null) {
						selectedRngDeviceName = this._ringingDevice.DeviceName;
					}
				}
				// ending small locked section.
                
                try
                {
					// Each fresh GetCollection call takes its own snapshot, so speakers and ringer
					// may be resolved against different snapshots.
					this._setSpkDevice(this._outputDevices.GetCollection().GetDeviceByName(selectedSpkDeviceName));
                }
                catch (Bug ex)
                {
					this._trace(ex);
					this._setSpkDevice(null);
				}
            
                try
                {
					this._setRngDevice(this._outputDevices.GetCollection().GetDeviceByName(selectedRngDeviceName));
                }
                catch (Bug ex)
                {
					this._trace(ex);
					this._setRngDevice(null);
				}
			}
			
			// check if a device collection update has taken place
			if (microphoneListUpdated || speakersListUpdated)
			{
				// trigger event, notifying that the device update has occured
				try
				{
					// notify internally (used by Telephony object)
					if (this._peteAudioDevicesUpdatedInternal != null) 
					{
						// The internal listeners run first; an exception there skips the client
						// handler since both share one try block.
						this._peteAudioDevicesUpdatedInternal(this, EventArgs.Empty);
					}
					
					// notify externally (used by client)
					IPeteAudioDevicesUpdatedEvent handler = this._deviceUpdateHandler;
					// Copied to a local so a concurrent set of the property cannot null it between
					// check and call.
					if (handler != null) 
					{
						handler.HandleDeviceListUpdate();
					}
				}
				catch (Exception ex) 
				{
					ApplicationLog<PeteLogCategories>.WriteEntry(ex.ToString(), LogDetailLevel.Problem, PeteLogCategories.Bug, 0, EventLogEntryType.Error);
				}
			}
		}
		
		/// <summary>
        /// Returns no state.
        /// </summary>
        /// <value>Timeout state always null.</value>
		object ITimeoutable.State
		{
			get { return null; }
		}
		
		#endregion

		/// <summary>
		/// Registered input devices.
		/// </summary>
		public IPeteAudioDeviceCollection InputDevices
		{
			// A new snapshot on each call; callers see no later rescans through it.
			get { return _inputDevices.GetCollection(); }
		}

		/// <summary>
		/// Registered output devices.
		/// </summary>
		public IPeteAudioDeviceCollection OutputDevices
		{
			get { return _outputDevices.GetCollection(); }
		}

		/// <summary>
		/// Speakers device get or set
		/// </summary>
		/// <exception cref="ArgumentNullException">If null is being set.</exception>
		public IPeteAudioDevice SpeakersDevice
		{
			get {
				IPeteAudioDevice _tmp = null;
				lock (_critSection) {
					_tmp = _speakersDevice;
				}
				return _tmp;
			}
			set {
				if (value == null) {
					// Public setters refuse null; only the rescan path may clear a selection.
					throw new ArgumentNullException("null cannot be set here!");
				}
				_setSpkDevice(value);
			}
		}

		/// <summary>
		/// Ringing device get or set
		/// </summary>
		/// <exception cref="ArgumentNullException">If null is being set.</exception>
		public IPeteAudioDevice RingingDevice
		{
			get {
				IPeteAudioDevice _tmp = null;
				lock (_critSection) {
					_tmp = _ringingDevice;
				}
				return _tmp;
			}
			set {
				if (value == null) {
					throw new ArgumentNullException("null cannot be set here!");
				}
				_setRngDevice(value);
			}
		}

		/// <summary>
		/// Microphone device get or set
		/// </summary>
		/// <exception cref="ArgumentNullException">If null is being set.</exception>
		public IPeteAudioDevice MicrophoneDevice
		{
			get {
				IPeteAudioDevice _tmp = null;
				lock (_critSection) {
					_tmp = _microphoneDevice;
				}
				return _tmp;
			}
			set {
				if (value == null) {
					throw new ArgumentNullException("null cannot be set here!");
				}
			    _setMicDevice(value);
			}
		}

		/// <summary>
		/// Audio file for busy tone selection
		/// </summary>
		public string BusyToneFileName
		{
			get { return this._busyToneFileName; }
			set { this._busyToneFileName = value; }
		}

		/// <summary>
		/// Audio file for call waiting tone selection
		/// </summary>
		public string CallWaitingToneFileName
		{
			get { return this._callWaitingToneFileName; }
			set { this._callWaitingToneFileName = value; }
		}

		/// <summary>
		/// Audio file for dial tone selection
		/// </summary>
		public string DialToneFileName
		{
			get { return this._dialToneFileName; }
			set { this._dialToneFileName = value; }
		}

		/// <summary>
		/// Audio file for ringback tone selection
		/// </summary>
		public string RingbackToneFileName
		{
			get { return this._ringbackToneFileName; }
			set { this._ringbackToneFileName = value; }
		}

		/// <summary>
		/// Audio file for ringing tone selection
		/// </summary>
		public string RingToneFileName
		{
			get { return this._ringToneFileName; }
			set { this._ringToneFileName = value; }
		}

		/// <summary>
		/// Gets or sets the object which handles device collection updates.
		/// </summary>
		public IPeteAudioDevicesUpdatedEvent PeteAudioDevicesUpdated
		{
			get { return this._deviceUpdateHandler; }
			set { this._deviceUpdateHandler = value; }
		}

		/// <summary>Available codecs</summary>
		public string AvailableCodecs
		{
			get {
				List<string> listCodecs = new List<string>();
				
				foreach (string codec in _codecNamesMap.Values)
				{
					// Each name is wrapped in double quotes, e.g. "G.711 PCMA","G.711
					// PCMU","G.729A"; the order follows the dictionary, not the priorities.
					listCodecs.Add("\"" + codec + "\"");
				}
				
				return String.Join(",", listCodecs.ToArray());
			}
		}
		
		/// <summary>Codec peference string (ie prefered audio codecs)</summary>
		public string CodecPrioritySequence
		{
			get {
				List<string> codecNames = new List<string>();

				foreach (SupportedCodec key in this._codecPriorities)
				{
					if (this._codecNamesMap.ContainsKey(key))
					{
						// Same quoted, comma-joined format the setter accepts, so the value
						// round-trips.
						codecNames.Add("\"" + this._codecNamesMap[key] + "\"");
					}
				}

				return String.Join(",", codecNames.ToArray());
			}
			set {
				// Built aside and taken only when every name is valid, so a rejected string
				// leaves the list as it was.
				List<SupportedCodec> priorities = new List<SupportedCodec>();
				
				if (!String.IsNullOrEmpty(value))
				{
					// Splitting on commas alone means a codec name that contains a comma cannot be
					// expressed.
					string[] listCodecs = value.Split(',');

					foreach (string listCodec in listCodecs)
					{
						SupportedCodec resolvedCodec = (SupportedCodec)(-1);
						foreach (KeyValuePair<SupportedCodec, string> pair in this._codecNamesMap)
						{
							// A doubled quote stands for a literal quote and single quotes are
							// stripped, e.g. ' "G.729A" ' becomes G.729A. Matching is exact and
							// case-sensitive.
							string inputName = listCodec.Trim().Replace("\"\"", "&quote").Replace("\"", "").Replace("&quote", "\"");
							if (pair.Value == inputName)
							{
								resolvedCodec = pair.Key;
								break;
							}
						}
						if (resolvedCodec == (SupportedCodec)(-1)) 
						{
							// check if the error is a bug
							throw new Bug(String.Format(
								"Bad codec name was passed into Set_CodecPrioritySequence. name '{0}', all sequence string: '{1}'",
								listCodec, value));
						}
						else if (priorities.Contains(resolvedCodec))
						{
							// check if the error is a bug
							throw new Bug(String.Format(
								"Duplicated codec name was passed into Set_CodecPrioritySequence. name: '{0}', all sequence string: '{1}'",
								listCodec, value));
						}

						priorities.Add(resolvedCodec);
					}
					this._codecPriorities.Clear();
					this._codecPriorities.AddRange(priorities);
					// Not raised for a null or empty string even though the list was cleared.
					if (this._peteAudioCodecsPrioritiesUpdatedInternal != null) 
					{
						// Listeners receive the live list, not a copy.
						this._peteAudioCodecsPrioritiesUpdatedInternal(this,new AudioCodecPrioritiesEventArgs(this._codecPriorities));
					}
				}
				else
				{
					this._codecPriorities.Clear();
				}
			}
		}

		/// <summary>Returns codec priorities in a List of SupportedCodecs.</summary>
		public List<SupportedCodec> CodecPriorities
		{
			// The live list is returned; changes by a caller bypass validation and the update
			// event.
			get { return _codecPriorities; }
		}

		/// <summary>Constructs a new PeteAudioSettings object.</summary>
		public PeteAudioSettings()
		{
			_critSection = new object();

			_inputDevices = new InputPeteAudioDeviceCollection();
			_outputDevices = new OutputPeteAudioDeviceCollection();
				
			_codecPriorities = new List<SupportedCodec>();
			_codecNamesMap = new Dictionary<SupportedCodec, string>();

			_codecNamesMap.Add(SupportedCodec.G711ALaw, "G.711 PCMA");
			_codecNamesMap.Add(SupportedCodec.G711ULaw, "G.711 PCMU");
			_codecNamesMap.Add(SupportedCodec.G729A, "G.729A");

			// Scheduled before the initial selection, so an early tick may run before the defaults
			// below are set.
			MultiTimer.MultiTimer.Instance.ScheduleObject(
				this,
				new TimerCounter(PeteTimeouts.AudioDevicesRescan)
				);

			// if we have output devices available use default one as selected
			if (_outputDevices.HasDevices)
			{
				// An empty name asks for the system default device, or the first device when none
				// is marked default.
				_ringingDevice = _outputDevices.GetCollection().GetDeviceByName(String.Empty) as PeteAudioDevice;
				_speakersDevice = _outputDevices.GetCollection().GetDeviceByName(String.Empty) as PeteAudioDevice;
			}
			
			// if we have input devices available use default one as selected
			if(_inputDevices.HasDevices)
			{
				_microphoneDevice = _inputDevices.GetCollection().GetDeviceByName(String.Empty) as PeteAudioDevice;
			}       
		}
	}
}
