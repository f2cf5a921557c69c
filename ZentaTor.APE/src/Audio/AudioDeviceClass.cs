/*
 * Names the audio input and output device directions, plus an invalid marker.
 */
namespace ZentaTor.APE.Audio
{
	public enum AudioDeviceClass
	{
		waveIn,
		waveOut,
		invalid
	}
}
