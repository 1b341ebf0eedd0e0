using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal class NativeMethods
{
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe void NativeSaveSnapshot(uint mediaID, sbyte* fileName);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static uint NativeGetVolume(uint mediaID);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeSetVolume(uint mediaID, uint volume);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeSetSound(uint mediaID, [MarshalAs(UnmanagedType.U1)] bool on);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeMoveWindow(uint mediaID, int x, int y, int width, int height);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeFrameAdvance(uint mediaID, int delta);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe void NativeSeek(uint mediaID, sbyte* time, [MarshalAs(UnmanagedType.U1)] bool timeDST);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativePause(uint mediaID);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativePlay(uint mediaID, double speed);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeMediaClose(uint mediaID);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe void NativeOpenMedia(uint p0, sbyte* p1, sbyte* p2, sbyte* p3, sbyte* p4, uint p5, sbyte* p6, sbyte* p7, [MarshalAs(UnmanagedType.U1)] bool p8, uint p9);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static uint NativeReleaseMedia(uint mediaID);
    [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void NativeRelease();
    [DllImport("msvcrt.dll", EntryPoint = "strncpy_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static unsafe int strncpy_s(sbyte* destination, ulong destinationSize, sbyte* source, ulong count);
    [DllImport("kernel32.dll", EntryPoint = "Sleep", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity()]
    internal extern static void Sleep(uint milliseconds);
}
