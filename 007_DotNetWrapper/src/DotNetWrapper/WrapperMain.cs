/*
 * Wraps the SsmSdk native calls in a managed class and relays native callbacks to managed
 * handlers. Control calls take a media ID and forward it straight to NativeMethods. String
 * arguments are marshalled into a temporary ANSI buffer that is freed right after the call. Each
 * On* method has a native callback shape with raw pointers. When its matching handler is set, it
 * turns C strings into .NET strings through ConvertCharToString and copies payload buffers into
 * new byte arrays before invoking the handler. Dispose(true) calls NativeRelease.
 */
using System.Runtime.InteropServices;

namespace SdkWrapper
{
	public partial class SsmSdkWrapper : System.IDisposable
	{
		/// <summary>
		/// Instance-bound delegates of the native callback types, pointing at this object's On*
		/// methods; held in fields, they stay reachable as long as the wrapper does.
		/// </summary>
		protected Dele_OnResponse OnResponseSink;
		protected Dele_OnEvent OnEventSink;
		protected Dele_OnEventFromMedia OnEventFromMediaSink;
		protected Dele_OnVideo OnVideoSink;
		protected Dele_OnAudio OnAudioSink;
		protected Dele_OnMeta OnMetaSink;
		protected Dele_OnMetaImage OnMetaImageSink;
		/// <summary>
		/// Managed handlers supplied by the caller; each may be null, and the matching On* method
		/// then does nothing beyond its return.
		/// </summary>
		protected Dele_OnResponse_ deleOnResponse;
		protected Dele_OnEvent_ deleOnEvent;
		protected Dele_OnEventFromMedia_ deleOnEventFromMedia;
		protected Dele_OnVideo_ deleOnVideo;
		protected Dele_OnAudio_ deleOnAudio;
		protected Dele_OnMeta_ deleOnMeta;
		protected Dele_OnMetaImage_ deleOnMetaImage;
		public unsafe SsmSdkWrapper(Dele_OnResponse_ deleOnResponse, Dele_OnEventFromMedia_ deleOnEventFromMedia, Dele_OnVideo_ deleOnVideo, Dele_OnAudio_ deleOnAudio, Dele_OnMeta_ deleOnMeta, Dele_OnMetaImage_ deleOnMetaImage)
		{
			this.deleOnResponse = deleOnResponse;
			this.deleOnEventFromMedia = deleOnEventFromMedia;
			this.deleOnVideo = deleOnVideo;
			this.deleOnAudio = deleOnAudio;
			this.deleOnMeta = deleOnMeta;
			this.deleOnMetaImage = deleOnMetaImage;
			// Method-group conversion creates delegates closed over this instance, so callbacks
			// arriving through a sink reach this object's handler fields.
			OnResponseSink = OnResponse;
			OnEventSink = OnEvent;
			OnEventFromMediaSink = OnEventFromMedia;
			OnVideoSink = OnVideo;
			OnAudioSink = OnAudio;
			OnMetaSink = OnMeta;
			OnMetaImageSink = OnMetaImage;
		}
		private void Release()
		{
			NativeMethods.NativeRelease();
		}
		/// <summary>
		/// The ID is narrowed to uint by an unchecked cast, so high bits are dropped: 0x1_0000_0005
		/// becomes 5.
		/// </summary>
		public void ReleaseMedia(ulong mediaID)
		{
			NativeMethods.NativeReleaseMedia((uint)mediaID);
		}
		public void MediaClose(uint mediaID)
		{
			NativeMethods.NativeMediaClose(mediaID);
		}
		public void Play(uint mediaID, double dbSpeed)
		{
			NativeMethods.NativePlay(mediaID, dbSpeed);
		}
		public void Pause(uint mediaID)
		{
			NativeMethods.NativePause(mediaID);
		}
		public unsafe void Seek(uint mediaID, string time, [MarshalAs(UnmanagedType.U1)] bool timeDST)
		{
			// The ANSI copy lives in unmanaged memory only for the duration of the native call and
			// is freed as soon as it returns.
			var intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(time);
			NativeMethods.NativeSeek(mediaID, (sbyte*)(void*)intPtr, timeDST);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
		}
		public void FrameAdvance(uint mediaID, int delta)
		{
			NativeMethods.NativeFrameAdvance(mediaID, delta);
		}
		public void MoveWindow(uint mediaID, int x, int y, int width, int height)
		{
			// This is the only control call that traps exceptions; a failure is written to Trace
			// and the call returns normally.
			try
			{
				NativeMethods.NativeMoveWindow(mediaID, x, y, width, height);
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("[EXCEPTION] SsmSdkWrapper::MoveWindows : " + ex.Message);
			}
		}
		public void SetSound(uint mediaID, [MarshalAs(UnmanagedType.U1)] bool on)
		{
			NativeMethods.NativeSetSound(mediaID, on);
		}
		public void SetVolume(uint mediaID, uint volume)
		{
			NativeMethods.NativeSetVolume(mediaID, volume);
		}
		public uint GetVolume(uint mediaID)
		{
			return NativeMethods.NativeGetVolume(mediaID);
		}
		public unsafe void SaveSnapshot(uint mediaID, string fileName)
		{
			var intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(fileName);
			NativeMethods.NativeSaveSnapshot(mediaID, (sbyte*)(void*)intPtr);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
		}
		/// <summary>
		/// strInfo is converted only when a handler exists, so with no handler the native string is
		/// never read.
		/// </summary>
		public unsafe void OnResponse(uint nCommandID, uint nErrorCode, uint nSequenceID, sbyte* strInfo, void* context)
		{
			string text = null;
			if (deleOnResponse != null)
			{
				text = string.Empty;
				ConvertCharToString(strInfo, ref text);
				deleOnResponse.Invoke(nCommandID, nErrorCode, nSequenceID, text);
			}
		}
		public unsafe void OnEvent(uint nEventID, sbyte* strInfo, void* context)
		{
			string text = null;
			if (deleOnEvent != null)
			{
				text = string.Empty;
				ConvertCharToString(strInfo, ref text);
				deleOnEvent.Invoke(nEventID, text);
			}
		}
		public unsafe void OnEventFromMedia(uint nEventID, void* context)
		{
			if (deleOnEventFromMedia != null)
			{
				deleOnEventFromMedia.Invoke(nEventID);
			}
		}
		public unsafe int OnVideo(uint nMediaID, uint nCodecType, ushort nFrameType, ushort nSequence, sbyte* strRecTime, uint nUtcTime, [MarshalAs(UnmanagedType.U1)] bool bDST, uint nTimeStamp, uint nWidth, uint nHeight, uint nVideoSize, byte* pVideo, void* context)
		{
			string text = null;
			if (deleOnVideo != null)
			{
				text = string.Empty;
				ConvertCharToString(strRecTime, ref text);
				// The frame is copied into a fresh managed array so the handler never holds a
				// pointer into native memory; a size of 0 yields an empty array.
				var array = new byte[(int)nVideoSize];
				System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)pVideo, array, 0, (int)(nint)nVideoSize);
				deleOnVideo.Invoke(nMediaID, nCodecType, nFrameType, nSequence, text, nUtcTime, bDST, nTimeStamp, nWidth, nHeight, nVideoSize, array);
			}
			// Returns 0 whether or not a handler ran.
			return 0;
		}
		public unsafe int OnAudio(uint nMediaID, uint nCodecType, uint nTimeStamp, int nBitPerSample, int nBitrate, int nChannel, int nSampleRate, uint nAudioSize, byte* pAudio, void* context)
		{
			// Unlike the video and metadata paths, no timestamp string is converted here; only the
			// payload is copied.
			if (deleOnAudio != null)
			{
				var array = new byte[(int)nAudioSize];
				System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)pAudio, array, 0, (int)(nint)nAudioSize);
				deleOnAudio.Invoke(nMediaID, nCodecType, nTimeStamp, nBitPerSample, nBitrate, nChannel, nSampleRate, nAudioSize, array);
			}
			return 0;
		}
		public unsafe void OnMeta(uint nMediaID, uint nStreamID, ushort nSequence, sbyte* strRecTime, uint nUtcTime, uint nTimeStamp, uint nMetaSize, byte* pMeta, void* context)
		{
			string text = null;
			if (deleOnMeta != null)
			{
				text = string.Empty;
				ConvertCharToString(strRecTime, ref text);
				var array = new byte[(int)nMetaSize];
				System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)pMeta, array, 0, (int)(nint)nMetaSize);
				deleOnMeta.Invoke(nMediaID, nStreamID, nSequence, text, nUtcTime, nTimeStamp, nMetaSize, array);
			}
		}
		public unsafe void OnMetaImage(uint nMediaID, uint nCodecType, ushort nFrameType, uint nObjectId, sbyte* strRecTime, uint nUtcTimeMillisec, uint nWidth, uint nHeight, uint nImageSize, byte* pImage, void* context)
		{
			string text = null;
			if (deleOnMetaImage != null)
			{
				text = string.Empty;
				ConvertCharToString(strRecTime, ref text);
				var array = new byte[(int)nImageSize];
				System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)pImage, array, 0, (int)(nint)nImageSize);
				deleOnMetaImage.Invoke(nMediaID, nCodecType, nFrameType, nObjectId, text, nUtcTimeMillisec, nWidth, nHeight, nImageSize, array);
			}
		}
		/// <summary>
		/// The native library is released only on explicit disposal; a call with disposing false
		/// does nothing.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				NativeMethods.NativeRelease();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			// After an explicit Dispose no finalization is needed, so the object is removed from
			// the finalizer queue.
			System.GC.SuppressFinalize(this);
		}
	}
}
