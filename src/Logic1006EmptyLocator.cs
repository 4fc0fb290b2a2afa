/*
 * Sends each cart that arrives at one station to an empty-cart zone, using a two-flag handshake
 * with the PLC. The constructor finds the station's node settings and clears the destination and
 * ready signals. StartPoint then starts a background thread that runs MonitorInLocatorPoint every
 * 300 ms. When a cart has arrived but not left and both signals read 0, it gets the zone number
 * and the ready flag 1. Once the PLC reports the cart leaving with the flag still 1, both signals
 * go back to 0 for the next cart.
 */
using System;
using System.Linq;

using CommonFunc;
using CentralControl.DBDAO;
using CentralControl.BaseData;
using System.Threading;

namespace CentralControl.App_Code
{
    public class Logic1006EmptyLocator
    {
        /// <summary>
        /// Runs MonitorInLocatorPoint, is created only by StartPoint, and has a loop with no exit.
        /// </summary>
        Thread InputMaterialThread;

        private PlcHelper plcHelper;

        #region 属性

        /// <summary>
        /// 是否正在读写PLC 确保数据完整
        /// </summary>
        private Boolean IsPlcRead { get; set; }

        /// <summary>
        /// 线体编号
        /// </summary>
        private String LineNo { get; set; }
        /// <summary>
        /// PlcSetting1 to PlcSetting5 of this node are the points read into CarNo, InPoint,
        /// OutPoint, MuPoint and Readflage on each pass.
        /// </summary>
        private NodeSetting ScanPoint { get; set; }

        /// <summary>
        /// 是否正在运行
        /// </summary>
        private Boolean IsRuning { get; set; }

        private NodeSetting otherLocatorPoint1 { get; set; }
        private NodeSetting otherLocatorPoint2 { get; set; }
        #endregion
        #region 构造方法
        public Logic1006EmptyLocator(PlcHelper plc, String nodeno)
        {
            try
            {
                // An unknown node number leaves ScanPoint null, so the writes below throw. The
                // catch only logs this, and StartPoint later skips the thread.
                ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == nodeno);
                if (ScanPoint != null)
                {
                    // When the node has no zone, LineNo falls back to "1".
                    LineNo = ScanPoint.LineCatchArea != null ? ScanPoint.LineCatchArea.LineNo : "1";
                }
                else
                {
                    Logger log = new Logger();
                    log.Log("创建线体,未找到扫描点位");
                }

                plcHelper = plc;
                // Clearing the destination and ready flag here lets the first cart through,
                // because the send branch needs both to read 0.
                plcHelper.Write(ScanPoint.PlcSetting4, 0);
                plcHelper.Write(ScanPoint.PlcSetting5, 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine("站点" + nodeno + " 初始化数据异常" + ex.Message);
                Logger log = new Logger();
                log.Error("站点" + nodeno + " 初始化数据异常" + ex.Message);
            }
        }
        #endregion

        #region 启动
        public void StartPoint()
        {
            // Without its node the station has no signals to poll, so no thread is started.
            if (ScanPoint != null)
            {
                InputMaterialThread = new Thread(MonitorInLocatorPoint);
                InputMaterialThread.Start();
            }
        }
        #endregion

        #region 工作方法

        public void MonitorInLocatorPoint()
        {
            Logger log = new Logger();
            while (true)
            {
                try
                {
                    // All five signals are read on each pass. If any read, or the cart-number
                    // conversion, gives null, the pass does nothing.
                    var CarNo = plcHelper.Read(ScanPoint.PlcSetting1);
                    string carno = Common.getCarNoByPlcPoint(CarNo);
                    var InPoint = plcHelper.Read(ScanPoint.PlcSetting2);
                    var OutPoint = plcHelper.Read(ScanPoint.PlcSetting3);
                    var MuPoint = plcHelper.Read(ScanPoint.PlcSetting4);
                    var Readflage = plcHelper.Read(ScanPoint.PlcSetting5);
                    if (carno != null && InPoint != null && OutPoint != null && MuPoint != null && Readflage != null)
                    {

                        // The send branch needs a cart number above 0, the cart at the in point
                        // and not the out point, and destination and flag both still 0. Because
                        // the flag is set to 1 below, a waiting cart is sent only once. A
                        // non-numeric cart number makes Convert.ToInt32 throw into the catch.
                        if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(Readflage) == 0 && Convert.ToInt32(MuPoint) == 0 && Convert.ToInt32(InPoint) == 1 && Convert.ToInt32(OutPoint) == 0 && !IsPlcRead)
                        {
                            // Car may be null if the number is not in the live cart list. Such a
                            // cart has no record to update, and it is still sent to the zone.
                            CarRealInfo car = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();

                            // The station is logged before and after the decision, even when car
                            // is null.
                            DBService.AddSystemLog(ScanPoint.NodeNo,car);

                            // Always targets area type 5, line "1", area "1".
                            LineCatchArea loc = StaticData.LineCatchAreaList.Where(t => t.AreaType == 5 && t.LineNo == "1" && t.AreaNo == "1").FirstOrDefault();
                            if (loc != null)
                            {
                                // The zone is saved on the cart record, which is what
                                // Logic2003BackLocator later reads from LocatorArea to send the
                                // cart back.
                                if (car != null)
                                {
                                    car.OptDt = DateTime.Now;
                                    car.LocatorId = loc.Id;
                                    car.LocatorArea = loc;
                                    DBService.ModifyRealCarinfoRecord(car);
                                }
                                // The destination is written before the ready flag, so when the
                                // PLC sees the flag at 1 the zone number is already in place.
                                plcHelper.Write(ScanPoint.PlcSetting4, loc.AreaNo);
                                plcHelper.Write(ScanPoint.PlcSetting5, 1);
                                log.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" + loc.AreaNo);

                                DBService.AddSystemLog(ScanPoint.NodeNo, car);

                            }
                            else
                            {
                                // When no zone is found nothing is written, so both signals stay 0
                                // and the same cart is tried again on the next pass.
                                log.Log("1006分流空车库 ,没有空车库满了");
                            }
                        }
                        else if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(OutPoint) == 1 && Convert.ToInt32(Readflage) == 1)
                        {
                            // Departure: with the cart at the out point and the flag still 1, both
                            // signals are cleared, which reopens the send branch for the next
                            // cart.
                            plcHelper.Write(ScanPoint.PlcSetting4, 0);
                            plcHelper.Write(ScanPoint.PlcSetting5, 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged, and polling resumes after the sleep.
                    log.Error("Logic1002UpLocator异常: " + ScanPoint.NodeNo + " :" + ex.Message + ex.StackTrace);
                }
                Thread.Sleep(300);
            }
        }
        #endregion
    }
}
