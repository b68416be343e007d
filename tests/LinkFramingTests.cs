/*
 * Checks the V1 header layout and both CRCs against one known good 14-byte frame, both reading
 * fields and setting bit fields in place. The frame holds 11 header bytes, one data byte and the
 * CRC16 low byte first.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public class LinkFramingTests
{
    //已知正确的帧：命令集0 命令0x4F 数据01
    public static readonly byte[] GoodFrame = { 0x55, 0x0E, 0x04, 0x66, 0x2A, 0x28, 0xDE, 0x2F, 0x40, 0x00, 0x4F, 0x01, 0x54, 0xC8 };

    [Fact]
    public void HeaderBitFieldsReadAndSetInPlace()
    {
        Assert.Equal(11, Marshal.SizeOf(typeof(T_V1_HEADER)));
        T_V1_HEADER header = (T_V1_HEADER)ProtoManager.BytesToStruct(GoodFrame, 0, typeof(T_V1_HEADER));
        Assert.Equal(14, header.sof.v1.Length);
        Assert.Equal(1, header.sof.v1.Version);
        Assert.Equal(10, header.sender.Moudle_Type);
        Assert.Equal(1, header.sender.Moudle_Id);
        Assert.Equal(2, header.cmd_type.Cmd_Ack);
        Assert.Equal(0x4F, header.cmd_set_id.Cmd_Id);
        // Writing the parsed header back must give the first 11 frame bytes unchanged.
        Assert.Equal(GoodFrame.Take(11), ProtoManager.StructToBytes(header));

        header.sender.Moudle_Id = 4;
        header.sof.v1.Length = 1023;
        Assert.Equal(10, header.sender.Moudle_Type);
        Assert.Equal(1, header.sof.v1.Version);
        byte[] bytes = ProtoManager.StructToBytes(header);
        // Byte 4 goes from 0x2A to 0x8A: only its top three bits, holding the id, change from 1 to
        // 4, and the low five bits keep type 10.
        Assert.Equal(0x8A, bytes[4]);
        // Length 1023 = 0x3FF fills the low 10 bits of bytes 1 and 2, giving FF 07, and version 1
        // stays in the bit above; the original 0E 04 read as 14 and 1.
        Assert.Equal(new byte[] { 0xFF, 0x07 }, bytes.Skip(1).Take(2));
    }

    [Fact]
    public void CrcsMatchTheKnownGoodFrame()
    {
        Assert.Equal(0x66, CRCCheck_VideoSerialPort.GetCRC8(GoodFrame, 3));
        UInt16 crc16 = CRCCheck_VideoSerialPort.GetCRC16(GoodFrame, 12);
        // Stored low byte first, the value 0xC854 gives the frame's last two bytes, 54 C8.
        Assert.Equal(0xC854, crc16);
        Assert.Equal(new byte[] { 0x54, 0xC8 }, ProtoManager.StructToBytes(crc16));
    }
}
