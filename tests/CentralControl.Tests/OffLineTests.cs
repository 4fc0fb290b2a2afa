/*
 * Tests unloading station 3001 end to end: scanner text turns into request rows, a cart handshake
 * empties a cart and drops its request, and a Thrift call records a request that the program's
 * polling reloads into StaticData.OffMaterialList. Both PLC tests put NOREAD back at the end,
 * since that is the fixture's no-box state and later tests rely on it.
 */
using System;
using System.Linq;
using System.Threading;
using CentralControl.App_Code;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using Xunit;

namespace CentralControl.Tests
{
    /// <summary>
    /// Unloading station 3001 as SystemInit started it: its box scanner (node 3002, text from
    /// byte 65 of data block 3002), its cart handshake (data block 3001) and its Thrift port 7912.
    /// </summary>
    [Collection("line")]
    public class OffLineTests
    {
        /// <summary>
        /// Counts rows with SQL, deleted or not. PostgreSQL's count(*) is a bigint, so the scalar
        /// is unboxed as long.
        /// </summary>
        private static long Requests()
        {
            return (long)Line.Sql("select count(*) from offlinemateriallist");
        }

        [Fact]
        public void TheBoxScannerRecordsABoxInViewOnce()
        {
            Line.ClearCars();
            StaticData.MateriaList.Add(new MaterialInfo { MaterialNo = "B00000001", MaterialNm = "料箱A" });
            // With NOREAD in view for 2.5 s, no row appears.
            Thread.Sleep(2500);
            Assert.Equal(0, Requests());

            // Lower-case text with a suffix: the saved row reads B00000001, with its description
            // taken from StaticData.MateriaList.
            Line.SetText(3002, 65, "b00000001-00000000000007");
            Line.WaitFor(() => Requests() > 0);
            // The box stays in view a while longer, and the Single below shows it was recorded
            // only once.
            Thread.Sleep(2500);
            Line.SetText(3002, 65, "NOREAD");
            OffLineMaterialList box = DBService.getOffLineMaterialLists("").Single();
            Assert.Equal("B00000001", box.MaterialNo);
            Assert.Equal("料箱A", box.MaterialDes);
        }

        [Fact]
        public void ACartAtTheStationIsEmptiedAndReleased()
        {
            Line.ClearCars();
            LineCatchArea area = StaticData.LineCatchAreaList.First(t => t.AreaType == 4);
            OffLineMaterialList request = new OffLineMaterialList { MaterialNo = "P100", Number = 1, IsOver = 1, CreateTime = DateTime.Now };
            request.Id = DBService.AddOffLineMaterialList(request);
            CarRealInfo car = new CarRealInfo { CarNo = "61", LocatorId = area.Id, LocatorArea = area, IsOutLocator = 1, IsProOutLocator = 1, OffMaterialId = request.Id };
            car.Id = DBService.AddCarRealRecord(car);
            car.LoadingMaterial.Add(new CarMaterial { carNo = "61", materialNo = "M100000001" });
            DBService.AddCarMaterial(car.LoadingMaterial[0]);
            // The request must be in the program's list before the cart joins CarRealList.
            Line.WaitFor(() => StaticData.OffMaterialList.Any(t => t.Id == request.Id));
            StaticData.CarRealList.Add(car);
            // The box scanner's word is empty: no box, and the cart is still handled.
            Line.SetText(3002, 65, "");

            // Cart 62 is in no list, so words 6 and 8 stay 0.
            Line.Signals(3001, 62, 1, 0);
            Thread.Sleep(2500);
            Assert.Equal(0, Line.Word(3001, 6) + Line.Word(3001, 8));

            // For cart 61 the answer is 1 and 1. By then its load, area, out-locator flags and
            // request are already cleared.
            Line.Signals(3001, 61, 1, 0);
            Line.WaitFor(() => Line.Word(3001, 6) == 1 && Line.Word(3001, 8) == 1);
            Assert.Empty(car.LoadingMaterial);
            CarRealInfo saved = DBService.GetCarRealList(StaticData.LineCatchAreaList).Single(t => t.CarNo == "61");
            Assert.Equal(0, saved.LocatorId + saved.IsOutLocator + saved.IsProOutLocator + saved.OffMaterialId);
            Assert.Null(saved.LocatorArea);
            Assert.Empty(saved.LoadingMaterial);
            Assert.Empty(DBService.getOffLineMaterialLists(""));

            Line.Signals(3001, 61, 1, 1);
            Line.WaitFor(() => Line.Word(3001, 6) == 0 && Line.Word(3001, 8) == 0);
            Line.Signals(3001, 0, 0, 0);
            Line.SetText(3002, 65, "NOREAD");
        }

        [Fact]
        public void SendOutLocatorBarcodeRecordsARequestThatThePollingLoopReloads()
        {
            Line.ClearCars();
            // "c00000001XYZ" is stored upper-cased as C00000001 with Number 1, and the call
            // answers an empty string.
            Assert.Equal("", Line.Call(7912, c => c.SendOutLocatorBarcode("c00000001XYZ")));
            // Result wraps the call's failure in an AggregateException, hence ThrowsAny. The
            // Single below shows the short barcode left no row.
            Assert.ThrowsAny<Exception>(() => Line.Call(7912, c => c.SendOutLocatorBarcode("C0001")));
            OffLineMaterialList request = DBService.getOffLineMaterialLists("").Single();
            Assert.Equal("C00000001", request.MaterialNo);
            Assert.Equal(1, request.Number);

            // Emptying the list by hand shows that the polling loop fills it again from the
            // database.
            StaticData.OffMaterialList = new System.Collections.Generic.List<OffLineMaterialList>();
            Line.WaitFor(() => StaticData.OffMaterialList.Any(t => t.Id == request.Id && t.MaterialNo == "C00000001"));
        }
    }
}
