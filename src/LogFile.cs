/*
 * Four log levels with implicit values 0 to 3 in declaration order.
 */
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace UsbConfig
{
    public enum LogFile
    {
        Info,       // 记录一般重要的信息
        Warning,    // 记录潜在问题或不正常情况
        Debug,      // 记录详细的调试信息
        Error       // 记录严重问题或导致功能失败的情况
    }
}
