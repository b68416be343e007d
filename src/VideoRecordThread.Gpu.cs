/*
 * Asks WMI's Win32_VideoController for each display adapter's vendor to decide whether an NVIDIA
 * GPU is present. It returns true at the first adapter whose vendor contains NVIDIA in any case,
 * and false when none does or the query throws.
 */
using System;
using System.Management;

public partial class VideoRecordThread
{
    //查询显卡厂商，判断是否有英伟达显卡；无法查询时(如Mono)按无处理，使用CPU编码
    bool CheckNvidia()
    {
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT AdapterCompatibility FROM Win32_VideoController"))
            {
                foreach (ManagementObject gpu in searcher.Get())
                {
                    // Keeps the last vendor read, which is the NVIDIA one when true is returned;
                    // Convert.ToString gives an empty string for a missing value, so IndexOf
                    // cannot fail on null.
                    graphicsDeviceVendor = Convert.ToString(gpu["AdapterCompatibility"]);
                    if (graphicsDeviceVendor.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "无法查询显卡:" + ex.Message);
        }
        return false;
    }
}
