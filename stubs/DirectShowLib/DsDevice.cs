// Plain stand-in for DirectShowLib (the DirectShow wrapper; Windows COM, not served by any
// registry): the sound devices ZentaTorPhoneEasyTelephonyEngine lists. The device list comes from
// the environment variable ZENTATOR_AUDIO_DEVICES, read again on every call so a run can unplug
// and plug devices, e.g. "in:Microphone;out:Speakers;out:Headset". Each entry is "in:<name>" (a
// capture device) or "out:<name>" (a renderer); entries are split on ';', and the first ':' ends
// the direction. WaveInId/WaveOutId is the entry's index among those of its direction, so the
// first of each is the default device (id 0). Unset or empty means no devices.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid AudioInputDevice = new Guid("33D9A762-90C8-11D0-BD43-00A0C911CE86");
        public static readonly Guid AudioRendererCategory = new Guid("E0F158E1-CB04-11D0-BD4E-00A0C911CE86");
    }

    public class DsDevice
    {
        DsDevice(string name, DsMoniker moniker)
        {
            Name = name;
            Mon = moniker;
        }

        public string Name { get; }

        /// <summary>
        /// An IMoniker in the real library; here only the two bind calls the engine makes.
        /// </summary>
        public DsMoniker Mon { get; }

        /// <summary>
        /// The devices of the category listed in ZENTATOR_AUDIO_DEVICES at this moment; an
        /// unknown category or an unset variable gives an empty array.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            List<DsDevice> devices = new List<DsDevice>();
            string wanted = category == FilterCategory.AudioInputDevice ? "in"
                : category == FilterCategory.AudioRendererCategory ? "out" : null;
            string list = Environment.GetEnvironmentVariable("ZENTATOR_AUDIO_DEVICES") ?? "";
            foreach (string entry in list.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                string direction = colon < 0 ? "" : entry.Substring(0, colon).Trim().ToLowerInvariant();
                string name = colon < 0 ? "" : entry.Substring(colon + 1).Trim();
                if ((direction != "in" && direction != "out") || name.Length == 0)
                {
                    Trace.WriteLine("DirectShowLib stand-in: ZENTATOR_AUDIO_DEVICES entry \"" + entry + "\" ignored; expected in:<name> or out:<name>");
                }
                else if (direction == wanted)
                {
                    devices.Add(new DsDevice(name, new DsMoniker(name, direction == "in" ? "WaveInId" : "WaveOutId", devices.Count)));
                }
            }
            return devices.ToArray();
        }
    }

    public class DsMoniker
    {
        readonly string _name;
        readonly string _waveIdProperty;
        readonly int _waveId;

        internal DsMoniker(string name, string wave_id_property, int wave_id)
        {
            _name = name;
            _waveIdProperty = wave_id_property;
            _waveId = wave_id;
        }

        /// <summary>
        /// Gives the device's IPropertyBag; any other interface throws E_NOINTERFACE.
        /// </summary>
        public void BindToStorage(object bind_context, object moniker_to_left, ref Guid riid, out object storage)
        {
            if (riid != typeof(IPropertyBag).GUID)
            {
                throw new COMException("No such interface", DsError.E_NOINTERFACE);
            }
            storage = new DevicePropertyBag(_waveIdProperty, _waveId);
        }

        /// <summary>
        /// Gives the device's IBaseFilter (its renderer or capture filter); any other interface
        /// throws E_NOINTERFACE.
        /// </summary>
        public void BindToObject(object bind_context, object moniker_to_left, ref Guid riid, out object obj)
        {
            if (riid != typeof(IBaseFilter).GUID)
            {
                throw new COMException("No such interface", DsError.E_NOINTERFACE);
            }
            obj = new DeviceFilter(_name);
        }
    }

    public interface IErrorLog
    {
    }

    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    public interface IPropertyBag
    {
        int Read(string property_name, out object value, IErrorLog error_log);
    }

    /// <summary>
    /// Answers only WaveInId (capture devices) or WaveOutId (renderers), as an int.
    /// </summary>
    class DevicePropertyBag : IPropertyBag
    {
        readonly string _waveIdProperty;
        readonly int _waveId;

        internal DevicePropertyBag(string wave_id_property, int wave_id)
        {
            _waveIdProperty = wave_id_property;
            _waveId = wave_id;
        }

        public int Read(string property_name, out object value, IErrorLog error_log)
        {
            value = property_name == _waveIdProperty ? (object)_waveId : null;
            return value == null ? DsError.E_INVALIDARG : 0;
        }
    }

    [Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770")]
    public interface IBaseFilter
    {
        int Stop();
    }

    class DeviceFilter : IBaseFilter
    {
        internal DeviceFilter(string device_name)
        {
            DeviceName = device_name;
        }

        internal string DeviceName { get; }

        public int Stop()
        {
            return 0;
        }
    }

    public static class DsError
    {
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int E_NOINTERFACE = unchecked((int)0x80004002);
        internal const int E_ABORT = unchecked((int)0x80004004);
        internal const int FILE_NOT_FOUND = unchecked((int)0x80070002);
        internal const int VFW_E_UNSUPPORTED_STREAM = unchecked((int)0x80040265);

        /// <summary>
        /// Throws a COMException for a failure code (negative); success codes do nothing.
        /// </summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                throw new COMException(GetErrorText(hr), hr);
            }
        }

        public static string GetErrorText(int hr)
        {
            switch (hr)
            {
                case 0: return "No error.";
                case E_INVALIDARG: return "The parameter is incorrect.";
                case E_NOINTERFACE: return "No such interface supported.";
                case E_ABORT: return "Operation aborted.";
                case FILE_NOT_FOUND: return "The system cannot find the file specified.";
                case VFW_E_UNSUPPORTED_STREAM: return "Cannot play back the file: the DirectShowLib stand-in plays only WAV (RIFF) files.";
                default: return "Error 0x" + hr.ToString("X8") + ".";
            }
        }
    }
}
