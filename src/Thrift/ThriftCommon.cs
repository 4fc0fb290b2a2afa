using System.Threading;
using Newtonsoft.Json;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Thrift.Transport.Server;

namespace PELDEREL.Thrift
{
    /// <summary>
    /// Serves a ThriftServiceImp over plain sockets with the binary protocol, one pooled thread per
    /// client, so that a long call does not hold up the others.
    /// </summary>
    public class ThriftCommon
    {
        /// <summary>
        /// Blocks the calling thread while the server runs.
        /// </summary>
        public void Start(ThriftServiceImp service, int port)
        {
            TServerTransport serverTransport = new TServerSocketTransport(port, new TConfiguration());
            TServer server = new TThreadPoolAsyncServer(new ThriftService.AsyncProcessor(service), serverTransport,
                new TTransportFactory(), new TBinaryProtocol.Factory());
            server.ServeAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public static class JsonHelper
        {
            public static string ObjectToJson(object obj)
            {
                return JsonConvert.SerializeObject(obj);
            }
        }
    }
}
