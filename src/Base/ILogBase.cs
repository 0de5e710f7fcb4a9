using System;

namespace TS.Base
{
    /// <summary>
    /// 日志接口
    /// </summary>
    public interface ILogBase
    {
        /// <summary>
        /// 记录错误
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ex"></param>
        void Error(string msg, Exception ex);

        /// <summary>
        /// 记录信息
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        void Info(string format, params object[] args);

        /// <summary>
        /// 按级别记录
        /// </summary>
        /// <param name="msgObj"></param>
        /// <param name="level"></param>
        void Log(object msgObj, LogLevel level = default(LogLevel));
    }

    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// 信息
        /// </summary>
        Info,
        /// <summary>
        /// 错误
        /// </summary>
        Error
    }
}
