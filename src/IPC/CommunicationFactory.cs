namespace ToolkitSupport.IPC
{
    /// <summary>
    /// 类型
    /// </summary>
    public enum CommunicationType
    {
        /// <summary>
        /// 服务
        /// </summary>
        Server,
        /// <summary>
        /// 端
        /// </summary>
        Client
    }

    /// <summary>
    /// 通信 工厂类
    /// </summary>
    public class CommunicationFactory
    {
        /// <summary>
        /// 创建通信 对象
        /// </summary>
        /// <returns></returns>
        public static ICommunication CreatCommunicationObject(CommunicationType type)
        {
            // Returns null for a value outside the two named types.
            ICommunication obj = null;
            switch (type)
            {
                case CommunicationType.Server:
                    obj = new Server();
                    break;
                case CommunicationType.Client:
                    obj = new Client();
                    break;
                default:
                    break;
            }
            return obj;
        }
    }
}
