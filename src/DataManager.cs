/// <summary>
/// Holds one constant command ID shared across the program.
/// </summary>
public static class DataManager
{
    public const int CMD_ID_SEND_CUSTOM_DATA = 0xF1;     //自定义数据命令ID
}
