/*
 * Holds the logger shared by the IPC classes; it starts as a do-nothing logger, so logging calls
 * work before InitLog and InitLog replaces it.
 */
using System;
using TS.Base;

namespace ToolkitSupport.Helper
{
    /// <summary>
    /// 提供管理模块 给管理模块的服务帮助类
    /// </summary>
    public  class BaseHelper
    {
        /// <summary>
        /// 日志
        /// </summary>
        internal static ILogBase Logger { get; private set; } = new EmptyLog();

        /// <summary>
        /// 初始化日志 
        /// </summary>
        /// <param name="log"></param>
        public static void InitLog(ILogBase log)
        {
            Logger = log;
        }
    }

    /// <summary>
    /// Default logger: every method body is empty, so Error, Info and Log calls are discarded until
    /// InitLog supplies another logger.
    /// </summary>
    class EmptyLog : ILogBase
    {
        public void Error(string msg, Exception ex)
        {
        }

        public void Info(string format, params object[] args)
        {
        }

        public void Log(object msgObj, LogLevel level = default(LogLevel))
        {
        }
    }
}
