/*
 * Holds the plain data models for Modbus variable, device and bus settings, plus the program entry
 * point. Main opens the WebX form only when no other process with the same name runs from the same
 * executable path. Otherwise it posts thread message 0xB0B0 to a thread of that other process and
 * returns, so the new copy exits. A BusInfo owns its connection objects, its read and write
 * buffers and a string-keyed map of devices, and each device holds an array of its variables.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using System.Reflection;
using MySql.Data.MySqlClient;
using System.Net.Sockets;
using System.Diagnostics;
using ModbusLib;
using ModbusLib.Protocols;


namespace elveTix
{
    public enum VarType_en
    {
        /// <summary>
        /// BIT is 0 and each later member counts up by one, so BYTE through STRING are 1 to 6;
        /// inserting or reordering members shifts the numbers of those after it.
        /// </summary>
        BIT = 0,
        BYTE,
        SHORT,
        USHORT,
        LONG,
        FLOAT,
        STRING
    }

    public enum IOAlarmType_en
    {
        /// <summary>
        /// Disable is 0, CloseAlarm 1 and OpenAlarm 2, since unnumbered members follow the previous
        /// value.
        /// </summary>
        Disable = 0,
        CloseAlarm,
        OpenAlarm
    }
    // 变量处理模型



    public class VarInfo
    {
        public string varId;        // 变量Id
        public bool isAlarm;          // 是否是报警变量
        public VarType_en varType;    // 变量类型

        // 设备采集参数
        public byte funcCode;       // 功能码
        public ushort addrOffset;   // 变量偏移地址
        public ushort regNum;       // 寄存器个数
        public int frequency;       // 采集频率

        // 变量数据参数
        public float factor;                // 系数或权值

        // 开关量参数
        public IOAlarmType_en ioAlarmType;  // 开关量报警类型，只有开关变量才有

        // 模拟量前端处理过滤条件
        public byte hiAlarmEn;              // 上限值报警，0x00-禁止，0x01-使能
        public string hiAlarmValue;               // 上限值数值
        public byte loAlarmEn;              // 下限值报警
        public string loAlarmValue;               // 下限值数值
        public byte alarmDeadEn;            // 报警死区控制
        public string alarmDeadValue;             // 报警死区数值

        public int lastUpdateTime;          // 最后一次更新时间
    }

    // 设备模型
    public class DevInfo
    {
        //// 设备模型参数
        public string devId;                // 设备模型编号

        // 设备采集通讯参数
        public byte devAddr;                // 设备站号地址
        public VarInfo[] varInfo;           // 变量信息
    }

    // 总线结构体
    public enum BusType_en
    {
        Rtu = 0,
        Eth,
    }

    public enum BusState_en
    {
        Disconnected = 0,
        Connected = 1
    }

    public class BusInfo
    {
        public BusType_en busType;          // 总线类型
        public BusState_en busState;            // 0-未连接，1-已连接

        //// 串口属性
        public  ModbusClient driver;        // modbus驱动
        public ICommClient portClient;      // modbus客户端
        public SerialPort uart; // 串口设备
        public string comName;              // 串口名
        //// 网口属性
        public Socket socket;               // 网口设备
        public string ip;                   // ip地址
        public int port;                    // 网口端口号
        public ushort[] respBuf;
        public ushort[] wrBuf;              // 写数据暂存，读数据只写respBuf
        public int transId;                 // 事务元Id
        public int lastConnectedTime;       // 最后一次尝试连接时间
        
        // 变量相关
        public Dictionary<string, DevInfo> devMap = new Dictionary<string, DevInfo>();

        // 报警响应专用
        public byte wrDevAddr;             // 报警写设备地址暂存
        public VarInfo wrVar;               // 报警写变量对象暂存
    }

    static class Program
    {
        //// 窗口前置消息发送
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool PostThreadMessage(int threadId, uint msg, System.IntPtr wParam, System.IntPtr lParam);

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 如果已有相同实例运行，发送消息置顶已运行的实例，当前实例退出
            Process instance = RunningInstance();
            // A null result means no matching copy was found, so this process runs the form;
            // otherwise Main ends right after signalling the other copy.
            if (instance == null)
                Application.Run(new WebX());
            else
                HandleRunningInstance(instance);
        }

        /// <summary>
        /// Returns another process with the same process name and file, or null when this is the only copy.
        /// </summary>
        private static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();            
            // Name返回的是相对路径，获取的是进程文件名（带扩展名）
            Process[] instances = Process.GetProcessesByName(current.ProcessName);

            foreach (Process process in instances)
            {
                // The current process also appears in the name lookup, so it is skipped here.
                if (process.Id != current.Id)
                {
                    // Forward slashes in the assembly location become backslashes before
                    // comparing, because the paths must match as exact, case-sensitive strings; a
                    // same-named process started from a different file is not treated as a running
                    // instance.
                    if (Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == process.MainModule.FileName)
                    {
                        return process;
                    }
                }
            }
            return null;
        }

        private static void HandleRunningInstance(Process instance)
        { // 相同进程名获得进程
            // The process list is fetched again by name, and its order is not tied to which copy
            // is current.
            Process[] pro = Process.GetProcessesByName(instance.ProcessName);
            var current = Process.GetCurrentProcess();
            if (pro.Length > 0)
            {// 遍历进程
                int threadId;
                // If the first entry is this process, the second entry is used. For example, with
                // the list [current, other], pro[1] is the other copy.
                if (pro[0].Id == current.Id)
                {
                    threadId = Process.GetProcessById(pro[1].Id).Threads[0].Id;
                }
                else
                {
                    threadId = Process.GetProcessById(pro[0].Id).Threads[0].Id;
                }
                // The first thread in the target process's thread collection receives the message,
                // with both parameters set to zero.
                PostThreadMessage(threadId, 0xB0B0u, System.IntPtr.Zero, System.IntPtr.Zero);               
            }
        }
    }

}
