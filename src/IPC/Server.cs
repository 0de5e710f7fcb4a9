/*
 * Serves one pipe name to several clients. Each server instance waits for one connection; when it
 * connects, a new waiting instance is created and the connected one gets its own read task.
 * Incoming length-prefixed UTF-8 frames are raised through ReceiveData, and Send broadcasts a
 * string to every connected instance. _pipes holds all instances, waiting or connected, and every
 * access to it is locked. Close disposes and clears the list, and the wait callback relies on this
 * to tell a closed server from a failed wait.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ToolkitSupport.Message;
using System.IO.Pipes;
using System.IO;
using System.Threading;
using ToolkitSupport.Helper;

namespace ToolkitSupport.IPC
{
    /// <summary>
    /// 服务端
    /// </summary>
    class Server :ICommunication
    {
        #region 变量
        protected string _pipeName = string.Empty;
        /// <summary>
        /// Locked on itself at every use; Send copies it under the lock and writes outside the
        /// lock.
        /// </summary>
        private List<NamedPipeServerStream> _pipes = new List<NamedPipeServerStream>();
        #endregion


        /// <summary>
        /// 接收数据事件
        /// </summary>
        public event EventHandler<StringEventArgs> ReceiveData;

        /// <summary>
        /// 关闭
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            lock (_pipes)
            {
                foreach (var pipe in _pipes)
                {
                    // Only connected instances are disconnected; instances still waiting for a
                    // client are just disposed.
                    if (pipe.IsConnected)
                    {
                        pipe.Disconnect();
                        pipe.Close();
                    }
                    pipe.Dispose();
                }
                _pipes.Clear();
            }
            return true;
        }

        /// <summary>
        /// 初始化通信
        /// </summary>
        /// <param name="pipeName"></param>
        /// <returns></returns>
        public bool Init( string pipeName)
        {
            if ( string.IsNullOrEmpty(pipeName))
            {
                throw new Exception("Init 时需要传入管道名");
            }
            this._pipeName = pipeName;
            this.CreateServer();
            return true;
        }

        /// <summary>
        /// 创建服务
        /// </summary>
        protected void CreateServer()
        {
            try
            {
                // Up to 50 instances may share this name, and past that the constructor throws,
                // which is logged below, leaving no instance waiting. Message mode keeps each
                // WriteString frame as one message.
                NamedPipeServerStream pipe = new NamedPipeServerStream(this._pipeName, PipeDirection.InOut, maxNumberOfServerInstances: 50,
 transmissionMode: PipeTransmissionMode.Message, options: PipeOptions.Asynchronous);
                lock (this._pipes)
                {
                    // Added before the wait starts, so Close and the callback's Remove can both
                    // find the instance.
                    this._pipes.Add(pipe);
                }
                pipe.BeginWaitForConnection(OnAsyncCallback, pipe);
            }
            catch (Exception exp)
            {
                BaseHelper.Logger.Error("Server CreateServer Exception " + exp.Message, exp);
            }
        }

        protected void OnAsyncCallback(IAsyncResult ar)
        {
            // The wait callback may fire after Close disposed the pipe; EndWaitForConnection then
            // throws, and as Close has emptied the list, nothing restarts.
            if (!ar.IsCompleted)
            {
                return;
            }
            if (ar.AsyncState is NamedPipeServerStream pipe)
            {
                var isSuccess = true;
                try
                {
                    pipe.EndWaitForConnection(ar);
                }
                catch (Exception exp)
                {
                    isSuccess = false;
                }
                if (isSuccess)
                {
                    // The new waiting instance is created before reading starts, so other clients
                    // can connect meanwhile; each connected client adds one instance to the list.
                    this.CreateServer();
                    this.StartReadPipe(pipe);
                }
                else
                {
                    // 等待失败（如客户端连上即断开）：释放该实例，未关闭时（仍在列表中）再建一个等待实例
                    pipe.Dispose();
                    lock (this._pipes)
                    {
                        if (this._pipes.Remove(pipe))
                        {
                            this.CreateServer();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 启动读管道
        /// </summary>
        /// <param name="ps"></param>
        protected void StartReadPipe(PipeStream ps)
        {
            if (ps == null)
            {
                return;
            }
            Task.Run(() =>
            {
                using (StreamReader sr = new StreamReader(ps, Encoding.UTF8))
                {
                    try
                    {
                        // The loop ends only when the client disconnects or Read throws. Unlike
                        // the client there is no zero-read counter, so a zero-byte read just waits
                        // one second and retries.
                        while (true)
                        {
                            if (!ps.IsConnected)
                            {
                                break;
                            }
                            byte[] buffer = new byte[1024 * 10];
                            var num = ps.Read(buffer, 0, buffer.Length);
                            if(num >0)
                            {
                                if (num < 4)
                                {
                                    continue;
                                }
                                // Same framing check as the client: a 12-byte read with prefix 20
                                // fails (20 > 12−4) and is logged and skipped, while prefix 8
                                // decodes bytes 4 to 11.
                                var msgLength = BitConverter.ToInt32(buffer, 0);
                                if (msgLength < 0 || msgLength > num - 4)
                                {
                                    BaseHelper.Logger.Info("server invalid message length");
                                    continue;
                                }
                                var data = Encoding.UTF8.GetString(buffer,4,msgLength);
                                if (!string.IsNullOrWhiteSpace(data))
                                {
                                    this.ReceiveData?.Invoke(this, new StringEventArgs(data));
                                }
                            }else
                            {
                                System.Threading.Thread.Sleep(1000);
                            }

                        }
                    }
                    catch (Exception exp)
                    {
                        // Swallowed; finally closes the stream, but the instance stays in _pipes
                        // until Close disposes it with the rest.
                        return;
                    }
                    finally
                    {
                        sr.Close();
                        ps.Close();
                    }
                }
            });
        }



        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Send(string data)
        {
            NamedPipeServerStream[] pipes;
            lock (this._pipes)
            {
                // The copy keeps a slow write from holding the lock against connection callbacks
                // or Close. Send returns true however many clients received the message, including
                // none.
                pipes = this._pipes.ToArray();
            }
            foreach (var pipe in pipes)
            {
                if (pipe.IsConnected)
                {
                    try
                    {
                        PipeCommon.WriteString(pipe, data);
                    }
                    catch (Exception)
                    {
                        // 该客户端已断开，其余客户端照常发送
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Explicit implementation, callable only through ICommunication; the server starts
        /// accepting in Init instead.
        /// </summary>
        void ICommunication.CreatConnect()
        {
            //因为服务端不需要主动创建 连接故此为空
        }
    }
}
