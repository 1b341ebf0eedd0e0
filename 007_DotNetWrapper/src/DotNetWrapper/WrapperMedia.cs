namespace SdkWrapper
{
	public partial class SsmSdkWrapper
	{
		private static unsafe void ConvertCharToString(sbyte* strNative, ref string strManaged)
		{
			if (strNative != null)
			{
				strManaged = System.Runtime.InteropServices.Marshal.PtrToStringUTF8((System.IntPtr)strNative);
			}
		}
	}
}
