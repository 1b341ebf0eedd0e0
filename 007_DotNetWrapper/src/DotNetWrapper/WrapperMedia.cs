/*
 * Wraps the native media calls: InitializeMedia registers this class's callback sinks and returns
 * the media id that MediaOpen passes, with its strings marshalled as ANSI, to open a stream.
 */
namespace SdkWrapper
{
	public partial class SsmSdkWrapper
	{
		public void InitializeMedia(System.IntPtr hwnd, int mediaProcessingMode, ref uint mediaID)
		{
			mediaID = NativeMethods.NativeInitializeMedia(hwnd, mediaProcessingMode, OnResponseSink, OnEventSink, OnEventFromMediaSink, OnVideoSink, OnAudioSink, OnMetaSink, OnMetaImageSink);
		}
		public unsafe void MediaOpen(uint mediaID, string url, string userName, string password, string title, uint mediaType, string p6, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool p8, uint flag = 0)
		{
			// Each string is copied into unmanaged ANSI memory to be passed as an sbyte pointer;
			// the buffers are freed as soon as the call returns, so native code cannot keep them.
			var intPtrs = System.Array.ConvertAll(new[] { url, userName, password, title, p6 }, System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi);
			NativeMethods.NativeOpenMedia(mediaID, (sbyte*)(void*)intPtrs[0], (sbyte*)(void*)intPtrs[1], (sbyte*)(void*)intPtrs[2], (sbyte*)(void*)intPtrs[3], mediaType, (sbyte*)(void*)intPtrs[4], null, p8, flag);
			System.Array.ForEach(intPtrs, System.Runtime.InteropServices.Marshal.FreeHGlobal);
		}
		private static unsafe void ConvertCharToString(sbyte* strNative, ref string strManaged)
		{
			// A null pointer leaves strManaged as it was; otherwise the text is read as UTF-8.
			if (strNative != null)
			{
				strManaged = System.Runtime.InteropServices.Marshal.PtrToStringUTF8((System.IntPtr)strNative);
			}
		}
	}
}
