/*
 * Sends one frame to the pipe: a 4-byte length from BitConverter in platform byte order, then the
 * message's UTF-8 bytes, in a single Write followed by Flush. On a message-mode pipe the readers
 * receive that frame as one message.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;

namespace ToolkitSupport.IPC
{
    class PipeCommon
    {
        /// <summary>
        /// 写内容
        /// </summary>
        /// <param name="pipe"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        internal static bool WriteString(PipeStream pipe, string msg)
        {
            if (pipe == null || (!pipe.IsConnected))
            {
                return false;
            }
            byte[] buffer = Encoding.UTF8.GetBytes(msg);
            // The length counts bytes, not characters: "héllo" encodes to 6 bytes, giving a
            // 10-byte frame with prefix 6.
            var sendBufferLength = BitConverter.GetBytes(buffer.Length);
            byte[] sendBuffer = new byte[sendBufferLength.Length + buffer.Length];
            sendBufferLength.CopyTo(sendBuffer, 0);
            buffer.CopyTo(sendBuffer, sendBufferLength.Length);
            pipe.Write(sendBuffer, 0, sendBuffer.Length);
            pipe.Flush();
            return true;
        }
    }
}
