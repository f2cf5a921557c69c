namespace ZentaTor.APE.Audio
{
    /// <summary>
    /// A sound device as AudioDeviceListBase keeps it, found by its id string.
    /// </summary>
    public abstract class AudioDeviceBase
    {
        public abstract string DeviceIdString { get; }
    }
}
