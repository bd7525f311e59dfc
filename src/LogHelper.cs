/*
 * Appends timestamped lines to daily log files, one per LogFile value and day, under a folder that
 * defaults to Logs in the current directory. On first use WriteLog creates the file and its folder
 * through CreateFile and FolderCreate, then appends to it. Any exception inside the private
 * WriteLog is swallowed, so a failed write is silently lost.
 */
using System;
using System.Text;
using System.IO;

namespace UsbConfig
{
    public class LogHelper
    {
        //使用Log辅助类        
        public static readonly bool IsOpen = true;

        //log文件根目录        
        private static string logPath = string.Empty;
        public static string LogPath
        {
            get
            {
                // The default is computed on first read, and setting LogPath to empty makes the
                // next read restore it.
                if (logPath == string.Empty)
                {
                    logPath = Directory.GetCurrentDirectory() + "\\Logs\\";
                }
                return LogHelper.logPath;
            }
            set { LogHelper.logPath = value; }
        }

        //log文件名前缀       
        private static string logFielPrefix = string.Empty;
        public static string LogFielPrefix
        {
            get { return logFielPrefix; }
            set { logFielPrefix = value; }
        }

        //写入Log日志文件       
        private static void WriteLog(string logFile, string msg)
        {
            try
            {
                if (!IsOpen) return;
                // The name joins the path, the prefix, the log name, an underscore, the day as
                // yyyyMMdd and ".Log", so a new file starts each day.
                string filename = LogPath + LogFielPrefix + logFile + "_" + DateTime.Now.ToString("yyyyMMdd") + ".Log";//文件的命名     
                if (!FileExists(filename))
                {
                    CreateFile(filename, "");
                }

                using (StreamWriter sw = File.AppendText(filename))
                {
                    // The added line break plus WriteLine leaves a blank line after every entry.
                    msg = msg + "\r\n";
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss: ") + msg);
                    sw.Close();
                }

            }
            catch
            {
            }
        }

        //写入Log日志文件       
        public static void WriteLog(LogFile logFile, string msg)
        {
            WriteLog(logFile.ToString(), msg);
        }

        public static bool FileExists(string filename)
        {
            return File.Exists(filename);
        }

        //创建一个文件
        public static void CreateFile(string filename, string pagestr)
        {
            // Forward slashes become backslashes so the parent folder can be cut at the last
            // backslash and created before the file is opened.
            filename = filename.Replace("/", "\\");

            if (filename.IndexOf("\\") > -1)
            {
                FolderCreate(filename.Substring(0, filename.LastIndexOf("\\")));
            }
            // Overwrites any existing file and writes pagestr in GB2312 encoding.
            StreamWriter sw = new StreamWriter(filename, false, Encoding.GetEncoding("GB2312"));//加入参数，确保创建的文本不会出现乱码     
            sw.Write(pagestr);
            sw.Close();
        }

        public static void FolderCreate(string Path)
        {
            // Determine whether the directory exists.     	
            if (Directory.Exists(Path))
            {
                return;
            }
            // Try to create the directory                 
            Directory.CreateDirectory(Path);
        }
    }
}
