// Stand-in for the line's PLC, a device: it holds data-block bytes in memory and serves them on
// 127.0.0.1:102 in plain text lines, one request a line, so that the Snap7 stand-in and a shell
// (bash's /dev/tcp) can read and set signals as the PLC would:
//   READ <db> <start> <size>   ->  OK <hex bytes>
//   WRITE <db> <start> <hex>   ->  OK        (printed on the console)
// A word is two bytes, high byte first: "WRITE 1 2 0001" sets DB1.DBW2 to 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PlcSim
{
    public class PlcServer
    {
        public const int Port = 102;

        private readonly Dictionary<int, byte[]> blocks = new Dictionary<int, byte[]>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;

        public static void Main(string[] args)
        {
            new PlcServer().Start();
            Console.WriteLine("PLC stand-in on 127.0.0.1:" + Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// The bytes of one data block (64 KiB, created on first use); lock it while changing it.
        /// </summary>
        public byte[] Block(int db)
        {
            lock (blocks)
            {
                if (!blocks.ContainsKey(db))
                {
                    blocks[db] = new byte[65536];
                }
                return blocks[db];
            }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start(listener);
        }

        /// <summary>
        /// Closes the port and every connection, as a PLC that goes away; the memory stays.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        private void Accept(object state)
        {
            TcpListener own = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient client = own.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (Exception)
            {
                // Stop closed the port.
            }
        }

        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream);
                StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    writer.WriteLine(Answer(line.Trim()));
                }
            }
            catch (Exception)
            {
            }
            client.Close();
        }

        private string Answer(string request)
        {
            string[] part = request.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                byte[] block = Block(int.Parse(part[1]));
                int start = int.Parse(part[2]);
                if (part[0] == "READ" && part.Length == 4)
                {
                    lock (block)
                    {
                        return "OK " + Convert.ToHexString(block, start, int.Parse(part[3]));
                    }
                }
                if (part[0] == "WRITE" && part.Length == 4)
                {
                    byte[] data = Convert.FromHexString(part[3]);
                    lock (block)
                    {
                        Array.Copy(data, 0, block, start, data.Length);
                    }
                    Console.WriteLine(request);
                    return "OK";
                }
            }
            catch (Exception ex)
            {
                return "ERR " + ex.Message;
            }
            return "ERR unknown request";
        }
    }
}
