namespace SdkWrapper
{
	public partial class SsmSdkWrapper
	{
		public void InitializeMedia(System.IntPtr hwnd, int mediaProcessingMode, ref uint mediaID)
		{
			// the native registration of the callbacks and the media id come with the native library (issue 6)
		}
		public unsafe void MediaOpen(uint mediaID, string url, string userName, string password, string title, uint mediaType, string p6, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool p8, uint flag = 0)
		{
			string[] texts = { url, userName, password, title, p6 };
			var intPtrs = new System.IntPtr[texts.Length];
			for (int i = 0; i < texts.Length; i++)
			{
				intPtrs[i] = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(texts[i]);
			}
			NativeMethods.NativeOpenMedia(mediaID, (sbyte*)(void*)intPtrs[0], (sbyte*)(void*)intPtrs[1], (sbyte*)(void*)intPtrs[2], (sbyte*)(void*)intPtrs[3], mediaType, (sbyte*)(void*)intPtrs[4], null, p8, flag);
			foreach (var intPtr in intPtrs)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
			}
		}
		private static unsafe void ConvertCharToString(sbyte* strNative, ref string strManaged)
		{
			if (strNative != null)
			{
				strManaged = System.Runtime.InteropServices.Marshal.PtrToStringUTF8((System.IntPtr)strNative);
			}
		}
	}
}
