/*
 * Computes the two frame checksums of the video serial protocol, both as bit-by-bit reflected
 * loops over the first len bytes. The tests apply GetCRC8 to the first 3 header bytes and GetCRC16
 * to everything before the 2-byte trailer.
 */
using System;

//图传串口协议校验
public static class CRCCheck_VideoSerialPort
{
    //CRC8，多项式0x31反射(0x8C)，初值0x77
    public static byte GetCRC8(byte[] data, int len)
    {
        byte crc = 0x77;
        for (int i = 0; i < len; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
            {
                // Shifting right and XORing with 0x8C when the low bit is set is the reflected
                // form of polynomial 0x31; len past data.Length throws IndexOutOfRangeException.
                crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
            }
        }
        return crc;
    }

    //CRC16，多项式0x1021反射(0x8408)，初值0x3692，小端存放在帧尾
    public static UInt16 GetCRC16(byte[] data, int len)
    {
        UInt16 crc = 0x3692;
        for (int i = 0; i < len; i++)
        {
            // Each byte is XORed into the low 8 bits only, as the reflected CRC16 requires.
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (UInt16)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
        }
        return crc;
    }
}
