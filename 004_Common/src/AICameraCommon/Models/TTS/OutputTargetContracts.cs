/*
 * Kinds of audio output target and sound source. Audio shares AudioOut's value.
 */
namespace AICameraCommon
{
	public enum OutputTargetKind
	{
		Speaker,
		Group
	}
	public enum SoundSourceKind
	{
		AudioOut,
		Tts,
		Audio = AudioOut
	}
}
