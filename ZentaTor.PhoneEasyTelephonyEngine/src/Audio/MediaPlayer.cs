using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

using DirectShowLib;
using ZentaTor.PhoneEasyTelephonyEngine.Threading;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
  /// <summary>
  /// Plays media file to the specified audio output device.
  /// </summary>
  public class MediaPlayer
  {
    // The standard GUID guaranteed to be recognized by COM
    // for all classes that implement IBaseFilter.
    private static Guid IID_IBaseFilter = typeof(IBaseFilter).GUID;

    // Used as a return type for DMO's and DirectShow filtergraphs.
    private const uint S_OK = 0x00000000;
    private const uint S_FALSE = 0x00000001;
    private const uint E_ABORT = 0x80004004;

    // Media playing objects
    IGraphBuilder _graphBuilder;
    IMediaControl _mediaControl;
    IMediaEvent _mediaEvent;
    IBaseFilter _deviceFilter;
    IBasicAudio _basicAudio;

    // Critical section for all of the Directsound objects.
    // Not really necessary as we only access buffers within dispatcher, but is safer way!
    object _critSection = new Object();

    // Termination flag; indicates that we should stop playing file ASAP
    bool _terminateRequested;

    // Indicates that we should loop on playing file forever
    bool _loop;
        
    // Reference to the Pete device that we send data to
    PeteAudioDevice _peteAudioDevice;

    // Volume
    float _volume;

    // Threading -- we dispatch to the PETE dispatcher since we use shared
    // Directsound buffers
    ZentaTor.PhoneEasyTelephonyEngine.Threading.Dispatcher _dispatcher;

    /// <summary>
    /// Volume changed handler
    /// </summary>
    /// <param name="sender">The supplied sender argument</param>
    /// <param name="e">Audio device event args</param>
    void _handleVolumeChange(object sender, PeteAudioDeviceVolumeChangedEventArgs e)
    {
      // Runs on whatever thread raises VolumeChanged; _setVolume takes the lock, so the new level
      // reaches the graph at once while it is still built.
      _volume = e.NewVolume;
      _setVolume();
    }
        
    /// <summary>
    /// Builds the graph necessary to play file via specified device
    /// </summary>
    /// <param name="device">The DirectShow audio DeviceFilter to use for playing file</param>
    /// <param name="file_name">The full path to the file to play</param>
    /// <returns>Success or an error code.</returns>
    int _buildGraph(DsDevice device, string file_name)
    {
      // Any nonzero HRESULT, including S_FALSE, is treated as failure here; the caller turns it
      // into an IOException.
      int hr = 0;

      _graphBuilder = new FilterGraph() as IGraphBuilder;

      // Get the device filter
      object filter_device;
      // Binds the moniker to the renderer filter for this device; adding it to the graph before
      // RenderFile makes rendering route audio to it rather than the default output.
      device.Mon.BindToObject(null, null, ref IID_IBaseFilter, out filter_device);
      _deviceFilter = filter_device as IBaseFilter;

      if (_deviceFilter == null)
      {
        _cleanup();
        throw new IOException("IBaseFilter is not supported! Very bad error as we don't have return code here!");
      }

      hr = _graphBuilder.AddFilter(_deviceFilter, device.Name);
      if (hr != S_OK)
      {
        _cleanup();
        return hr;
      }

      // RenderFile builds the source and decoder chain for the file and connects it to the
      // renderer already in the graph.
      hr = _graphBuilder.RenderFile(file_name, null);
      if (hr != S_OK)
      {
        _cleanup();
        return hr;
      }

      _basicAudio = _graphBuilder as IBasicAudio;
      _mediaControl = _graphBuilder as IMediaControl;
      _mediaEvent = _graphBuilder as IMediaEvent;

      if (_basicAudio == null)
      {
        _cleanup();
        throw new IOException("Well, _basicAudio == null! We don't have return code here and so this is very bad!");
      }

      return hr;
    }
    
    /// <summary>
    /// Releases all resources in case something went wrong.
    /// </summary>
    void _cleanup()
    {
      // Teardown is queued on the dispatcher; when called from another thread it runs later, so
      // fields may still be set for a short time after this returns.
      _dispatcher.BeginInvoke(delegate
      {
        lock (_critSection)
        {
          _basicAudio = null;

          if (_deviceFilter != null)
          {
            _deviceFilter.Stop();
            if (Marshal.IsComObject(_deviceFilter)) Marshal.ReleaseComObject(_deviceFilter);
            _deviceFilter = null;        
          }

          if (_mediaControl != null)
          {
            // The graph is stopped before Abort and before the references are dropped, so no
            // stream keeps running on a released filter.
            _mediaControl.Stop();
            _mediaControl = null;
            _mediaEvent = null;
          }

          if (_graphBuilder != null)
          {
            _graphBuilder.Abort();
            _graphBuilder = null;
          }

          if (_peteAudioDevice != null)
          {
            // Detaching the handler lets the device stop holding this player; after this, volume
            // changes no longer reach it.
            _peteAudioDevice.VolumeChanged -= _handleVolumeChange;
          }
        }
      });
    }
        
    /// <summary>
    /// Returns the DirectShow audio OutPut DeviceFilter that coresponds to <code>pete_device</code> or
    /// null if one is not found.
    /// </summary>
    /// <param name="pete_device">The PeteAudioDevice to lookup in the DirectShow audio device collection.</param>
    /// <returns>Matching DirectShow audio device or null if a match cannot be found.</returns>
    DsDevice _lookupDevice(IPeteAudioDevice pete_device)
    {
      DsDevice dev = null;

      // Enumerate all audio output devices present on the system
      // and lookup the one that corresponds to this Pete audio device
      DsDevice[] audioOutDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioRendererCategory);
      
      foreach (DsDevice d in audioOutDevices)
      {
        // Match is by exact, case-sensitive friendly name; with duplicate names the first
        // enumerated device wins.
        if (d.Name == pete_device.DeviceName)
        {
          dev = d;
          break;
        }
      }

      return dev;
    }

    /// <summary>
    /// Starts playing media file.
    /// </summary>
    /// <returns>Success or error code</returns>
    int _play()
    {
      try
      {
        int hr = 0;
        
        // Reset position to beginning of file
        IMediaPosition pos = _graphBuilder as IMediaPosition;
        // Rewinds to zero so each loop pass restarts from the beginning; this runs on every call,
        // not only the first.
        hr = pos.put_CurrentPosition(0);

        if (hr != S_OK)
        {
          _cleanup();
          return hr;
        }

        // Run box of electrons
        hr = _mediaControl.Run();
        // Run may return S_FALSE when the graph is still changing to running state; that counts as
        // success.
        if (hr != S_OK && hr != S_FALSE)
        {
          _cleanup();
          return hr;
        }

        // Reset on success as previous callback may have existed
        hr = 0;

        // Applied after Run so the device volume also holds on each new loop pass.
        _setVolume();

        // Wait for the playback to complete
        WaitCallback wc = null;
        if (wc == null)
        {
          // Polls for completion every 100 ms so Stop is noticed within about that time, without
          // blocking a dispatcher thread.
          wc = new WaitCallback(delegate
          {
            EventCode code = EventCode.Complete;

            try
            {
              while (!_terminateRequested)
              {
                // On timeout code is not Complete, so the loop checks the termination flag again.
                _mediaEvent.WaitForCompletion(100, out code);
                if (code == EventCode.Complete)
                  break;
              }

              if (_loop && !_terminateRequested)
              {
                // Looping re-enters _play from the pool thread, which queues a new waiter; one
                // waiter is active at a time.
                _play();
              }
              else
              {
                Thread.Sleep(1);
                _cleanup();
              }
            }
            catch (Exception)
            {
              // Any failure while waiting ends playback and releases the graph; nothing is passed
              // back to the creator.
              _cleanup();
            }
          });
        }
        ThreadPool.QueueUserWorkItem(wc);
        
        return hr;
      }
      catch (Exception e)
      {
        _cleanup();
        throw new IOException("Could not play file specified because of the following error: " + e.Message, e);
      }
    }

    /// <summary>
    /// Sets the volume of the media file playing.
    /// </summary>
    void _setVolume()
    {
      lock (_critSection)
      {
        if (_basicAudio != null)
        {
          // Squaring maps the linear device volume to a power ratio before conversion to decibels.
          double new_volume = _volume * _volume;
          // Floor avoids Log10(0); 1e-10 gives -10000, the quietest value put_Volume takes.
          if (new_volume < 0.0000000001)
            new_volume = 0.0000000001;
          // Hundredths of a decibel: volume 0.5 gives power 0.25, log10 is about -0.602, so -602.
          int hundredths_db = (int)(1000.0 * Math.Log10(new_volume));
          // Values out of the valid range of -10000 to 0 fall back to 0, full volume.
          if (hundredths_db < -10000 || hundredths_db > 0)
            hundredths_db = 0;

          _basicAudio.put_Volume(hundredths_db);
        }
      }
    }

    /// <summary>
    /// Stops the audio (or, signals that it ought to be stopped). The resources are released
    /// asynchronously. 
    /// </summary>
    public void Stop()
    {
      // Only sets the flag; the waiter sees it within about 100 ms and then runs cleanup.
      _terminateRequested = true;
    }
        
    /// <summary>
    /// Creates media player that will play the specified media file ON the specified device.
    /// </summary>
    /// <param name="pete_dispatcher">The dispatcher to use for handling of media playing</param>
    /// <param name="device">The device to play the file ON</param>
    /// <param name="file_name">The path to the file with sampled audio or a playlist file (.m3u) or MIDI file (either with
    /// extension .mid or .midi)</param>
    /// <param name="loop">Indicates whether to play the file indefinitely (or until stopped).</param>
    public MediaPlayer(Dispatcher pete_dispatcher, PeteAudioDevice device, string file_name, bool loop)
    {
      // Need valid dispatcher
      if (pete_dispatcher == null)
      {
        throw new ArgumentNullException("dispatcher == null!");
      }
      _dispatcher = pete_dispatcher;

      // Need valid device and file
      if (device == null)
      {
        throw new ArgumentNullException("device == null!");
      }
      if (! File.Exists(file_name))
      {
        throw new IOException("File \"" + file_name + "\" does not exist!");
      }

      _loop = loop;
      _terminateRequested = false;
      _peteAudioDevice = device;
      _volume = _peteAudioDevice.Volume;
      // Subscribed before the graph exists; _setVolume skips the call while _basicAudio is null.
      _peteAudioDevice.VolumeChanged += _handleVolumeChange;

      // Lookup the actual DirectShow device
      DsDevice ds_device = _lookupDevice(device);

      if (ds_device == null)
      {
        throw new Bug("Could not find output DirectSound device matching name \"" + device.DeviceName + "\"!");
      }

      int res = _buildGraph(ds_device, file_name);
      if (res != S_OK)
      {
        throw new IOException(DsError.GetErrorText(res));
      }
      
      // The constructor returns once playback has started; completion and looping run in the
      // background.
      res = _play();
      if (res != S_OK)
      {
        throw new IOException(DsError.GetErrorText(res));
      }
    }
  }
}
