/*
 * Plays the station side of each handshake: Line.Handshake and Line.NoAnswer write the cart number
 * and in-place word, then read the target and flag the program puts in words 6 and 8. Line.Car
 * saves each cart and also adds it to StaticData.CarRealList, so the asserts check both the
 * in-memory object and the saved row. The out-locator tests instead watch word 0 of blocks 4001
 * and 4002, where the program writes an area number, and acknowledge through word 2.
 */
using System.Linq;
using System.Threading;
using CentralControl.App_Code;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using Xunit;

namespace CentralControl.Tests
{
    /// <summary>
    /// The routing stations and out-locators as SystemInit started them, each on its own data
    /// block of the PLC stand-in.
    /// </summary>
    [Collection("line")]
    public class LocatorTests
    {
        [Fact]
        public void Input1003AnswersOneAndOne()
        {
            // Cart 11 is in no list after ClearCars, yet 1003 still answers target 1 with flag 1.
            Line.ClearCars();
            Line.Handshake(1003, 11, 1);
        }

        [Fact]
        public void Empty1005SendsTheCartToTheFirstEmptyCartAreaWithRoom()
        {
            Line.ClearCars();
            CarRealInfo car = Line.Car("12");
            Line.Handshake(1005, 12, 1);
            Assert.Equal(Line.Area("1").Id, Line.Saved("12").LocatorId);

            // Ten carts in area 1 (numbers 100 to 109) leave it no room, so the same cart is sent
            // on to area 2.
            for (int i = 0; i < 10; i++)
            {
                Line.Car("1" + i.ToString("00"), Line.Area("1"));
            }
            Line.Handshake(1005, 12, 2);
            Assert.Same(Line.Area("2"), car.LocatorArea);

            // The count starts at 1 because cart 12 already stands in area 2, which makes ten
            // there; with both areas full, cart 13 gets no answer.
            for (int i = 1; i < 10; i++)
            {
                Line.Car("2" + i.ToString("00"), Line.Area("2"));
            }
            Line.Car("13");
            Line.NoAnswer(1005, 13);
        }

        [Fact]
        public void Empty1006SendsTheCartToEmptyCartAreaOne()
        {
            Line.ClearCars();
            Line.Car("14");
            Line.Handshake(1006, 14, 1);
            Assert.Equal(Line.Area("1").Id, Line.Saved("14").LocatorId);
        }

        [Fact]
        public void Back2003SendsTheCartToItsOwnArea()
        {
            Line.ClearCars();
            Line.Car("15", Line.Area("12"), "P100");
            // The PLC is shown the cart's own area only, never a placeholder 1 before it.
            Assert.DoesNotContain("WRITE 2003 6 0001", Line.Writes(() => Line.Handshake(2003, 15, 12)));
            // A cart with no area of its own is given no target at all.
            Line.Car("26", null, "P100");
            Line.NoAnswer(2003, 26);
        }

        [Fact]
        public void Up2004FamilySendsTheCartToItsStoredArea()
        {
            Line.ClearCars();
            Line.Car("16", Line.Area("25"), "P100");
            Line.Handshake(2004, 16, 25);
            Line.Car("17", null, "P100");
            // Station 2011 is served by the same class as 2004; a cart with no stored area gets no
            // target there.
            Line.NoAnswer(2011, 17);
        }

        [Fact]
        public void Up2006WorksOutAMissingDestinationAndRecordsTheArrival()
        {
            Line.ClearCars();
            CarRealInfo car = Line.Car("18", null, "P100");
            // Cart 18 has no area. Station 2006 works out area 11 for its P100 load, keeps
            // LocatorNodeId at 0, saves the new LocatorId and writes one history row.
            Line.Handshake(2006, 18, 11);
            Assert.Same(Line.Area("11"), car.LocatorArea);
            Assert.Equal(0, car.LocatorNodeId);
            Assert.Equal(Line.Area("11").Id, Line.Saved("18").LocatorId);
            Assert.Equal(1L, Line.Sql("select count(*) from carhistory where carno = '18'"));

            car = Line.Car("19", null, "P200");
            car.LocatorNodeId = Line.Area("24").Id;
            car.ProLocatorArea = Line.Area("24");
            // With LocatorNodeId and ProLocatorArea already set to area 24, station 2005 answers
            // 2008 for this P200 cart.
            Line.Handshake(2005, 19, 2008);
        }

