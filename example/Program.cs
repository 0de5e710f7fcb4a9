/*
 * Console end that takes a communication type (parsed case-insensitively) and a pipe name from the
 * arguments. It prints every received message and sends each typed line, printing Send's result,
 * until input ends, then closes the end.
 */
using System;
using TS.Base;
using ToolkitSupport.Helper;
using ToolkitSupport.IPC;

// 用法: dotnet run --project example -- server|client NAME
BaseHelper.InitLog(new ConsoleLog());
// A missing argument, or a first argument naming no CommunicationType, throws here before any end
// exists.
var end = CommunicationFactory.CreatCommunicationObject(Enum.Parse<CommunicationType>(args[0], true));
end.ReceiveData += (sender, e) => Console.WriteLine("收到: " + e.Msg);
end.Init(args[1]);
end.CreatConnect();
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("Send: " + end.Send(line));
}
end.Close();

/// <summary>
/// 把每行日志写到控制台
/// </summary>
class ConsoleLog : ILogBase
{
    public void Error(string msg, Exception ex) => Console.WriteLine(msg + " " + ex);

    public void Info(string format, params object[] args) => Console.WriteLine(format, args);

    public void Log(object msgObj, LogLevel level = default(LogLevel)) => Console.WriteLine(level + ": " + msgObj);
}
