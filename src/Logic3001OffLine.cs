/*
 * Runs an unloading station that records each material box seen by a scanner and strips each
 * arriving cart of its load. Boxes are recorded in a shared list and a database table. The
 * constructor resolves the cart node and the box-scan node and clears their signals. StartPoint
 * then starts two threads: one hosts a Thrift service whose barcode event also adds list entries,
 * and one runs NoticeMaterialInfo once a second. NoticeMaterialInfo first checks the scanner for a
 * new box code, then drives the cart handshake: on arrival it resets the cart record and raises
 * destination and ready flag, and on departure it clears both. Both threads add to or change
 * entries of StaticData.OffMaterialList only while holding StaticData.offMaterialCarLock.
 */
using System;
using System.Linq;

using CommonFunc;
using CentralControl.DBDAO;
using CentralControl.BaseData;
using System.Threading;
using PELDEREL.Thrift;

namespace CentralControl.App_Code
{
    public class Logic3001OffLine
    {
        /// <summary>
        /// Hosts the Thrift service through StartScanThriftLogic.
        /// </summary>
        Thread OffMaterialThriftThread;

        private PlcHelper plcHelper;

        #region 属性

        /// <summary>
        /// 线体编号
        /// </summary>
        private String LineNo { get; set; }

        /// <summary>
        /// thrift端口
        /// </summary>
        private Int32 ThriftPort { get; set; }
        /// <summary>
        /// 是否正在读写PLC 确保数据完整
        /// </summary>
        private Boolean IsPlcRead { get; set; }

        private NodeSetting ScanPoint { get; set; }
        /// <summary>
        /// Node of the box scanner: PlcSetting1 holds the scan result, and PlcSetting2 is cleared
        /// at start-up.
        /// </summary>
        private NodeSetting BoxOutPoint { get; set; }

        /// <summary>
        /// Runs NoticeMaterialInfo.
        /// </summary>
        private Thread OffClientThread { get; set; }
        string OffMaterialId { get; set; }

        /// <summary>
        /// 是否正在运行
        /// </summary>
        private Boolean IsRuning { get; set; }
        #endregion
        #region 构造方法
        public Logic3001OffLine(PlcHelper plc, String nodeno, String outboxno, Int32 thriftport)
        {
            try
            {
                ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == nodeno);
                // If either node is missing, one of the writes below throws. The catch only logs
                // it, and StartPoint still starts both threads.
                BoxOutPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == outboxno);
                ThriftPort = thriftport;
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
                // Clearing the cart destination and ready flag lets the arrival branch, which
                // needs both at 0, fire for the first cart.
                plcHelper.Write(ScanPoint.PlcSetting4, 0);
                plcHelper.Write(ScanPoint.PlcSetting5, 0);
                plcHelper.Write(BoxOutPoint.PlcSetting2,0);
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
            // The port is passed as the thread argument and converted back inside
            // StartScanThriftLogic.
            OffMaterialThriftThread = new Thread(StartScanThriftLogic);
            OffMaterialThriftThread.Start(ThriftPort);

            //下件点信息通知上报线程
            OffClientThread = new Thread(NoticeMaterialInfo);
            OffClientThread.Start();
        }
        #endregion

        #region 工作方法

