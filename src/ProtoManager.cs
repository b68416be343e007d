/*
 * Reads and writes bit fields inside a byte or UInt16 and converts between structs and their raw
 * bytes through a temporary unmanaged buffer. The tests read a T_V1_HEADER from frame bytes with
 * BytesToStruct and rebuild the same bytes with StructToBytes.
 */
using System;
using System.Runtime.InteropServices;

//位域读写与结构体序列化，位0为最低位
public static class ProtoManager
{
    public static byte GetBitValue(byte value, int start, int len)
    {
        // E.g. value 0x8A, start 4, len 4: 0x8A >> 4 = 0x8, masked with 0xF gives 8.
        return (byte)((value >> start) & ((1 << len) - 1));
    }

    public static void SetBitValue(ref byte value, byte bits, int start, int len)
    {
        int mask = ((1 << len) - 1) << start;
        // The new bits are shifted and then masked, so bits wider than len are cut off; e.g. value
        // 0x8A, bits 0xB, start 0, len 4: 0x80 | 0x0B = 0x8B.
        value = (byte)((value & ~mask) | ((bits << start) & mask));
    }

    public static UInt16 GetBitValueFromUInt16(UInt16 value, int start, int len)
    {
        return (UInt16)((value >> start) & ((1 << len) - 1));
    }

    public static void SetBitValueFromUInt16(ref UInt16 value, UInt16 bits, int start, int len)
    {
        int mask = ((1 << len) - 1) << start;
        value = (UInt16)((value & ~mask) | ((bits << start) & mask));
    }

    //结构体转字节数组，ushort按小端两字节
    public static byte[] StructToBytes(object obj)
    {
        if (obj is ushort)
        {
            // BitConverter gives host byte order, low byte first on little-endian machines; e.g.
            // 0xC854 gives 54 C8.
            return BitConverter.GetBytes((ushort)obj);
        }
        int size = Marshal.SizeOf(obj);
        byte[] bytes = new byte[size];
        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            // false because the freshly allocated buffer holds no old structure to release.
            Marshal.StructureToPtr(obj, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
        return bytes;
    }

    //从字节数组offset处读出结构体
    public static object BytesToStruct(byte[] bytes, int offset, Type type)
    {
        int size = Marshal.SizeOf(type);
        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            // Throws when fewer than size bytes remain after offset.
            Marshal.Copy(bytes, offset, ptr, size);
            return Marshal.PtrToStructure(ptr, type);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
}
