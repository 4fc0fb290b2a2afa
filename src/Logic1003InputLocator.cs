/*
 * Runs a polling handshake with a PLC for one input station node. The constructor looks up the
 * node in StaticData.NodeSettingList, takes its line number and clears the two output signals, and
 * StartPoint then runs MonitorInLocatorPoint on its own thread. Every 300 ms that loop reads a
 * carrier number and four signals. It raises both outputs to 1 when a carrier is present and the
 * station is idle, and drops them back to 0 once the PLC answers.
 */
using CentralControl.BaseData;
using CentralControl.DBDAO;
using CommonFunc;
using System;
using System.Linq;
using System.Threading;

namespace CentralControl.App_Code
{
    public class Logic1003InputLocator
    {
        /// <summary>
        /// Created by StartPoint, and runs MonitorInLocatorPoint, whose loop has no exit condition.
        /// </summary>
        private Thread InputMaterialThread;
        PlcHelper plcHelper;
        private bool IsPlcRead { get; set; }

        //点位关联的线路
        private string LineNo { get; set; }
        //点位数据
        private NodeSetting ScanPoint { get; set; }

        private bool IsRuning { get; set; }

        NodeSetting otherLocatorPoint1 { get; set; }
        NodeSetting otherLocatorPoint2 { get; set; }

        public Logic1003InputLocator(PlcHelper plc, string nodeno)
        {

            try
            {
                // ScanPoint stays null if nodeno is unknown. The PLC writes below then throw, and
                // the exception is only logged, so the object is left without usable signals.
                ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == nodeno);

                if (ScanPoint != null)
                {
                    LineNo = ScanPoint.LineCatchArea != null ? ScanPoint.LineCatchArea.LineNo : "1";
                }
                else
                {
                    var log = new CommonFunc.Logger();
                    log.Log("创建线体,未找到扫描点位");
                }

                plcHelper = plc;

                // Starting with both outputs at 0 puts the handshake in its idle state, which the
                // first branch of the poll loop requires.
                plcHelper.Write(ScanPoint.PlcSetting4, 0);
                plcHelper.Write(ScanPoint.PlcSetting5, 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine("站点" + nodeno + " 初始化数据异常" + ex.Message);
                var log = new CommonFunc.Logger();
                log.Error("站点" + nodeno + " 初始化数据异常" + ex.Message);
            }
        }

        public void StartPoint()
        {
            // Without its node the station has no signals to poll, so no thread is started.
            if (ScanPoint != null)
            {
                InputMaterialThread = new Thread(new ThreadStart(MonitorInLocatorPoint));
                InputMaterialThread.Start();
            }
        }

        public void MonitorInLocatorPoint()
        {
            var log = new CommonFunc.Logger();
            while (true)
            {
                try
                {
                    var plcCarNo = plcHelper.Read(ScanPoint.PlcSetting1);
                    string carno = Common.getCarNoByPlcPoint(plcCarNo);

                    var plcLocator = plcHelper.Read(ScanPoint.PlcSetting2);
                    var plcNo = plcHelper.Read(ScanPoint.PlcSetting3);
                    var plcWrite1 = plcHelper.Read(ScanPoint.PlcSetting4);
                    var plcWrite2 = plcHelper.Read(ScanPoint.PlcSetting5);


                    // A null from any read or from the carrier-number lookup skips the pass
                    // without writing anything.
                    if (carno != null && plcLocator != null && plcNo != null && plcWrite1 != null && plcWrite2 != null)
                    {
                        //赋值给plc
                        if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(plcWrite2) == 0 && Convert.ToInt32(plcWrite1) == 0 &&
                            Convert.ToInt32(plcLocator) == 1 && Convert.ToInt32(plcNo) == 0 && !IsPlcRead)
                        {
                            // Reached only when the carrier number is above 0, PlcSetting2 is 1,
                            // PlcSetting3 is 0 and both outputs read 0. cari is null for a carrier
                            // missing from CarRealList.
                            var cari = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();

                            DBService.AddSystemLog(ScanPoint.NodeNo, cari);
                            //通知plc可以动了
                            plcHelper.Write(ScanPoint.PlcSetting4, 1);
                            // With PlcSetting5 left at 1, the first branch cannot fire again for
                            // this carrier, because it needs both outputs at 0.
                            plcHelper.Write(ScanPoint.PlcSetting5, 1);

                            log.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" );

                            DBService.AddSystemLog(ScanPoint.NodeNo, cari);


                        }
                        else if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(plcNo) == 1 && Convert.ToInt32(plcWrite2) == 1)
                        {
                            // Second half of the handshake: once PlcSetting3 reads 1 while
                            // PlcSetting5 is still 1, both outputs return to 0, so the next
                            // carrier can be signalled.
                            plcHelper.Write(ScanPoint.PlcSetting4, 0);
                            plcHelper.Write(ScanPoint.PlcSetting5, 0);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Any failure in a pass, including Convert.ToInt32 on non-numeric data, is
                    // logged, and polling continues after the sleep.
                    log.Error("Logic1002UpLocator异常: " + ScanPoint.NodeNo + " :" + ex.Message + ex.StackTrace);
                }
                Thread.Sleep(300);
            }
        }
    }
}
