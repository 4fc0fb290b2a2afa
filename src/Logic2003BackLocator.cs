/*
 * Sends each cart that arrives at one station back to the zone already stored on its record, using
 * the same PLC handshake as the other locator stations. The constructor resolves the node and
 * clears the destination and ready signals. StartPoint starts the polling thread, and
 * MonitorInLocatorPoint checks the signals every 300 ms. On arrival the cart's LocatorArea.AreaNo,
 * as set for example by Logic1006EmptyLocator, is written as the destination along with ready flag
 * 1. On departure both signals return to 0.
 */
using System;
using System.Linq;

using CommonFunc;
using CentralControl.DBDAO;
using CentralControl.BaseData;
using System.Threading;

namespace CentralControl.App_Code
{
    public class Logic2003BackLocator
    {
        /// <summary>
        /// Polling thread, started by StartPoint only when the node was found.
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
        /// The node's PlcSetting1 to PlcSetting5 are read as cart number, in point, out point,
        /// destination and ready flag.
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
        public Logic2003BackLocator(PlcHelper plc, String nodeno)
        {
            try
            {
                // An unknown node leaves ScanPoint null, so the following writes throw. The catch
                // logs this, and StartPoint then starts no thread.
                ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == nodeno);
                if (ScanPoint != null)
                {
                    LineNo = ScanPoint.LineCatchArea != null ? ScanPoint.LineCatchArea.LineNo : "1";
                }
                else
                {
                    Logger log = new Logger();
                    log.Log("创建线体,未找到扫描点位");
                }
                plcHelper = plc;
                // Both signals start at 0 so that the arrival branch, which needs them at 0, can
                // fire for the first cart.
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
                    var CarNo = plcHelper.Read(ScanPoint.PlcSetting1);
                    string carno = Common.getCarNoByPlcPoint(CarNo);
                    var InPoint = plcHelper.Read(ScanPoint.PlcSetting2);
                    var OutPoint = plcHelper.Read(ScanPoint.PlcSetting3);
                    var MuPoint = plcHelper.Read(ScanPoint.PlcSetting4);
                    var Readflage = plcHelper.Read(ScanPoint.PlcSetting5);
                    if (carno != null && InPoint != null && OutPoint != null && MuPoint != null && Readflage != null)
                    {

                        // This fires once per cart: after the flag is set to 1 below, the
                        // condition fails until the departure branch clears it.
                        if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(Readflage) == 0 && Convert.ToInt32(MuPoint) == 0 && Convert.ToInt32(InPoint) == 1 && Convert.ToInt32(OutPoint) == 0 && !IsPlcRead)
                        {
                            // If the cart is unknown or has no LocatorArea, the target below throws
                            // before anything is written, and the pass is only logged.
                            CarRealInfo car = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();
                            DBService.AddSystemLog(ScanPoint.NodeNo, car);
                            // AreaNo is converted to an integer, so "3" gives 3. An unknown cart,
                            // a cart without LocatorArea, or a non-numeric AreaNo throws here
                            // before any write, and the catch logs it again on every pass.
                            int MUT = Convert.ToInt32(car.LocatorArea.AreaNo);

                            // The destination is written first and the ready flag after, so the
                            // flag is not raised before a destination is present.
                            plcHelper.Write(ScanPoint.PlcSetting4, MUT);
                            plcHelper.Write(ScanPoint.PlcSetting5, 1);
                            log.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" + car.LocatorArea.AreaNo);

                            DBService.AddSystemLog(ScanPoint.NodeNo, car);

                            // The raw AreaNo and the ready flag are then written again, followed
                            // by a third system log entry.
                            plcHelper.Write(ScanPoint.PlcSetting4, car.LocatorArea.AreaNo);
                            log.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" + car.LocatorArea.AreaNo);
                            plcHelper.Write(ScanPoint.PlcSetting5, 1);
                            DBService.AddSystemLog(ScanPoint.NodeNo, car);

                        }
                        else if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(OutPoint) == 1 && Convert.ToInt32(Readflage) == 1)
                        {
                            // Departure: out point 1 with the flag still 1 clears both signals and
                            // re-arms the station.
                            plcHelper.Write(ScanPoint.PlcSetting4, 0);
                            plcHelper.Write(ScanPoint.PlcSetting5, 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Logic1002UpLocator异常: " + ScanPoint.NodeNo + " :" + ex.Message + ex.StackTrace);
                }
                // The loop waits 300 ms between passes, including after an exception.
                Thread.Sleep(300);
            }
        }
        #endregion
    }
}
