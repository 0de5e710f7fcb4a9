/*
 * Tests server and client ends over a fresh pipe name per test. Start creates each end, records it
 * so Dispose closes it, and routes its ReceiveData into a BlockingCollection. WaitUntil and Next
 * then poll under a ten-second limit. The constructor passes a TestLog to BaseHelper.InitLog, so
 * the tests can assert on the text logged while they run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TS.Base;
using ToolkitSupport.Helper;
using ToolkitSupport.IPC;
using Xunit;

namespace ToolkitSupport.Tests
{
    public class CommunicationTests : IDisposable
    {
        /// <summary>
        /// Milliseconds; shared by SpinUntil, TryTake, the blocking handlers and the broadcast
        /// deadline.
        /// </summary>
        private const int Timeout = 10000;
        private readonly TestLog _log = new TestLog();
        /// <summary>
        /// Ends are recorded before Init is called, so an end whose Init or CreatConnect throws is
        /// still closed in Dispose.
        /// </summary>
        private readonly List<ICommunication> _ends = new List<ICommunication>();

        public CommunicationTests()
        {
            BaseHelper.InitLog(_log);
        }

        public void Dispose()
        {
            foreach (var end in _ends)
            {
                end.Close();
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so tests never share a pipe.
        /// </summary>
        private static string NewPipeName() => "ts-test-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The handler is attached before connecting, so messages that arrive as soon as the
        /// connection exists are already captured.
        /// </summary>
        private ICommunication Start(CommunicationType type, string pipeName, BlockingCollection<string> received)
        {
            var end = CommunicationFactory.CreatCommunicationObject(type);
            _ends.Add(end);
            end.ReceiveData += (sender, e) => received.Add(e.Msg);
            end.Init(pipeName);
            end.CreatConnect();
            return end;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // SpinUntil returns false once Timeout passes, which turns a hang into a test failure.
            Assert.True(SpinWait.SpinUntil(condition, Timeout));
        }

        private static string Next(BlockingCollection<string> received)
        {
            Assert.True(received.TryTake(out var msg, Timeout));
            return msg;
        }

        [Fact]
        public void ClientSendReachesServer_SkippingBlankAndOverlongMessages()
        {
            var name = NewPipeName();
            var atServer = new BlockingCollection<string>();
            Start(CommunicationType.Server, name, atServer);
            var client = Start(CommunicationType.Client, name, new BlockingCollection<string>());

            // The empty message works as a connection probe that is retried until Send returns
            // true. Assert.Empty below shows the server raised nothing for it.
            WaitUntil(() => client.Send(""));
            // Send accepts the 11000-character message, but the server drops it and logs its
            // length.
            Assert.True(client.Send(new string('x', 11000)));
            Assert.True(client.Send("你好 server"));

            Assert.Equal("你好 server", Next(atServer));
            Assert.Empty(atServer);
            Assert.Contains("server invalid message length", _log.Lines);
        }

        [Fact]
        public void ServerSendReachesEveryClient()
        {
            var name = NewPipeName();
            var atServer = new BlockingCollection<string>();
            var server = Start(CommunicationType.Server, name, atServer);
            var atFirst = new BlockingCollection<string>();
            var atSecond = new BlockingCollection<string>();
            var first = Start(CommunicationType.Client, name, atFirst);
            // Each client probes before the next starts. The two Next calls drain those probes, so
            // the later reads see only broadcasts.
            WaitUntil(() => first.Send("first"));
            var second = Start(CommunicationType.Client, name, atSecond);
            WaitUntil(() => second.Send("second"));
            Next(atServer);
            Next(atServer);

            Assert.True(server.Send("to all"));

            Assert.Equal("to all", Next(atFirst));
            Assert.Equal("to all", Next(atSecond));

            // 客户端还在处理上一条时连着到的两条，各成一条
            var secondBusy = new ManualResetEventSlim();
            // This handler runs after the collecting one, so "wait" is collected and then second
            // blocks. "one" and "two" arrive during the block and must still come out as two
            // messages.
            second.ReceiveData += (sender, e) => secondBusy.Wait(Timeout);
            server.Send("wait");
            Assert.Equal("wait", Next(atSecond));
            server.Send("one");
            server.Send("two");
            secondBusy.Set();
            Assert.Equal("one", Next(atSecond));
            Assert.Equal("two", Next(atSecond));

            // 服务端还在处理 first 的消息时 first 已离开，其余客户端照常收到
            var serverBusy = new ManualResetEventSlim();
            // The server blocks inside its handler for "bye" while first closes. The broadcast
            // must still return true and reach second.
            server.ReceiveData += (sender, e) => serverBusy.Wait(Timeout);
            first.Send("bye");
            Assert.Equal("bye", Next(atServer));
            first.Close();
            Assert.True(server.Send("to the rest"));
            serverBusy.Set();
            Assert.Equal("to the rest", Next(atSecond));

            // 一直广播，直到新连进来的客户端也收到
            var atThird = new BlockingCollection<string>();
            Start(CommunicationType.Client, name, atThird);
            // The third client may not be registered yet, so the loop keeps sending. It fails if
            // any Send returns false or the deadline passes.
            var deadline = DateTime.Now.AddMilliseconds(Timeout);
            while (atThird.Count == 0)
            {
                Assert.True(server.Send("tick") && DateTime.Now < deadline);
            }
        }

        [Fact]
        public void ClientReconnectsToNewServerUnderSameName()
        {
            var name = NewPipeName();
            var oldServer = Start(CommunicationType.Server, name, new BlockingCollection<string>());
            var client = Start(CommunicationType.Client, name, new BlockingCollection<string>());
            WaitUntil(() => client.Send(""));

            // The replacement server reuses the name, and the client must reach it on its own.
            oldServer.Close();
            var atServer = new BlockingCollection<string>();
            Start(CommunicationType.Server, name, atServer);

            // 读线程发现断开之前，写旧管道会抛 IOException
            WaitUntil(() =>
            {
                // A thrown IOException counts as a failed attempt, so WaitUntil keeps retrying.
                try
                {
                    return client.Send("again");
                }
                catch (IOException)
                {
                    return false;
                }
            });
            Assert.Equal("again", Next(atServer));
            // This logged line shows that the client detected the broken pipe.
            Assert.Contains("client IsConnected false", _log.Lines);
        }

        [Fact]
        public void InitNeedsPipeName_AndSendNeedsConnection()
        {
            Assert.ThrowsAny<Exception>(() => CommunicationFactory.CreatCommunicationObject(CommunicationType.Server).Init(""));
            Assert.ThrowsAny<Exception>(() => CommunicationFactory.CreatCommunicationObject(CommunicationType.Client).Init(""));

            var client = CommunicationFactory.CreatCommunicationObject(CommunicationType.Client);
            _ends.Add(client);
            // CreatConnect is never called, so Send on an unconnected end must return false rather
            // than throw.
            client.Init(NewPipeName());
            Assert.False(client.Send("lost"));
        }

        private class TestLog : ILogBase
        {
            /// <summary>
            /// The ends may log from their own threads while a test reads Lines.
            /// </summary>
            public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

            /// <summary>
            /// Only the message is kept, so Contains matches the exact logged text.
            /// </summary>
            public void Error(string msg, Exception ex) => Lines.Enqueue(msg);

            public void Info(string format, params object[] args) => Lines.Enqueue(string.Format(format, args));

            public void Log(object msgObj, LogLevel level = default(LogLevel)) => Lines.Enqueue(msgObj.ToString());
        }
    }
}
