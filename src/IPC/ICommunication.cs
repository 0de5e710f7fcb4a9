using System;
using ToolkitSupport.Message;

namespace ToolkitSupport.IPC
{
    /// <summary>
    /// 跨进程 通信接口
    /// </summary>
    public interface ICommunication
    {     /// <summary>
          /// 接收数据事件
          /// </summary>
        event EventHandler<StringEventArgs> ReceiveData;
        /// <summary>
        /// 初始化通信
        /// </summary>
        /// <param name="pipeName"></param>
        /// <returns></returns>
        bool Init(string pipeName);

        /// <summary>
        /// 创建连接
        /// </summary>
        void CreatConnect();

        /// <summary>
        /// 关闭
        /// </summary>
        /// <returns></returns>
         bool Close();

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
         bool Send(string data);

    }
}
