/*
 * Declares the P/Invoke entry points that the SdkWrapper layer calls: media control and callback
 * registration in the SsmSdk native library, plus a bounded string copy from the C runtime and a
 * thread sleep from kernel32. Each SsmSdk entry is addressed by a media ID. The string-taking
 * entries accept raw ANSI pointers, which the caller allocates before the call and frees after it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using SdkWrapper;

internal class NativeMethods
{
    /// <summary>
    /// Every import carries SuppressUnmanagedCodeSecurity, which skips the runtime's code-access
    /// security stack walk on each call.
    /// </summary>
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe void NativeSaveSnapshot(uint mediaID, sbyte* fileName);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static uint NativeGetVolume(uint mediaID);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeSetVolume(uint mediaID, uint volume);
    /// <summary>
    /// MarshalAs U1 passes the bool as a single byte, matching a C++ bool rather than the four-byte
    /// Win32 BOOL that is the default.
    /// </summary>
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeSetSound(uint mediaID, [MarshalAs(UnmanagedType.U1)] bool on);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeMoveWindow(uint mediaID, int x, int y, int width, int height);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeFrameAdvance(uint mediaID, int delta);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe void NativeSeek(uint mediaID, sbyte* time, [MarshalAs(UnmanagedType.U1)] bool timeDST);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativePause(uint mediaID);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativePlay(uint mediaID, double speed);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeMediaClose(uint mediaID);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe void NativeOpenMedia(uint p0, sbyte* p1, sbyte* p2, sbyte* p3, sbyte* p4, uint p5, sbyte* p6, sbyte* p7, [MarshalAs(UnmanagedType.U1)] bool p8, uint p9);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static uint NativeReleaseMedia(uint mediaID);
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeRelease();
    /// <summary>
    /// The seven callback delegates must stay reachable for as long as the native side may invoke
    /// them, otherwise the garbage collector can reclaim the thunks behind them.
    /// </summary>
    [DllImport("SsmSdk")]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static uint NativeInitializeMedia(System.IntPtr hwnd, int mode, Dele_OnResponse onResponse, Dele_OnEvent onEvent, Dele_OnEventFromMedia onEventFromMedia, Dele_OnVideo onVideo, Dele_OnAudio onAudio, Dele_OnMeta onMeta, Dele_OnMetaImage onMetaImage);
    [DllImport("msvcrt.dll", EntryPoint = "strncpy_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe int strncpy_s(sbyte* destination, ulong destinationSize, sbyte* source, ulong count);
    [DllImport("kernel32.dll", EntryPoint = "Sleep", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void Sleep(uint milliseconds);
}