        [Fact]
        public void StationsWithAnUnknownNodeStartWithoutEndingTheProgram()
        {
            // A station thread that dereferenced the missing node would end the test host.
            new Logic1003InputLocator(StaticData.plcHelper, "9999").StartPoint();
            new Logic1005EmptyLocator(StaticData.plcHelper, "9999").StartPoint();
            new Logic1006EmptyLocator(StaticData.plcHelper, "9999").StartPoint();
            new Logic2003BackLocator(StaticData.plcHelper, "9999").StartPoint();
            new Logic2004_2009_2010_2011UpLocator(StaticData.plcHelper, "9999").StartPoint();
            new Logic2006_2005UpLocator(StaticData.plcHelper, "9999").StartPoint();
            new Logic2008MiddleLocator(StaticData.plcHelper, "9999").StartPoint();
            new Logic4001_4002OutLocator(StaticData.plcHelper, "9999").StartPoint();
            // Node 9999 is in no node setting. After a second the line must still answer, which a
            // normal 2008 handshake checks.
            Thread.Sleep(1000);
            Line.ClearCars();
            Line.Handshake(2008, 27, 2009);
        }

        [Fact]
        public void Middle2008SendsEveryCartTo2009()
        {
            Line.ClearCars();
            Line.Handshake(2008, 20, 2009);
        }

        [Fact]
        public void OutLocatorReservesACartOfItsLineThatCarriesTheRequestedProduct()
        {
            Line.ClearCars();
            Line.SetWord(4001, 0, 0);
            CarRealInfo car = Line.Car("22", Line.Area("12"), "P100");
            car.HadNumber = 2;
            var request = new OffLineMaterialList { MaterialNo = "P100", Number = 2, CreateTime = System.DateTime.Now };
            request.Id = DBService.AddOffLineMaterialList(request);

            // Worked through: the request for two P100 reserves cart 22 in area 12 and writes 12
            // to word 0. It marks CarCode 22 and takes one off both the cart's HadNumber (2 to 1,
            // also saved) and the request's Number (2 to 1).
            Line.WaitFor(() => Line.Word(4001, 0) == 12);
            Assert.Equal(1, car.IsOutLocator);
            Assert.Equal(1, car.HadNumber);
            Assert.Equal(1, Line.Saved("22").HadNumber);
            OffLineMaterialList saved = DBService.getOffLineMaterialLists("").Single();
            Assert.Equal("22", saved.CarCode);
            Assert.Equal(1, saved.Number);

            // While the area is pending, reads that fail (the PLC gone) do not free the exit.
            CarRealInfo second = Line.Car("21", Line.Area("11"), "P100");
            Line.PlcGone(() => Thread.Sleep(4500));
            Assert.Equal(0, second.IsOutLocator);
            Assert.Equal(12, Line.Word(4001, 0));

            // Word 2 at 1 acknowledges the exit, which clears word 0. Once word 2 falls back, the
            // remaining one P100 goes to cart 21 in area 11.
            Line.SetWord(4001, 2, 1);
            Line.WaitFor(() => Line.Word(4001, 0) == 0);
            Line.SetWord(4001, 2, 0);
            Line.WaitFor(() => Line.Word(4001, 0) == 11);
        }

        [Fact]
        public void OutLocatorSendsAnEmptyCartAndClosesARequestNeitherLineHas()
        {
            Line.ClearCars();
            Line.SetWord(4001, 0, 0);
            Line.SetWord(4002, 0, 0);
            Line.Car("23", Line.Area("1"));
            CarRealInfo empty = Line.Car("24", Line.Area("25"));
            DBService.AddOffLineMaterialList(new OffLineMaterialList { MaterialNo = "P999", Number = 1, CreateTime = System.DateTime.Now });

            // No cart carries P999, so block 4002 is given the empty cart in area 25, not cart 23
            // in area 1.
            Line.WaitFor(() => Line.Word(4002, 0) == 25);
            Assert.Equal(1, empty.IsOutLocator);
            Line.SetWord(4002, 2, 1);
            Line.WaitFor(() => Line.Word(4002, 0) == 0);
            Line.SetWord(4002, 2, 0);

            Line.WaitFor(() => DBService.getOffLineMaterialLists("").Single().IsOver == 1);
            OffLineMaterialList closed = DBService.getOffLineMaterialLists("").Single();
            Assert.Equal(1, closed.LeftNoData);
            Assert.Equal(1, closed.RightNoData);
            Assert.Equal(0, Line.Word(4001, 0) + Line.Word(4002, 0));
        }
    }
}