        /// <summary>
        /// 监控通知料箱与小车是否已到指定位置
        /// </summary>
        private void NoticeMaterialInfo()
        {
            Logger log = new Logger();
            // Seeds the duplicate check with the material code of the last recorded entry.
            OffLineMaterialList offmate = StaticData.OffMaterialList.LastOrDefault();
            // With an empty list lastbarcode stays empty, so the first scanned code is always
            // recorded.
            string lastbarcode = "";
            if (offmate != null)
            {
                lastbarcode = offmate.MaterialNo;
            }

            while (true)
            {
                try
                {
                    //1. 判断料箱条码是否读取成功
                    var MaterialCodeResult = plcHelper.Read(BoxOutPoint.PlcSetting1);
                    // Padding to 87 characters makes room for the 24-character barcode at offset
                    // 63 (63 + 24 = 87), so the Substring calls below cannot run past the end.
                    string tmpcode = Convert.ToString(MaterialCodeResult).PadRight(87, '\0');

                    // The scanner result is read as a fixed-layout string: its code starts at
                    // offset 63. A failed read, a string too short for the code or an empty code
                    // counts as no box, and the cart handling below goes on.
                    if (tmpcode.Substring(63, 9).Trim('\0') == "" || tmpcode.Substring(63, 6).ToUpper()=="NOREAD")
                    {
                    }
                    else
                    {
                        // The lock is taken before the duplicate check, so this thread and the
                        // Thrift callback never add entries to the list at the same time.
                        lock (StaticData.offMaterialCarLock)
                        {
                            // The barcode is the 24 characters from offset 63, and the material
                            // code is its first 9. Both are upper-cased before comparing and
                            // storing.
                            string barcode = tmpcode.Substring(63, 24).ToUpper();
                            string materialcode = tmpcode.Substring(63, 9).ToUpper();
                            log.Log("扫描物料信息" + barcode + " [" + materialcode + "]");
                            // lastbarcode keeps the last recorded material code, so a box that
                            // stays in view is recorded once.
                            if (lastbarcode != materialcode)
                            {
                                OffLineMaterialList scan = new OffLineMaterialList();
                                scan.MaterialNo = materialcode.ToUpper();

                                MaterialInfo mate = StaticData.MateriaList.FirstOrDefault(t=>t.MaterialNo==scan.MaterialNo);
                                if (mate != null)
                                {
                                    scan.MaterialDes = mate.MaterialNm;
                                }
                                scan.IsOver = 0;
                                scan.CreateTime = DateTime.Now;
                                // The database insert supplies the Id, which is set before the
                                // entry joins the shared list, so list entries carry their
                                // database key.
                                int id = DBService.AddOffLineMaterialList(scan);
                                scan.Id = id;
                                StaticData.OffMaterialList.Add(scan);
                                lastbarcode = materialcode;
                            }
                        }
                    }
                    //OffLine
                    var CarNo = plcHelper.Read(ScanPoint.PlcSetting1);
                    string carno = Common.getCarNoByPlcPoint(CarNo);
                    var InPoint = plcHelper.Read(ScanPoint.PlcSetting2);
                    var OutPoint = plcHelper.Read(ScanPoint.PlcSetting3);
                    var MuPoint = plcHelper.Read(ScanPoint.PlcSetting4);
                    var Readflage = plcHelper.Read(ScanPoint.PlcSetting5);
                    // The cart handshake is checked on every pass, whether or not a box was seen.
                    // Arrival needs flag and destination at 0, the cart in and not out, and a
                    // number above 0. The flag set to 1 below stops it repeating for the same
                    // cart.
                    if (carno != null && InPoint != null && OutPoint != null && MuPoint != null && Readflage != null)
                    {
                        //如果小车和料箱都到位了  ,要记录信息
                        if (Convert.ToInt32(Readflage) == 0 &&
                            Convert.ToInt32(MuPoint) == 0 && Convert.ToInt32(InPoint) == 1
                            && Convert.ToInt32(OutPoint) == 0 && Convert.ToInt32(carno) > 0)
                        {
                            CarRealInfo car = StaticData.CarRealList.FirstOrDefault(t => t.CarNo == carno);
                            // Location, material and counter fields are cleared so the cart leaves
                            // the station empty, and CurrNodeId records this station.
                            if (car != null)
                            {
                                //原RFID卡要解除绑定
                                car.CurrNodeId = ScanPoint.Id;
                                car.IsOutLocator = 0;
                                car.IsOver = 0;
                                car.IsProOutLocator = 0;
                                car.LineAreaNo = "";
                                car.LocatorArea = null;
                                car.LocatorId = 0;
                                car.LocatorNodeId = 0;
                                car.MaterialBarNo = "";
                                car.MaterialInfo = null;
                                car.MaterialNo = "";
                                car.Number = 0;
                                car.OptDt = DateTime.Now;
                                car.ProLocatorArea = null;
                                // The cart's linked box entry is marked deleted in memory and in
                                // the database, but it stays in the list.
                                if (car.OffMaterialId > 0)
                                {
                                    // The list is shared with the Thrift callback, so it is read
                                    // under the same lock.
                                    lock (StaticData.offMaterialCarLock)
                                    {
                                        OffLineMaterialList off = StaticData.OffMaterialList.FirstOrDefault(t => t.Id == car.OffMaterialId);
                                        if (off != null)
                                        {
                                            off.IsDeleted = 1;
                                            DBService.UpdateOffLineMaterialList(off);
                                        }
                                    }
                                }

                                //清除
                                DBService.DeleteCarMaterialByCarNo(car.CarNo);
                                DBService.DeleteCarProductByCarNo(car.CarNo);
                                // The in-memory loads are cleared along with the stored rows, and
                                // OffMaterialId is reset before the record is saved.
                                car.LoadingMaterial.Clear();
                                car.LoadingProduct.Clear();

                                car.OffMaterialId = 0;
                                // The cart record is saved before the PLC receives destination 1
                                // and ready flag 1.
                                DBService.ModifyRealCarinfoRecord(car);
                                //逐渐卸货
                                plcHelper.Write(ScanPoint.PlcSetting4, 1);
                                plcHelper.Write(ScanPoint.PlcSetting5, 1);
                            }
                            else
                            {
                                // For an unknown cart nothing is written, so the signals stay 0
                                // and this lookup and log repeat every second while the PLC
                                // signals stay unchanged.
                                log.Log("下件点小车号[" + carno + "]未找到小车");
                            }



                        }
                        else if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(OutPoint) == 1 && Convert.ToInt32(Readflage) == 1)
                        {
                            // Departure: out point 1 with flag 1. The signals are cleared only for
                            // a cart found in CarRealList.
                            CarRealInfo car = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();
                            if (car != null)
                            {
                                plcHelper.Write(ScanPoint.PlcSetting4, 0);
                                plcHelper.Write(ScanPoint.PlcSetting5, 0);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and IsRuning is set to false, and the loop goes on
                    // after the one-second sleep.
                    log.Error("小车下件到位通知异常:" + ex.Message + ex.StackTrace);
                    IsRuning = false;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 开启线程监听
        /// </summary>
        /// <param name="thriftport"></param>
        private void StartScanThriftLogic(object thriftport)
        {
            // thriftport arrives as an object from Thread.Start and is converted back to the port
            // number.
            Int32 localport = Convert.ToInt32(thriftport);
            ThriftServiceImp thriftimp = new ThriftServiceImp();
            // Barcode events raised by the service are handled by ScanOutLocatorBarCode.
            thriftimp.SendOutLocatorBarcodeEvent += ScanOutLocatorBarCode;
            ThriftCommon tc = new ThriftCommon();
            // tc.Start hosts the service on localport, and this method runs on
            // OffMaterialThriftThread.
            tc.Start(thriftimp, localport);
        }
        /// <summary>
        /// 下件点线程监听
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>

        private string ScanOutLocatorBarCode(string barcode)
        {
            string materialno = "";
            Logger log = new Logger();
            lock (StaticData.offMaterialCarLock)
            {
                // The material code is the first 9 characters of the barcode. A shorter barcode
                // makes Substring throw, and nothing here catches it, so it leaves the method.
                var locatorcode = barcode.Substring(0, 9).ToUpper();// 物料编码
                log.Log("扫描物料信息" + barcode + " [" + locatorcode + "]");
                // materialno is empty while locatorcode has 9 characters, so each call records a
                // new entry. The duplicate check in NoticeMaterialInfo uses its own local variable
                // and does not see these entries.
                if (materialno != locatorcode)
                {
                    OffLineMaterialList scan = new OffLineMaterialList();
                    scan.MaterialNo = locatorcode.ToUpper();
                    MaterialInfo mate = StaticData.MateriaList.FirstOrDefault(t => t.MaterialNo == scan.MaterialNo);
                    if (mate != null)
                    {
                        scan.MaterialDes = mate.MaterialNm;
                    }

                    // Unlike the scanner path, entries from this event have Number set to 1.
                    scan.Number = 1;
                    scan.IsOver = 0;
                    scan.CreateTime = DateTime.Now;
                    int id = DBService.AddOffLineMaterialList(scan);
                    scan.Id = id;
                    StaticData.OffMaterialList.Add(scan);
                }
            }

            // The caller always receives an empty string.
            return "";
        }
        #endregion
    }
}
