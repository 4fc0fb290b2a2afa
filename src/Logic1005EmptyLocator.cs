/*
 * Runs the PLC handshake for a station that routes empty carriers into storage areas. The
 * constructor finds the node and clears both outputs, and StartPoint runs MonitorInLocatorPoint on
 * its own thread, which polls every 300 ms. When a carrier waits at an idle station, the loop
 * picks the first area of type 5 on line "1" that still has room. It records the carrier there in
 * memory and in the database, then writes the area number to the PLC.
 */
using CentralControl.BaseData;
using CentralControl.DBDAO;
using CommonFunc;
using System;
using System.Linq;
using System.Threading;

namespace CentralControl.App_Code
{
    public class Logic1005EmptyLocator
    {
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

        public Logic1005EmptyLocator(PlcHelper plc, string nodeno)
        {

            try
            {
                // An unknown nodeno leaves ScanPoint null. The writes below then throw inside this
                // try and are only logged.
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

                // Both outputs start at 0, which is the idle state the poll loop's first branch
                // waits for.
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


                    // A null from any read or from the carrier-number lookup skips the whole pass.
                    if (carno != null && plcLocator != null && plcNo != null && plcWrite1 != null && plcWrite2 != null)
                    {
                        //赋值给plc
                        if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(plcWrite2) == 0 && Convert.ToInt32(plcWrite1) == 0 &&
                            Convert.ToInt32(plcLocator) == 1 && Convert.ToInt32(plcNo) == 0 && !IsPlcRead)
                        {
                            // Entered only when the carrier number is above 0, PlcSetting2 is 1,
                            // PlcSetting3 is 0 and both outputs read 0. cari is null for a carrier
                            // missing from CarRealList.
                            var cari = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();

                            DBService.AddSystemLog(ScanPoint.NodeNo, cari);

                           LineCatchArea emptyCarArea = null;
                           // Candidates are taken in LineCatchAreaList order.
                           var  emptyCarAreas = StaticData.LineCatchAreaList.Where(t => t.AreaType == 5 && t.LineNo == "1");
                           foreach (var locator in emptyCarAreas)
                           {
                               // Occupancy counts the carriers in CarRealList whose LocatorId
                               // matches the area. Example: an area with MaxNumber 4 holding 4 is
                               // skipped, while a later one with MaxNumber 6 holding 2 is chosen,
                               // and the search stops there.
                               int n = StaticData.CarRealList.Count(t => t.LocatorId == locator.Id);
                               if (n < locator.MaxNumber)
                               {
                                   emptyCarArea = locator;
                                   break;
                               }
                           }

                           if (emptyCarArea != null)
                           {
                               // An unknown carrier has no record to update; it is still sent
                               // to the area.
                               if (cari != null)
                               {
                                   // Updating the in-memory record means later occupancy counts
                                   // include this carrier; ModifyRealCarinfoRecord then stores the
                                   // change.
                                   cari.OptDt = DateTime.Now;
                                   cari.LocatorId = emptyCarArea.Id;
                                   cari.LocatorArea = emptyCarArea;
                                   DBService.ModifyRealCarinfoRecord(cari);
                               }
                               //通知plc可以动了
                               plcHelper.Write(ScanPoint.PlcSetting4, emptyCarArea.AreaNo);
                               plcHelper.Write(ScanPoint.PlcSetting5, 1);
                               log.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" + emptyCarArea.AreaNo);

                               DBService.AddSystemLog(ScanPoint.NodeNo, cari);
                           }
                           else
                           {
                               // When every area is full nothing is written, so both outputs stay
                               // at 0 and the same carrier is tried again on the next poll.
                               log.Log("1005分流空车库 ,没有空车库满了");
                           }
                            DBService.AddSystemLog(ScanPoint.NodeNo, cari);

                        }
                        else if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(plcNo) == 1 && Convert.ToInt32(plcWrite2) == 1)
                        {
                            // When PlcSetting3 reads 1 with PlcSetting5 at 1, both outputs are
                            // cleared, which reopens the first branch for the next carrier.
                            plcHelper.Write(ScanPoint.PlcSetting4, 0);
                            plcHelper.Write(ScanPoint.PlcSetting5, 0);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors in a pass, such as Convert.ToInt32 on non-numeric data, are logged,
                    // and polling resumes after the sleep.
                    log.Error("Logic1002UpLocator异常: " + ScanPoint.NodeNo + " :" + ex.Message + ex.StackTrace);
                }
                Thread.Sleep(300);
            }
        }


    }
}
