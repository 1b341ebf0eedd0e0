/*
 * Callback signatures for a native media SDK covering audio, video, metadata, metadata images,
 * events and command responses. Each unsafe delegate takes raw native arguments: sbyte* text, a
 * byte* buffer passed with its size, and an opaque void* context. Its underscore-suffixed partner
 * keeps the same leading parameters. It takes string and byte[] in place of the pointers and drops
 * the context. Only the raw audio and video callbacks return int; every managed partner returns
 * void.
 */
using System.Runtime.InteropServices;

namespace SdkWrapper
{
	/// <summary>
	/// Returns int to the native caller, unlike Dele_OnAudio_, which returns void. No meaning for
	/// that int is fixed by this declaration.
	/// </summary>
	public unsafe delegate int Dele_OnAudio(uint nMediaID, uint nCodecType, uint nTimeStamp, int nBitPerSample, int nBitrate, int nChannel, int nSampleRate, uint nAudioSize, byte* pAudio, void* context);

	public delegate void Dele_OnAudio_(uint nMediaID, uint nCodecType, uint nTimeStamp, int nBitPerSample, int nBitrate, int nChannel, int nSampleRate, uint nAudioSize, byte[] audioData);

	public unsafe delegate void Dele_OnEvent(uint nEventID, sbyte* strInfo, void* context);

	public unsafe delegate void Dele_OnEventFromMedia(uint nEventID, void* context);

	public delegate void Dele_OnEventFromMedia_(uint nEventID);

	public delegate void Dele_OnEvent_(uint nEventID, string strInfo);

	public unsafe delegate void Dele_OnMeta(uint nMediaID, uint nStreamID, ushort nSequence, sbyte* strRecTime, uint nUtcTime, uint nTimeStamp, uint nMetaSize, byte* pMeta, void* context);

	public unsafe delegate void Dele_OnMetaImage(uint nMediaID, uint nCodecType, ushort nFrameType, uint nObjectId, sbyte* strRecTime, uint nUtcTimeMillisec, uint nWidth, uint nHeight, uint nImageSize, byte* pImage, void* context);

	public delegate void Dele_OnMetaImage_(uint nMediaID, uint nCodecType, ushort nFrameType, uint nObjectId, string strRecTime, uint nUtcTimeMillisec, uint nWidth, uint nHeight, uint nImageSize, byte[] pImage);

	public delegate void Dele_OnMeta_(uint nMediaID, uint nStreamID, ushort nSequence, string strRecTime, uint nUtcTime, uint nTimeStamp, uint nMetaSize, byte[] meta);

	public unsafe delegate void Dele_OnResponse(uint nCommandID, uint nErrorCode, uint nSequenceID, sbyte* strInfo, void* context);

	public delegate void Dele_OnResponse_(uint nCommandID, uint nErrorCode, uint nSequenceID, string strInfo);

	/// <summary>
	/// MarshalAs U1 marshals bDST as a one-byte boolean instead of the default four-byte Win32
	/// BOOL, so the native side must pass a single byte.
	/// </summary>
	public unsafe delegate int Dele_OnVideo(uint nMediaID, uint nCodecType, ushort nFrameType, ushort nSequence, sbyte* strRecTime, uint nUtcTime, [MarshalAs(UnmanagedType.U1)] bool bDST, uint nTimeStamp, uint nWidth, uint nHeight, uint nVideoSize, byte* pVideo, void* context);

	/// <summary>
	/// Keeps the same one-byte bool marshaling as the raw video delegate.
	/// </summary>
	public delegate void Dele_OnVideo_(uint nMediaID, uint nCodecType, ushort nFrameType, ushort nSequence, string strRecTime, uint nUtcTime, [MarshalAs(UnmanagedType.U1)] bool bDST, uint nTimeStamp, uint nWidth, uint nHeight, uint nVideoSize, byte[] videoData);
}
