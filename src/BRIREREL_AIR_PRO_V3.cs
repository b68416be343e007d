/*
 * Declares byte-packed protocol header parts and control structures. Their public properties read
 * and write bit fields inside a single backing byte or UInt16 through ProtoManager helpers, so
 * each struct marshals to exactly the size of its fields. The video serial thread fills
 * BRIREREL_PRO_VER_LEN_T, BRIREREL_PRO_MOUDLE_T, BRIREREL_PRO_CMD_T and BRIREREL_PRO_CMD_TYPE_T
 * into a frame header before sending, and it reads them back from received bytes. RC_PAIRING_STATE
 * holds plain integer state codes, while optim_frm_t, special_ctrl and CtrlSet describe further
 * packed frames and control flags.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Pack=1 removes padding, so the struct is exactly the two bytes of innerData and can be copied
/// straight into a frame header.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack=1)]
public struct BRIREREL_PRO_VER_LEN_T         //版本号和长度字节
{
    public UInt16 innerData;

    //每一帧的长度，协议总长度由两个字节表示
    public UInt16 Length
    {
        // Length calls the helper with position 0 and width 10, and Version with 10 and 6, so the
        // two fields share all 16 bits. A 10-bit field reaches at most 1023, which bounds the
        // frame size this header can carry. The sender writes the whole frame size here, CRC
        // included.
        get { return ProtoManager.GetBitValueFromUInt16(innerData, 0, 10); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 0, 10); }
    }

    //当前协议版本号，当前协议的版本号为 V1 = 1
    public UInt16 Version
    {
        get { return ProtoManager.GetBitValueFromUInt16(innerData, 10, 6); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 10, 6); }
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_MOUDLE_T          //模块相关字节
{
    private byte innerData;

    //对应的模块类型，数值参看模块定义表
    public byte Moudle_Type
    {
        // Type takes the 5-bit field at position 0 (0..31) and Id the 3-bit field at position 5
        // (0..7), together filling one byte. The video serial sender writes type 10, id 4 for
        // itself.
        get { return ProtoManager.GetBitValue(innerData, 0, 5); }
        set { ProtoManager.SetBitValue(ref innerData, value, 0, 5); }
    }
    //表示同类型的多个模块的实例ID，用于区分同类型的多个模块
    public byte Moudle_Id
    {
        get { return ProtoManager.GetBitValue(innerData, 5, 3); }
        set { ProtoManager.SetBitValue(ref innerData, value, 5, 3); }
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_CMD_T             //命令相关字节
{
    public UInt16 innerData;

    //数据所属的命令集，如 数据中心 VS 云平台 则为中心命令集数值为 0x00 等
    public UInt16 Cmd_Set
    {
        // Cmd_Set and Cmd_Id each take 8 of the 16 bits, so each ranges 0..255 even though the
        // properties are typed UInt16.
        get { return ProtoManager.GetBitValueFromUInt16(innerData, 0, 8); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 0, 8); }
    }
    //为同一命令集中不同命令的标识 一个命令集最大支持的命令个数为 a/256
    public UInt16 Cmd_Id
    {
        get { return ProtoManager.GetBitValueFromUInt16(innerData, 8, 8); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 8, 8); }
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_CMD_TYPE_T        //命令类型，加密类型等命令描述
{
    private byte innerData;

    //协议类型，当前暂时没有做加密，该字段未使用
    public byte Encrypt_Type
    {
        // The four fields use widths 4, 1, 2 and 1 at positions 0, 4, 5 and 7, packing the whole
        // description into one byte. The 2-bit Cmd_Ack field holds only 0..3.
        get { return ProtoManager.GetBitValue(innerData, 0, 4); }
        set { ProtoManager.SetBitValue(ref innerData, value, 0, 4); }
    }
    //保留位，目前无意义
    public byte Reserve
    {
        get { return ProtoManager.GetBitValue(innerData, 4, 1); }
        set { ProtoManager.SetBitValue(ref innerData, value, 4, 1); }
    }
    //命令类型 请求帧，响应帧，无响应   0x00 需要响应 0x01 无需响应 0x10 响应成功 0x11 失败响应且不带错误码 0x12 失败响应且带错误码
    public byte Cmd_Ack
    {
        get { return ProtoManager.GetBitValue(innerData, 5, 2); }
        set { ProtoManager.SetBitValue(ref innerData, value, 5, 2); }
    }
    //命令类型 CMD  Notify
    public byte Cmd_Type
    {
        get { return ProtoManager.GetBitValue(innerData, 7, 1); }
        set { ProtoManager.SetBitValue(ref innerData, value, 7, 1); }
    }
}

/// <summary>
/// Plain integer codes with no behavior; the values 0, 2 and 3 match the connect_state codes
/// described in special_ctrl.
/// </summary>
public class RC_PAIRING_STATE   //RC配对状态
{
    /* Wildcard */
    public const int PAIRING_STATE_NORMAL = 0;

    /* Intermediate state */
    public const int PAIRING_STATE_PAIRING = 2;

    /* Paired state */
    public const int PAIRING_STATE_DONE = 3;

    /* Communication state of the receiving end link */
    public const int NETWORK_STATE = 4;

    /* Air connection quality status, divided into level 5 from the original 0, "normal, pairing, ready, side view(lost),AMT os link" */
    public const int NORMAL_STATE = 5;
    public const int PAIRING_STATE = 6;
    public const int LOST_STATE = 7;
    public const int AMT_STATE = 8;

    /* Link anomaly, actual RC equipment without this status */
    public const int ERROR_STATE = 9;
}

