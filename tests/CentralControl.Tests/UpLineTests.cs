/*
 * Drives loading station 101: requests go to the Thrift server on port 7911 while the test plays
 * the PLC, setting signals and watching words 6 and 8 of data block 101. The tests cover sending a
 * cart, the error answers, BOM lookups, the server-state check, and pushing a waiting cart's
 * number to a station PC on port 7921.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CentralControl.App_Code;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using Newtonsoft.Json.Linq;
using PELDEREL.Thrift;
using Xunit;

namespace CentralControl.Tests
{
    /// <summary>
    /// Loading station 101 through the Thrift server its StartPoint started (port 7911) and the
    /// PLC stand-in (data block 101).
    /// </summary>
    [Collection("line")]
    public class UpLineTests
    {
        /// <summary>
        /// Sends the barcodes with order ORDER1 and parses the JSON reply; the call blocks until
        /// the station answers, so tests that must play the PLC meanwhile run it on a task.
        /// </summary>
        private static JObject SendCar(params string[] barcodes)
        {
            return JObject.Parse(Line.Call(7911, c => c.sendCarMaterialList(barcodes.ToList(), "ORDER1")));
        }

        [Fact]
        public void SendCarRecordsTheLoadAndSendsTheCartToItsStorageArea()
        {
            Line.ClearCars();
            Line.Products();
            // Area 11's last cart carries M100000001 twice: not the same load.
            Line.Car("40", Line.Area("11"), "100000001").LoadingMaterial.Add(new CarMaterial { materialNo = "M100000001" });
            // The first call stays open waiting for the PLC; once its second barcode has a row in
            // carmaterial, a further call returns at once with a different message.
            Task<JObject> call = Task.Run(() => SendCar("M100000001#01", "M200000002#02"));
            // The count must come back as a long; anything else leaves the condition false and
            // WaitFor keeps polling.
            Line.WaitFor(() => Line.Sql("select count(*) from carmaterial where materialbarno = 'M200000002#02'") as long? == 1);
            Assert.Equal("正在发车中,等待plc反馈中", (string)SendCar("M100000001#03")["message"]);

            // After signals for cart 41 with last argument 0, the station is expected to set words
            // 6 and 8 to 1; repeating the signals with 1 lets the pending call return, and zeros
            // clear them.
            Line.Signals(101, 41, 1, 0);
            Line.WaitFor(() => Line.Word(101, 6) == 1 && Line.Word(101, 8) == 1);
            Line.Signals(101, 41, 1, 1);
            JObject answer = call.Result;
            Line.Signals(101, 0, 0, 0);

            Assert.Equal(1, (int)answer["success"]);
            Assert.Equal("发车完成,发往[12]库位", (string)answer["message"]);
            Assert.Equal(0, Line.Word(101, 6) + Line.Word(101, 8));
            CarRealInfo car = StaticData.CarRealList.Single(t => t.CarNo == "41");
            Assert.Equal("12", car.ProLocatorArea.AreaNo);
            // Cart 41 goes to area 12 because area 11's last cart holds a different load; the '#'
            // suffixes are dropped, materials keep scan order, and the matched product is P100.
            Assert.Equal(new[] { "M100000001", "M200000002" }, car.LoadingMaterial.Select(t => t.materialNo));
            Assert.Equal("P100", car.LoadingProduct.Single().productNo);
            // Reloading from the database checks the cart was saved with the same node, both
            // materials and the product name.
            CarRealInfo saved = DBService.GetCarRealList(StaticData.LineCatchAreaList).Single(t => t.CarNo == "41");
            Assert.Equal(car.LocatorNodeId, saved.LocatorNodeId);
            Assert.Equal(2, saved.LoadingMaterial.Count);
            Assert.Equal("成品A", saved.LoadingProduct.Single().productNm);
        }

        [Fact]
        public void SendCarAnswersEmptyListNoBomAndStorageFull()
        {
            Line.ClearCars();
            Line.Products();
            // No cart comes: the answer after SendCarTimeout (10 s here), and the station is free.
            Task<JObject> waiting = Task.Run(() => SendCar("M100000001", "M200000002"));
            Assert.True(waiting.Wait(30000));
            Assert.Equal("等待plc反馈超时", (string)waiting.Result["message"]);
            Assert.Equal("上件物料列表为空", (string)SendCar()["message"]);
            Assert.Equal("没有匹配到对应的物料BOM", (string)SendCar("M100000001", "M200000002", "M300000003")["message"]);
            Assert.Equal("没有匹配到对应的物料BOM", (string)SendCar("M100000001", "M300000003")["message"]);

            // Filling every type-4 area with a cart named 5 plus the area id leaves no free
            // storage area, so cart 43's call fails with success 0 and words 6 and 8 are reset.
            foreach (LineCatchArea area in StaticData.LineCatchAreaList.Where(t => t.AreaType == 4))
            {
                Line.Car("5" + area.Id, area, "X");
            }
            Task<JObject> call = Task.Run(() => SendCar("M100000001", "M200000002"));
            Line.Signals(101, 43, 1, 0);
            JObject answer = call.Result;
            Line.Signals(101, 0, 0, 0);
            Assert.Equal(0, (int)answer["success"]);
            Assert.Equal("库位已满,请手动设置库位", (string)answer["message"]);
            Assert.Equal(0, Line.Word(101, 6) + Line.Word(101, 8));
        }

        [Fact]
        public void MaterialListAnswersTheProductsWhoseBomHoldsEveryScannedCode()
        {
            Line.Products();
            // The second code has no '#', yet the expected answer still matches M200000002, so
            // trailing characters after a material number do not stop a match; only P100 holds
            // both.
            string both = Line.Call(7911, c => c.sendMaterialList(new List<string> { "M100000001#77", "M20000000299" }));
            JArray products = JArray.Parse((string)JObject.Parse(both)["data"]);
            Assert.Equal("P100", (string)products.Single()["materialno"]);
            Assert.Equal("成品A", (string)products.Single()["materialnm"]);

            string one = Line.Call(7911, c => c.sendMaterialList(new List<string> { "M100000001" }));
            Assert.Equal(new[] { "P100", "P200" }, JArray.Parse((string)JObject.Parse(one)["data"]).Select(t => (string)t["materialno"]).OrderBy(t => t));
        }

        [Fact]
        public void CheckBarcodeAnswersWhetherSomeBomHoldsTheCode()
        {
            Line.Products();
            Assert.Equal(1, (int)JObject.Parse(Line.Call(7911, c => c.sendCheckBarcode("M200000002#05")))["success"]);
            JObject none = JObject.Parse(Line.Call(7911, c => c.sendCheckBarcode("M300000003#05")));
            Assert.Equal(0, (int)none["success"]);
            Assert.Equal("没有匹配到对应的物料BOM", (string)none["message"]);
            Assert.Equal(0, (int)JObject.Parse(Line.Call(7911, c => c.sendCheckBarcode("")))["success"]);
        }

        [Fact]
        public void CheckServerStateIsOneWithThePlcAndZeroWithout()
        {
            // A read finds the PLC busy now and then (the stations share it), and answers "0" then.
            Line.WaitFor(() => Line.Call(7911, c => c.CheckServerState()) == "1");
            Line.PlcGone(() => Assert.Equal("0", Line.Call(7911, c => c.CheckServerState())));
        }

        [Fact]
        public void TheWaitingCartsNumberIsPushedToTheStationPc()
        {
            List<string> received = new List<string>();
            // A local ThriftServiceImp on port 7921 plays the station PC; its handler runs on
            // server threads, so received is locked on both sides.
            ThriftServiceImp station = new ThriftServiceImp();
            station.GetReceiveCarNoEvent += carno =>
            {
                lock (received)
                {
                    received.Add(carno);
                }
                return "";
            };
            new Thread(() => new ThriftCommon().Start(station, 7921)) { IsBackground = true }.Start();

            // Signals for cart 44 with last argument 0 should make the controller push 44 to the
            // station PC.
            Line.Signals(101, 44, 1, 0);
            Line.WaitFor(() => { lock (received) { return received.Contains("44"); } });
            Line.Signals(101, 0, 0, 0);
        }
    }
}
