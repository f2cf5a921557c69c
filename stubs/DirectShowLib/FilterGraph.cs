// Plain stand-in for DirectShowLib (the DirectShow wrapper; Windows COM, not served by any
// registry): the filter graph ZentaTorPhoneEasyTelephonyEngine plays tone files with. It makes no
// sound: RenderFile reads the length of a WAV (RIFF) file (data bytes / byte rate; other formats
// fail with VFW_E_UNSUPPORTED_STREAM), Run starts a clock, and WaitForCompletion reports Complete
// once that length has passed. Each Run writes "played <file> on <device>" to Trace
// (MONO_TRACE_LISTENER=Console.Out shows it). The renderer devices come from the environment
// variable ZENTATOR_AUDIO_DEVICES (see DsDevice.cs).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace DirectShowLib
{
    /// <summary>
    /// Only Complete is raised; 0 means no event came before the timeout.
    /// </summary>
    public enum EventCode
    {
        Complete = 0x01
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter filter, string name);
        int RenderFile(string file_name, string play_list);
        int Abort();
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IMediaEvent
    {
        int WaitForCompletion(int timeout_ms, out EventCode event_code);
    }

    public interface IMediaPosition
    {
        int put_CurrentPosition(double seconds);
    }

    public interface IBasicAudio
    {
        int put_Volume(int volume);
    }

    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEvent, IMediaPosition, IBasicAudio
    {
        readonly object _lock = new object();
        readonly Stopwatch _clock = new Stopwatch();
        string _deviceName = "the default device";
        string _fileName;
        double _length;
        double _position;
        int _volume;

        public int AddFilter(IBaseFilter filter, string name)
        {
            lock (_lock)
            {
                DeviceFilter device = filter as DeviceFilter;
                _deviceName = device != null ? device.DeviceName : name;
            }
            return 0;
        }

        public int RenderFile(string file_name, string play_list)
        {
            if (!File.Exists(file_name))
            {
                return DsError.FILE_NOT_FOUND;
            }
            double length = _readWaveSeconds(file_name);
            if (length < 0)
            {
                return DsError.VFW_E_UNSUPPORTED_STREAM;
            }
            lock (_lock)
            {
                _fileName = file_name;
                _length = length;
                _position = 0;
            }
            return 0;
        }

        /// <summary>
        /// Seconds of sound in a RIFF WAVE file (data chunk bytes / the fmt chunk's average bytes
        /// per second), or -1 when the file is not one.
        /// </summary>
        static double _readWaveSeconds(string file_name)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file_name)))
            {
                Stream stream = reader.BaseStream;
                if (stream.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                {
                    return -1;
                }
                reader.ReadUInt32();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                {
                    return -1;
                }
                long byte_rate = 0;
                while (stream.Length - stream.Position >= 8)
                {
                    string chunk_id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    long chunk_size = reader.ReadUInt32();
                    long next_chunk = stream.Position + chunk_size + (chunk_size & 1);
                    if (chunk_id == "fmt " && chunk_size >= 12)
                    {
                        reader.ReadUInt64();            // format tag, channels, sample rate
                        byte_rate = reader.ReadUInt32();
                    }
                    else if (chunk_id == "data" && byte_rate > 0)
                    {
                        // A streamed file may carry a data size larger than what is there.
                        return Math.Min(chunk_size, stream.Length - stream.Position) / (double)byte_rate;
                    }
                    stream.Position = next_chunk;
                }
                return -1;
            }
        }

        public int Abort()
        {
            return 0;
        }

        public int Run()
        {
            lock (_lock)
            {
                _clock.Start();
                Trace.WriteLine("DirectShowLib stand-in: played \"" + _fileName + "\" on \"" + _deviceName + "\" (" + _length.ToString("0.###") + " s)");
            }
            return 0;
        }

        public int Stop()
        {
            lock (_lock)
            {
                _position = _currentPosition();
                _clock.Reset();
            }
            return 0;
        }

        double _currentPosition()
        {
            return Math.Min(_length, _position + _clock.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Waits until the rendered length has been played (Complete, S_OK) or timeout_ms has
        /// passed (0, E_ABORT); a stopped graph never completes. -1 waits without limit.
        /// </summary>
        public int WaitForCompletion(int timeout_ms, out EventCode event_code)
        {
            double remaining_ms;
            lock (_lock)
            {
                remaining_ms = _clock.IsRunning ? (_length - _currentPosition()) * 1000.0 : double.MaxValue;
            }
            if (timeout_ms >= 0 && remaining_ms > timeout_ms)
            {
                Thread.Sleep(timeout_ms);
                event_code = 0;
                return DsError.E_ABORT;
            }
            Thread.Sleep(remaining_ms == double.MaxValue ? Timeout.Infinite : (int)Math.Ceiling(Math.Max(0, remaining_ms)));
            event_code = EventCode.Complete;
            return 0;
        }

        public int put_CurrentPosition(double seconds)
        {
            lock (_lock)
            {
                _position = seconds;
                if (_clock.IsRunning)
                {
                    _clock.Restart();
                }
            }
            return 0;
        }

        /// <summary>
        /// Keeps the volume (hundredths of a decibel, -10000 to 0); nothing is heard either way.
        /// </summary>
        public int put_Volume(int volume)
        {
            if (volume < -10000 || volume > 0)
            {
                return DsError.E_INVALIDARG;
            }
            lock (_lock)
            {
                _volume = volume;
            }
            return 0;
        }
    }
}
