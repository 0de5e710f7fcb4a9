/*
 * Carries one decoded message to ReceiveData handlers; only this assembly creates one, and Msg is
 * read-only outside.
 */
using System;

namespace ToolkitSupport.Message
{
    /// <summary>
    /// 自定义内部消息参数
    /// </summary>
    public class StringEventArgs : EventArgs
    {
        internal StringEventArgs(string msg)
        {
            this.Msg = msg;
        }

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Msg { get; private set; }
    }
}
