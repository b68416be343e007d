/*
 * Maps the 11-byte V1 frame header onto packed structs so ProtoManager can read it from frame
 * bytes and write it back. Pack = 1 lays the fields out with no padding, so the struct size equals
 * the wire size.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct T_V1_SOF_VERSION      //帧头和版本长度
{
    public byte flag;               //帧头，固定0x55
    public BRIREREL_PRO_VER_LEN_T v1;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct T_V1_HEADER           //V1协议头，共11字节，其后为数据和2字节CRC16
{
    public T_V1_SOF_VERSION sof;
    public byte crc8;               //前3字节的CRC8
    public BRIREREL_PRO_MOUDLE_T sender;
    public BRIREREL_PRO_MOUDLE_T receiver;
    /// <summary>
    /// Marshalled in host byte order, like every multi-byte field here.
    /// </summary>
    public UInt16 seqnum;
    public BRIREREL_PRO_CMD_TYPE_T cmd_type;
    public BRIREREL_PRO_CMD_T cmd_set_id;
}
