// Stand-in for the station PCs, which are other programs: it serves GetReceiveCarNo, as a loading
// station's PC does for the cart numbers the central control pushes, and sends the station calls
// with the project's generated client, printing each answer as it came back.
using System;
using System.Linq;
using PELDEREL.Thrift;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using Thrift.Transport.Client;

namespace StationClient
{
    public class Program
    {
        private const string Usage = @"usage:
  serve PORT
  CheckServerState HOST PORT
  sendMaterialList HOST PORT BARCODE...
  sendCheckBarcode HOST PORT BARCODE
  sendCarMaterialList HOST PORT ORDER_CODE BARCODE...
  SendOutLocatorBarcode HOST PORT BARCODE";

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "serve")
            {
                ThriftServiceImp station = new ThriftServiceImp();
                station.GetReceiveCarNoEvent += carno =>
                {
                    Console.WriteLine("GetReceiveCarNo " + carno);
                    return "";
                };
                new ThriftCommon().Start(station, int.Parse(args[1]));
                return 0;
            }
            if (args.Length < 3)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var rest = args.Skip(3).ToList();
            using (TTransport transport = new TSocketTransport(args[1], int.Parse(args[2]), new TConfiguration()))
            {
                ThriftService.Client client = new ThriftService.Client(new TBinaryProtocol(transport));
                switch (args[0])
                {
                    case "CheckServerState":
                        Console.WriteLine(client.CheckServerState().Result);
                        return 0;
                    case "sendMaterialList":
                        Console.WriteLine(client.sendMaterialList(rest).Result);
                        return 0;
                    case "sendCheckBarcode" when rest.Count == 1:
                        Console.WriteLine(client.sendCheckBarcode(rest[0]).Result);
                        return 0;
                    case "sendCarMaterialList" when rest.Count >= 1:
                        Console.WriteLine(client.sendCarMaterialList(rest.Skip(1).ToList(), rest[0]).Result);
                        return 0;
                    case "SendOutLocatorBarcode" when rest.Count == 1:
                        Console.WriteLine(client.SendOutLocatorBarcode(rest[0]).Result);
                        return 0;
                }
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
