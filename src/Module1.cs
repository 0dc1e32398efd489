/* Module1: the C++ module's own functions and globals, under the name the decompiled files call them by.
   This part holds what every codec shares: native memory, byte order, and the release of an exception_ptr. */
using System;
using System.Runtime.InteropServices;

internal static unsafe partial class Module1
{
    #region Native memory

    internal static void* malloc(uint size)
    {
        void* retVal;

        retVal = Marshal.AllocHGlobal(new IntPtr((long)size)).ToPointer();
        return retVal;
    }

    internal static void free(void* memory)
    {
        if (memory != null)
            Marshal.FreeHGlobal(new IntPtr(memory));
    }

    internal static void* memset(void* dst, int value, uint size)
    {
        byte* p = (byte*)dst;

        for (uint i = 0; i < size; ++i)
            p[i] = (byte)value;
        return dst;
    }

    internal static void* memcpy(void* dst, void* src, uint size)
    {
        Buffer.MemoryCopy(src, dst, size, size);
        return dst;
    }

    internal static void* memmove(void* dst, void* src, uint size)
    {
        Buffer.MemoryCopy(src, dst, size, size);
        return dst;
    }

    #endregion

    #region Byte order and exception_ptr

    internal static uint cpu_to_be32(uint x)
    {
        uint retVal = x;

        if (BitConverter.IsLittleEndian)
            retVal = (x >> 24) | ((x >> 8) & 0xFF00U) | ((x << 8) & 0xFF0000U) | (x << 24);
        return retVal;
    }

    /* An exception_ptr holds a GC handle to the exception it carries, or nothing; this releases it. */
    internal static void destroy_exception_ptr(std.exception_ptr* ptr)
    {
        IntPtr* handle = (IntPtr*)ptr;

        if (*handle != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(*handle).Free();
            *handle = IntPtr.Zero;
        }
    }

    #endregion
}
