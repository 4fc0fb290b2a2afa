/*
 * Checks the state left by system start: the node and area lists are loaded, cart 900 is restored
 * from saved data into area 11 with material M900, and the handshake runs.
 */
using System.Linq;
using CentralControl.App_Code;
using Xunit;

namespace CentralControl.Tests
{
    [Collection("line")]
    public class StartTests
    {
        [Fact]
        public void SystemInitLoadsTheListsAndStartsTheStations()
        {
            Assert.Equal(16, StaticData.NodeSettingList.Count);
            Assert.Equal(6, StaticData.LineCatchAreaList.Count);
            var saved = Line.CarsAtStart.Single(t => t.CarNo == "900");
            Assert.Equal("11", saved.LocatorArea.AreaNo);
            Assert.Equal("M900", saved.LoadingMaterial.Single().materialNo);

            Line.Handshake(1003, 7, 1);
        }

        [Fact]
        public void TaskCheckStartReconnectsWhenThePlcComesBack()
        {
            // The PLC is gone for one second before the handshake is expected to succeed again.
            Line.PlcGone(() => System.Threading.Thread.Sleep(1000), true);

            Line.Handshake(1003, 8, 1);
        }
    }
}
