/*
 * Connects to a named pipe server on the local machine, reads length-prefixed UTF-8 frames on a
 * background task and raises ReceiveData for each non-blank message. Init builds the stream and
 * CreatConnect connects it on a pool thread, then starts the read loop. When the loop ends and
 * Close has not been called, a continuation builds a new stream and connects again, so the client
 * keeps reconnecting. Send writes through PipeCommon on whatever stream is current. _isClose is
 * the state that Close and that continuation share.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ToolkitSupport.Helper;
using ToolkitSupport.Message;

namespace ToolkitSupport.IPC
{
    /// <summary>
    /// 通讯  客户端
    /// </summary>
    class Client :ICommunication
    {

        #region 变量
        protected string _pipeName = string.Empty;
        private NamedPipeClientStream _pipeObj;
        #endregion

        /// <summary>
        /// Only Close sets this, and the code shown never clears it, so after Close an ending read
        /// loop no longer reconnects.
        /// </summary>
        protected bool _isClose;//标志位 指定是否关闭了资源

        public event EventHandler<StringEventArgs> ReceiveData;

        /// <summary>
        /// 关闭
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Set before the stream is disposed, so the read continuation that runs once the loop
            // fails on the closed stream skips reconnecting.
            _isClose = true;
            if (this._pipeObj != null)
            {
                this._pipeObj.Close();
                this._pipeObj.Dispose();
                this._pipeObj = null;
            }
            return true;
        }

        /// <summary>
        /// 初始化通信
        /// </summary>
        /// <param name="pipeName"></param>
        /// <returns></returns>
        public bool Init(string pipeName)
        {
            if ( string.IsNullOrEmpty(pipeName))
            {
                throw new Exception("Init 时需要传入管道名");
            }
            this._pipeName = pipeName;
            this.CreateClient();
            return true;
        }

        /// <summary>
        /// Counts zero-byte reads in a row; any non-empty read resets it, and the third zero read
        /// in a row ends the loop.
        /// </summary>
        protected  int _readZeroCount = 0;

        /// <summary>
        /// 创建客户端
        /// </summary>
        protected void CreateClient()
        {

            // Points at a server on "localhost"; the stream is not connected until CreatConnect
            // calls Connect on it.
            this._pipeObj = new NamedPipeClientStream("localhost", this._pipeName
                , PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// 开始读管道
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
                        while (true)
                        {
                            if (!ps.IsConnected)
                            {
                                BaseHelper.Logger.Info("client IsConnected false");
                                break;
                            }
                            byte[] buffer = new byte[1024 * 10];
                            var num = ps.Read(buffer, 0, buffer.Length);
                            if (num > 0)
                            {
                                _readZeroCount = 0;
                                if (num < 4)
                                {
                                    continue;
                                }
                                // The frame is the one PipeCommon writes: a 4-byte length followed
                                // by the UTF-8 payload, all within one read. Example: a 9-byte
                                // read with prefix 5 passes (5 ≤ 9−4) and bytes 4 to 8 are
                                // decoded, while a prefix of 6 is logged and the read is dropped.
                                var msgLength = BitConverter.ToInt32(buffer, 0);
                                if (msgLength < 0 || msgLength > num - 4)
                                {
                                    BaseHelper.Logger.Info("client invalid message length");
                                    continue;
                                }
                                var data = Encoding.UTF8.GetString(buffer, 4, msgLength);
                                if (!string.IsNullOrWhiteSpace(data))
                                {
                                    this.ReceiveData?.Invoke(this, new StringEventArgs(data));
                                }
                            }
                            else
                            {
                                _readZeroCount++;
                                if (_readZeroCount >= 3)//如果连续读了三次为0认为连接出现问题断开连接
                                {
                                    break;
                                }
                                // There is no sleep after the third zero read, so the loop gives
                                // up after two one-second waits.
                                System.Threading.Thread.Sleep(1000);
                            }

                        }
                    }
                    catch (Exception exp)
                    {
                        // The exception is swallowed; finally still closes the stream, and the
                        // continuation then decides whether to reconnect.
                        return;
                    }
                    finally
                    {
                        sr.Close();
                        ps.Close();
                    }
                }
            }).ContinueWith((p) =>
            {
                // Runs however the read task ended: disconnect, three zero reads or an exception.
                // Unless Close was called, it swaps _pipeObj for a fresh stream and starts a new
                // connect.
                if (_isClose)
                {
                    return;
                }
                this.CreateClient();
                this.CreatConnect();

            });
        }



        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Send(string data)
        {
            // Returns false when _pipeObj is null after Close or not yet connected; exceptions
            // thrown by the write reach the caller.
            return PipeCommon.WriteString(this._pipeObj, data);
        }

        /// <summary>
        /// 创建连接
        /// </summary>
        public void CreatConnect()
        {
            Task.Run(() =>
            {
                try
                {
                    var obj = this._pipeObj;
                    if (obj != null)
                    {
                        // Connect without a timeout blocks this pool thread until a server
                        // instance accepts; a failure is only logged and no retry is scheduled
                        // here.
                        obj.Connect();
                        // 客户端默认按字节读，会把连着到的几条消息读成一次；按消息读才与前缀解析相符
                        obj.ReadMode = PipeTransmissionMode.Message;
                        this.StartReadPipe(obj);



                    }
                }
                catch (Exception exp)
                {
                    BaseHelper.Logger.Error("Client CreatConnect Exception " + exp.Message, exp);
                }
            });
        }
    }
}