/// <summary>
/// Only fields take space, so with Pack=1 this header marshals to 5 bytes: sof, the 2-byte
/// length/version word, crc8 and frm_type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct optim_frm_t        //数传信息协议头
{
    public byte sof;       //包头，固定值0x24

    private UInt16 innerData1;
    //数据长度14
    public UInt16 data_len
    {
        // data_len takes 14 bits (0..16383) of innerData1 and version the remaining 2 bits (0..3).
        get { return ProtoManager.GetBitValueFromUInt16(innerData1, 0, 14); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData1, value, 0, 14); }
    }
    //协议版本2
    public UInt16 version
    {
        get { return ProtoManager.GetBitValueFromUInt16(innerData1, 14, 2); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData1, value, 14, 2); }
    }

    public byte crc8;   //CRC8校验结果
    public byte frm_type;     //信息帧类型，区分输入和上报,0:request 1:response
}

//此结构用于RC和MO之间通讯
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct special_ctrl
{
    /// <summary>
    /// With Pack=1 the struct marshals to 10 bytes in field order: 4-byte camera_control,
    /// gimbal_control, innerData, connect_state, 2-byte ccamera_ctrl_data and check_sum. The
    /// properties below only view bits of innerData.
    /// </summary>
    public UInt32 camera_control;
    public byte gimbal_control;
    public byte innerData;          //第1.2.3字节为起飞降落标志，第4字节为M模式，第5字节为直播重置信息，第6字节为直播信道1重置，第7字节为直播信道2重置，第8字节为0.    
    public byte connect_state;       //连接运作状态，0：待机，2：配对，3：正常
    public UInt16 ccamera_ctrl_data;
    public byte check_sum;

    /// <summary>
    /// The flag properties split innerData into widths 2, 3, 1, 1 and 1 at positions 0, 2, 5, 6 and
    /// 7, so flght_control ranges 0..3 and mpde_sw ranges 0..7.
    /// </summary>
    public byte flght_control
    { get { return ProtoManager.GetBitValue(innerData, 0, 2); } set { ProtoManager.SetBitValue(ref innerData, value, 0, 2); } }
    public byte mpde_sw
    { get { return ProtoManager.GetBitValue(innerData, 2, 3); } set { ProtoManager.SetBitValue(ref innerData, value, 2, 3); } }
    public byte liveview_reset
    { get { return ProtoManager.GetBitValue(innerData, 5, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 5, 1); } }
    public byte liveview_channel_1_reset
    { get { return ProtoManager.GetBitValue(innerData, 6, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 6, 1); } }
    public byte liveview_channel_2_reset
    { get { return ProtoManager.GetBitValue(innerData, 7, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 7, 1); } }
}


//简洁版本
//使用的地方如 M300不需要用到的位域需要清0，Air 2S的话不使用的地方需要置1
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CtrlSet
{
    /// <summary>
    /// Uses the same bit split as special_ctrl's innerData but stands alone, so it marshals to a
    /// single byte.
    /// </summary>
    private byte innerData;
    //第1.2.3字节为起飞降落标志 
    public byte Flght_Control { get { return ProtoManager.GetBitValue(innerData, 0, 2); } set { ProtoManager.SetBitValue(ref innerData, value, 0, 2); } }
    //第4字节为M模式
    public byte Mpde_Sw { get { return ProtoManager.GetBitValue(innerData, 2, 3); } set { ProtoManager.SetBitValue(ref innerData, value, 2, 3); } }//开关接反，可能是船运导致螺线管位置损坏
    //第5字节为直播重置信息
    public byte Liveview_Reset { get { return ProtoManager.GetBitValue(innerData, 5, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 5, 1); } }
    //第6字节为直播信道1重置
    public byte Liveview_Channel_1_Reset { get { return ProtoManager.GetBitValue(innerData, 6, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 6, 1); } }
    //第7字节为直播信道2重置
    public byte Liveview_Channel_2_Reset { get { return ProtoManager.GetBitValue(innerData, 7, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 7, 1); } }
}
