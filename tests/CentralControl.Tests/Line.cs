using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CentralControl.App_Code;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using Npgsql;
using PELDEREL.Thrift;
using PlcSim;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CentralControl.Tests
{
    /// <summary>
    /// The line as the program joins it, started once for every test: the database emptied of
    /// carts and requests, the PLC stand-in on port 102, a saved cart, then SystemInit.
    /// </summary>
    public class Line
    {
        public static readonly PlcServer Plc = new PlcServer();

        public Line()
        {
            Plc.Start();
            Sql("truncate carrealinfo, carhistory, carmaterial, carproduct, uplinescancar, offlinemateriallist, systemlog,"
                + " materialinfo, materialbom restart identity");
            // The box scanner shows no box.
            SetText(3002, 65, "NOREAD");
            DBService.AddCarRealRecord(new CarRealInfo { CarNo = "900", LocatorId = 1, OptDt = DateTime.Now });
            DBService.AddCarMaterial(new CarMaterial { carNo = "900", materialNo = "M900", materialBarno = "M900#1" });
            new MainCentralControl().SystemInit();
            CarsAtStart = StaticData.CarRealList;
        }

        /// <summary>
        /// The carts SystemInit loaded, before any test replaced them.
        /// </summary>
        public static System.Collections.Generic.List<CarRealInfo> CarsAtStart;

        public static object Sql(string sql)
        {
            using (var connection = new NpgsqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["CentralControl"].ConnectionString))
            {
                connection.Open();
                return new NpgsqlCommand(sql, connection).ExecuteScalar();
            }
        }

        public static void SetWord(int db, int address, int value)
        {
            byte[] block = Plc.Block(db);
            lock (block)
            {
                block[address] = (byte)(value >> 8);
                block[address + 1] = (byte)value;
            }
        }

        public static int Word(int db, int address)
        {
            byte[] block = Plc.Block(db);
            lock (block)
            {
                return (block[address] << 8) + block[address + 1];
            }
        }

        public static void SetText(int db, int address, string text)
        {
            byte[] block = Plc.Block(db);
            lock (block)
            {
                Array.Clear(block, address, 100);
                System.Text.Encoding.ASCII.GetBytes(text).CopyTo(block, address);
            }
        }

        /// <summary>
        /// Sets a station's PLC words: cart number, cart in place, cart leaving or acknowledged.
        /// </summary>
        public static void Signals(int node, int carno, int inPlace, int leaving)
        {
            SetWord(node, 0, carno);
            SetWord(node, 2, inPlace);
            SetWord(node, 4, leaving);
        }

        /// <summary>
        /// Stops the PLC stand-in for whileGone, starts it again and waits until the program reads
        /// the PLC again: reconnected here, or by its own loop (TaskCheckStart, every 20 s).
        /// </summary>
        public static void PlcGone(Action whileGone, bool waitForReconnectLoop = false)
        {
            Plc.Stop();
            try
            {
                whileGone();
            }
            finally
            {
                Plc.Start();
            }
            if (!waitForReconnectLoop)
            {
                StaticData.plcHelper.Connection("127.0.0.1");
            }
            WaitFor(() => StaticData.plcHelper.Read(StaticData.NodeSettingList[0].PlcSetting1) != null, 45);
        }

        /// <summary>
        /// What the PLC stand-in printed while action ran: a line for each write it received.
        /// </summary>
        public static string Writes(Action action)
        {
            System.IO.TextWriter console = Console.Out;
            System.IO.StringWriter printed = new System.IO.StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Starts a test with no carts in memory and no off-line material requests.
        /// </summary>
        public static void ClearCars()
        {
            StaticData.CarRealList = new System.Collections.Generic.List<CarRealInfo>();
            StaticData.OffMaterialList = new System.Collections.Generic.List<OffLineMaterialList>();
            Sql("truncate offlinemateriallist restart identity");
        }

        public static LineCatchArea Area(string areano)
        {
            return StaticData.LineCatchAreaList.Single(t => t.AreaNo == areano);
        }

        /// <summary>
        /// A saved cart in the program's list, standing in area (if any) with product's load (if any).
        /// </summary>
        public static CarRealInfo Car(string carno, LineCatchArea area = null, string product = null)
        {
            CarRealInfo car = new CarRealInfo { CarNo = carno, LocatorId = area?.Id ?? 0, LocatorArea = area, HadNumber = 1, OptDt = DateTime.Now };
            if (product != null)
            {
                car.LoadingMaterial.Add(new CarMaterial { carNo = carno, materialNo = "M" + product });
                car.LoadingProduct.Add(new CarProduct { carNo = carno, productNo = product });
            }
            car.Id = DBService.AddCarRealRecord(car);
            StaticData.CarRealList.Add(car);
            return car;
        }

        public static CarRealInfo Saved(string carno)
        {
            return DBService.GetCarRealList(StaticData.LineCatchAreaList).Single(t => t.CarNo == carno);
        }

        /// <summary>
        /// A cart arrives at node: the station writes target and its flag, the PLC acknowledges
        /// and the station clears both.
        /// </summary>
        public static void Handshake(int node, int carno, int target)
        {
            Signals(node, carno, 1, 0);
            WaitFor(() => Word(node, 6) == target && Word(node, 8) == 1);
            Signals(node, carno, 1, 1);
            WaitFor(() => Word(node, 6) == 0 && Word(node, 8) == 0);
            Signals(node, 0, 0, 0);
        }

        /// <summary>
        /// A cart arrives at node and the station writes nothing.
        /// </summary>
        public static void NoAnswer(int node, int carno)
        {
            Signals(node, carno, 1, 0);
            Thread.Sleep(1500);
            Assert.Equal(0, Word(node, 6) + Word(node, 8));
            Signals(node, 0, 0, 0);
        }

        /// <summary>
        /// Products P100 (children M100000001, M200000002) and P200 (M100000001), loaded as at
        /// the start.
        /// </summary>
        public static void Products()
        {
            Sql("truncate materialinfo, materialbom restart identity;"
                + " insert into materialinfo values ('P100', '成品A'), ('P200', '成品B');"
                + " insert into materialbom (materialno, childmaterialno) values ('P100', 'M100000001'), ('P100', 'M200000002'),"
                + " ('P200', 'M100000001')");
            StaticData.MateriaList = DBService.GetMaterialInfoList("");
            StaticData.MaterialBomList = DBService.GetMaterialBomList();
        }

        public static string Call(int port, Func<ThriftService.Client, Task<string>> call)
        {
            using (Thrift.Transport.TTransport transport = new TSocketTransport("127.0.0.1", port, new TConfiguration(), 30000))
            {
                using (var client = new ThriftService.Client(new TBinaryProtocol(transport)))
                {
                    return call(client).Result;
                }
            }
        }
    }

    [CollectionDefinition("line")]
    public class LineCollection : ICollectionFixture<Line>
    {
    }
}
