/*
 * Checks DBService against the database the Line fixture prepared: node settings joined with their
 * PLC points and catch areas, off-line material requests added, updated and listed, and cart
 * records with their loads. Other test classes write to the same database, so these tests pick
 * rows out by number, never by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using Xunit;

namespace CentralControl.Tests
{
    [Collection("line")]
    public class DBServiceTests
    {
        [Fact]
        public void NodesComeWithTheirPlcPointsAndAreas()
        {
            List<LineCatchArea> areas = new List<LineCatchArea>();
            // The call fills the areas list it is given as well as returning the nodes, and the
            // nodes point into that same list.
            List<NodeSetting> nodes = DBService.GetNodeSettingList("", areas);

            Assert.Equal(6, areas.Count);
            NodeSetting scanner = nodes.Single(t => t.NodeNo == "3002");
            Assert.Equal("DB3002.DBB0", scanner.PlcSetting1.PlcAddress);
            Assert.Equal((int)PlcTypeEum.DBB, scanner.PlcSetting1.PlcDataType);
            Assert.Equal(100, scanner.PlcSetting1.PlcValueLength);
            Assert.Null(scanner.PlcSetting3);
            NodeSetting right = nodes.Single(t => t.NodeNo == "4002");
            Assert.Equal("DB4002.DBW0", right.PlcSetting1.PlcAddress);
            Assert.Same(areas.Single(t => t.LineNo == "2" && t.AreaNo == "24"), right.LineCatchArea);
            Assert.Equal(7921, nodes.Single(t => t.NodeNo == "101").LocalThriftport);
        }

        [Fact]
        public void OffLineMaterialsAreAddedUpdatedAndListedOldestFirst()
        {
            Line.ClearCars();
            var older = new OffLineMaterialList { MaterialNo = "A00000001", Number = 1, CreateTime = DateTime.Now.AddMinutes(-1) };
            var newer = new OffLineMaterialList { MaterialNo = "B00000001", Number = 2, CreateTime = DateTime.Now };
            var deleted = new OffLineMaterialList { MaterialNo = "C00000001", Number = 1, CreateTime = DateTime.Now.AddMinutes(-2) };
            // Rows go in newest first, so the oldest-first order asserted below can only come from
            // CreateTime, not from the ids. The deleted row is the oldest, so it would lead the
            // list if it were not left out.
            newer.Id = DBService.AddOffLineMaterialList(newer);
            older.Id = DBService.AddOffLineMaterialList(older);
            deleted.Id = DBService.AddOffLineMaterialList(deleted);

            newer.Number = 1;
            newer.CarCode = "12";
            newer.LeftNoData = 1;
            deleted.IsDeleted = 1;
            Assert.True(DBService.UpdateOffLineMaterialList(newer));
            DBService.UpdateOffLineMaterialList(deleted);

            List<OffLineMaterialList> list = DBService.getOffLineMaterialLists("");
            Assert.Equal(new[] { "A00000001", "B00000001" }, list.Select(t => t.MaterialNo));
            Assert.Equal(1, list[1].Number);
            Assert.Equal("12", list[1].CarCode);
            Assert.Equal(1, list[1].LeftNoData);
        }

        [Fact]
        public void CartLoadsAreAddedAndDeletedByCartNumber()
        {
            // ClearCars keeps carrealinfo and carmaterial, so the fixture's cart 900 and carts
            // saved by other tests can still be there; the lookups below go by cart number.
            Line.ClearCars();
            List<LineCatchArea> areas = new List<LineCatchArea>();
            DBService.GetNodeSettingList("", areas);
            var car = new CarRealInfo { CarNo = "31", LocatorId = areas[0].Id, LocatorNodeId = areas[1].Id, HadNumber = 2 };
            car.Id = DBService.AddCarRealRecord(car);
            var material = new CarMaterial { materialNo = "M1", materialBarno = "M1#001" };
            // The material is saved with no cart number; only the update, matched by its returned
            // id, ties it to cart 31.
            material.id = DBService.AddCarMaterial(material);
            material.carNo = "31";
            Assert.True(DBService.UpdateCarMaterial(material));
            DBService.AddCarMaterial(new CarMaterial { carNo = "32", materialNo = "M2" });
            DBService.AddCarProduct(new CarProduct { carNo = "31", productNo = "P1", productNm = "product" });

            CarRealInfo loaded = DBService.GetCarRealList(areas).Single(t => t.CarNo == "31");
            Assert.Same(areas[0], loaded.LocatorArea);
            Assert.Same(areas[1], loaded.ProLocatorArea);
            Assert.Equal(2, loaded.HadNumber);
            Assert.Equal("M1#001", loaded.LoadingMaterial.Single().materialBarno);
            Assert.Equal("P1", loaded.LoadingProduct.Single().productNo);

            Assert.True(DBService.DeleteCarMaterialByCarNo("31"));
            Assert.True(DBService.DeleteCarProductByCarNo("31"));
            loaded = DBService.GetCarRealList(areas).Single(t => t.CarNo == "31");
            Assert.Empty(loaded.LoadingMaterial);
            Assert.Empty(loaded.LoadingProduct);
            // With nothing left to delete the call answers false, so its result tells whether any
            // row matched.
            Assert.False(DBService.DeleteCarMaterialByCarNo("31"));
        }
    }
}
