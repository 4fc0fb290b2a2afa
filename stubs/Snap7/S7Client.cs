// Stand-in for the Snap7 client library, which no package registry here serves: the calls the
// project makes (ConnectTo, DBRead, DBWrite, S7.SetWordAt), spoken in plain text lines over TCP to
// the PLC stand-in (stubs/PlcSim) on port 102:
//   READ <db> <start> <size>   ->  OK <hex bytes>
//   WRITE <db> <start> <hex>   ->  OK
// As in Snap7, every call answers 0 when done and non-zero when it failed.
using System;
using System.IO;
using System.Net.Sockets;

namespace Snap7
{
    public class S7Client
    {
        public const int Port = 102;

        private readonly object ioLock = new object();
        private TcpClient tcp;
        private StreamReader reader;
        private StreamWriter writer;

        /// <summary>
        /// Opens a new connection, dropping the one before; rack and slot are not used here.
        /// </summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            lock (ioLock)
            {
                Disconnect();
                try
                {
                    tcp = new TcpClient();
                    tcp.ReceiveTimeout = 2000;
                    tcp.SendTimeout = 2000;
                    tcp.Connect(address, Port);
                    NetworkStream stream = tcp.GetStream();
                    reader = new StreamReader(stream);
                    writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                    return 0;
                }
                catch (Exception)
                {
                    Disconnect();
                    return 1;
                }
            }
        }

        public int DBRead(int dbNumber, int start, int size, byte[] buffer)
        {
            string answer = Call("READ " + dbNumber + " " + start + " " + size);
            if (answer == null)
            {
                return 1;
            }
            byte[] data = Convert.FromHexString(answer);
            Array.Copy(data, buffer, Math.Min(data.Length, buffer.Length));
            return 0;
        }

        public int DBWrite(int dbNumber, int start, int size, byte[] buffer)
        {
            string hex = Convert.ToHexString(buffer, 0, size);
            return Call("WRITE " + dbNumber + " " + start + " " + hex) == null ? 1 : 0;
        }

        /// <summary>
        /// Sends one request line; the text after "OK" in the answer, or null when it failed.
        /// </summary>
        private string Call(string request)
        {
            lock (ioLock)
            {
                if (writer == null)
                {
                    return null;
                }
                try
                {
                    writer.WriteLine(request);
                    string line = reader.ReadLine() ?? throw new IOException("connection closed");
                    if (!line.StartsWith("OK"))
                    {
                        return null;
                    }
                    return line.Substring(2).Trim();
                }
                catch (Exception)
                {
                    Disconnect();
                    return null;
                }
            }
        }

        private void Disconnect()
        {
            if (tcp != null)
            {
                tcp.Close();
            }
            tcp = null;
            reader = null;
            writer = null;
        }
    }

    public static class S7
    {
        /// <summary>
        /// Puts a word at pos, high byte first, as the PLC stores it.
        /// </summary>
        public static void SetWordAt(byte[] buffer, int pos, ushort value)
        {
            buffer[pos] = (byte)(value >> 8);
            buffer[pos + 1] = (byte)(value & 0xFF);
        }
    }
}
