/*
 * Runs one loading station: a Thrift server on port 7911 answers client requests, and a polling
 * thread pushes the number of a waiting cart to the station's own Thrift endpoint. StartPoint
 * starts both threads, and StartScanThriftLogic routes the server's four events to the barcode
 * check, the product lookup, the PLC state check and SendCar. Scanned barcodes are cut to a
 * material prefix and matched against the cached BOM rows in StaticData. SendCar records the load
 * in the database, picks a destination area for the cart and hands off to the PLC through
 * PlcSetting4 and PlcSetting5 while it polls the other points. The IsRuning flag lets one SendCar
 * run at a time.
 */
using CentralControl.BaseData;
using CentralControl.DBDAO;
using CommonFunc;
using PELDEREL.Thrift;
using Snap7;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace CentralControl.App_Code
{
    public class Logic101_104UpLine
    {
        private string LineNo { get; set; }
        /// <summary>
        /// Station node whose PlcSetting1 to PlcSetting5 every PLC poll reads; SendCar also stores
        /// the current cart number on it.
        /// </summary>
        private NodeSetting ScanPoint { get; set; }
        private Thread InputMaterialThread;
        private Thread UpMaterialThriftThread;
         
        /// <summary>
        /// SendCar accepts an arriving cart only while this is false.
        /// </summary>
        private bool IsPlcRead { get; set; }
        private int ThriftPort { get; set; }
        /// <summary>
        /// Guard shared by all Thrift calls on this instance: SendCar sets it on entry and clears
        /// it on every exit from its try block, so a second SendCar in the meantime gets the
        /// in-progress failure.
        /// </summary>
        private bool IsRuning { get; set; }

        /// <summary>
        /// Shared by the polling thread and every Thrift handler; its Read returns null while
        /// another read on it is in progress.
        /// </summary>
        private PlcHelper plcHelper;
        /// <summary>
        /// Keeps the PLC and the station's node; the line is the node's area's, else "1".
        /// </summary>
        public Logic101_104UpLine(PlcHelper plc, string nodeno) {
            // Fixed server port, so StartPoint starts the server thread whenever it is called.
            ThriftPort = 7911;
            plcHelper = plc;
            ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == nodeno);
            LineNo = ScanPoint != null && ScanPoint.LineCatchArea != null ? ScanPoint.LineCatchArea.LineNo : "1";
        }
        


        /// <summary>
        /// Starts the Thrift server thread and, only when the node has a non-empty local Thrift
        /// address and a positive port, the cart-number polling thread; neither thread is joined or
        /// stopped here.
        /// </summary>
        public void StartPoint()
        {
            if (ThriftPort > 0)
            {
                UpMaterialThriftThread =
                  new Thread(new ParameterizedThreadStart(StartScanThriftLogic));
                UpMaterialThriftThread.Start(ThriftPort);
            }

            if (ScanPoint != null&&ScanPoint.LocalThriftip!=""&&ScanPoint.LocalThriftport>0)
            {
                InputMaterialThread =
                  new Thread(new ParameterizedThreadStart(SendCarNoByNode));
                InputMaterialThread.Start(ScanPoint); 
            }
        }


        /// <summary>
        /// Every 2 seconds reads the five station points and, when a cart is waiting (car number
        /// above 0, PlcSetting2 = 1, PlcSetting3, 4 and 5 = 0), pushes the car number to the node's
        /// Thrift endpoint. This is the same state that the first branch of SendCar's poll waits
        /// for. The loop never ends.
        /// </summary>
        private void SendCarNoByNode(object nodesetting)
        {
            Logger loger = new CommonFunc.Logger();
            while (true)
            {
                NodeSetting node = nodesetting as NodeSetting;
                // A read that fails or meets a concurrent read returns null; Convert.ToInt32 turns
                // a null PlcSetting2 into 0, so the condition below stays false until that read
                // succeeds.
                object plc1 = plcHelper.Read(ScanPoint.PlcSetting1);
                string carno = CommonFunc.Common.getCarNoByPlcPoint(plc1);
                object plc2 = plcHelper.Read(ScanPoint.PlcSetting2);
                object plc3 = plcHelper.Read(ScanPoint.PlcSetting3);
                object plc4 = plcHelper.Read(ScanPoint.PlcSetting4);
                object plc5 = plcHelper.Read(ScanPoint.PlcSetting5);
                try
                {
                    // A non-numeric car number makes Convert.ToInt32 throw here, and the catch
                    // below logs it.
                    if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(plc5) == 0 && Convert.ToInt32(plc4) == 0
        && Convert.ToInt32(plc2) == 1 && Convert.ToInt32(plc3) == 0)
                    {
                         
                        // A new connection is opened and disposed for each push; Wait blocks this
                        // thread until the call finishes, or rethrows its failure as an
                        // AggregateException that the catch below logs.
                        using (Thrift.Transport.TTransport transport = new Thrift.Transport.Client.TSocketTransport(
                            node.LocalThriftip, node.LocalThriftport, false, new Thrift.TConfiguration()))
                        {
                            using (Thrift.Protocol.TProtocol protocol = new Thrift.Protocol.TBinaryProtocol(transport))
                            {
                                ThriftService.Client client = new
                               ThriftService.Client(protocol);
                                transport.OpenAsync().Wait();
                                client.GetReceiveCarNo(carno).Wait();
                            }

                        } 
                    }
                }
                catch (Exception ex) {
                    // Any failure is logged with its message; the loop keeps polling.
                    loger.Log("客户端未启动thrift" + node.NodeDesc + ":" + ex.Message);
                }
             
                // The same pause follows a failed push, so the loop retries at the same rate.
                Thread.Sleep(2000);
            }
        }


        /// <summary>
        /// Runs on the server thread. The handlers wired here run inside Thrift calls, alongside
        /// the polling thread, and share plcHelper, ScanPoint and IsRuning with it.
        /// </summary>
        private void StartScanThriftLogic(object thriftport)
        {
            int port = Convert.ToInt32(thriftport);
                PELDEREL.Thrift.ThriftServiceImp thriftservice = new PELDEREL.Thrift.ThriftServiceImp();
                thriftservice.sendCarMaterialListEvent += SendCar;
                thriftservice.SendCheckServerStateEvent += CheckServerState;
                thriftservice.sendCheckBarcodeEvent += CheckMaterialCode;
                thriftservice.sendMaterialListEvent += CheckProductListByMaterialCode;
                PELDEREL.Thrift.ThriftCommon thrift = new PELDEREL.Thrift.ThriftCommon();
                thrift.Start(thriftservice, port);
            
        }




        /// <summary>
        /// 扫描物料条码验证是否属于某个成品的BOM
        /// </summary>
        /// <param name="materialno">物料条码</param>
        public  string CheckMaterialCode(string materialno)
        { 
            // The material code is taken as CheckProductListByMaterialCode takes it.
            int maxindex = materialno.IndexOf("#");

            // IndexOf gives -1 when there is no '#', and 0 when the code starts with one; in both
            // cases the prefix is the first 10 characters, or the whole code if it is shorter.
            if (!(maxindex > 0))
            {
                maxindex = materialno.Length > 10 ? 10 : materialno.Length;
            }
            string barcode = materialno.Substring(0, maxindex);
            // success is 1 if any BOM row, under any parent, lists the prefix as a child.
            bool inbom = StaticData.MaterialBomList.Any(t => t.ChildMaterialNo == barcode);

            ResultJson center_result = new ResultJson();
            center_result.success = inbom ? 1 : 0;
            center_result.message = inbom ? "" : "没有匹配到对应的物料BOM";
            center_result.data = "";
            return ThriftCommon.JsonHelper.ObjectToJson(center_result);
        }


        /// <summary>
        /// 扫描物料条码验证是否合格
        /// </summary>
        /// <param name="materialnolist">物料编码</param>
        public string CheckProductListByMaterialCode(List<string> materialnolist)
        {
            // Uses the same prefix rule as SendCar: "A123#77" gives "A123", "ABCDEFGHIJKL" gives
            // "ABCDEFGHIJ" and "" gives "". A null entry throws.
            List<string> materiallist = new List<string>();
            foreach (var materialname in materialnolist)
            {
                int maxindex = materialname.IndexOf("#");

                if (!(maxindex > 0))
                {
                    maxindex = materialname.Length > 10 ? 10 : materialname.Length; 
                }
                string barcode = materialname.Substring(0, maxindex); 
                materiallist.Add(barcode);
            }
            string[] materialArr = materiallist.ToArray();
            // Keeps parents whose matching BOM rows are exactly as many as the scanned codes.
            // Example: codes A1 and B2 with parent P whose rows are A1, B2 and C3 give 2 matches
            // for 2 codes, so P is listed although C3 was not scanned. Two scans with the same
            // prefix count as 2 but match only one row each. Each matching row's
            // ParentMaterialInfo is read, so a row without it throws.
            var productlist = (from t in StaticData.MaterialBomList.Where(t => materialArr.Contains(t.ChildMaterialNo))
                        group t by new { t.MaterialNo, t.ParentMaterialInfo.MaterialNm } into g
                        select new
                        {
                            materialno = g.Key.MaterialNo,
                            materialnm = g.Key.MaterialNm,
                            number = g.Count(),
                        }).Where(t => t.number == materialArr.Length)
                       .Select(t => new { t.materialno, t.materialnm }).ToList();
            
            // success is 1 even when no parent matches. data holds the list serialized to JSON on
            // its own, and the whole result is then serialized again.
            ResultJson center_result = new ResultJson();
            center_result.success = 1;
            center_result.message = "";
            center_result.data = ThriftCommon.JsonHelper.ObjectToJson(productlist);
            return ThriftCommon.JsonHelper.ObjectToJson(center_result);
        }


        /// <summary>
        /// 查看ＰＬＣ是否连接
        /// </summary>
        public string CheckServerState()
        {
            // Returns "1" only when the PlcSetting1, 2, 4 and 5 reads and the derived car number
            // are all non-null. Read returns null while another read is running, so a call that
            // overlaps the polling thread can report "0".
            object plc1 = plcHelper.Read(ScanPoint.PlcSetting1);
            string carno = CommonFunc.Common.getCarNoByPlcPoint(plc1);
            object plc2 = plcHelper.Read(ScanPoint.PlcSetting2);
            object plc3 = plcHelper.Read(ScanPoint.PlcSetting3);
            object plc4 = plcHelper.Read(ScanPoint.PlcSetting4);
            object plc5 = plcHelper.Read(ScanPoint.PlcSetting5);

            if (plc1 != null && carno != null && plc2 != null && plc4 != null && plc5 != null)
            {
                return "1";
            }
            else return "0";
        }
        /// <summary>
        /// 上件发车
        /// </summary>
        public string SendCar(List<string> carlist, string order_code)
        {
            List<string> materiallist = new List<string>();
            List<UpLineScanCarList> carlistData = new List<UpLineScanCarList>();
            CommonFunc.Logger loger = new CommonFunc.Logger();
            List<CarMaterial> carmaterqueue = new List<CarMaterial>();
            List<CarProduct> carproductqueue = new List<CarProduct>();
            ResultJson center_result = new ResultJson();
            if (carlist.Count == 0)
            {
                center_result.success = 0;
                center_result.message = "上件物料列表为空";
                center_result.data = "";
                return ThriftCommon.JsonHelper.ObjectToJson(center_result);
            }
            List<string> productlist = null;
            if (!IsRuning)
            {
                IsRuning = true;
                try
                {
                    // Each scanned code becomes a CarMaterial row in the database, keeping the
                    // full barcode and its prefix, before any BOM check. The rows get a car number
                    // only when a cart arrives, so after the failure returns below they remain
                    // without one.
                    foreach (var materialname in carlist)
                    {
                        int maxindex = materialname.IndexOf("#");

                        if (!(maxindex > 0))
                        {
                            maxindex = materialname.Length > 10 ? 10 : materialname.Length;
                        }
                        string barcode = materialname.Substring(0, maxindex);
                        materiallist.Add(barcode);
                        CarMaterial cm = new CarMaterial();
                        cm.IsDeleted = false;
                        cm.materialBarno = materialname;
                        cm.materialNo = barcode;
                        int id = DBService.AddCarMaterial(cm);
                        cm.id = id;
                        carmaterqueue.Add(cm);
                    }
                    //找出这些物料包含的成品种类个数、 ，如果个数和物料的个数相等 ，再次验证 
                    string[] boms = (from t in StaticData.MaterialBomList
                                     group t by t.MaterialNo into g
                                     select new
                                     {
                                         materialno = g.Key,
                                         number = g.Count(),
                                     }).Where(t => t.number == carlist.Count)
                                 .Select(t => t.materialno).ToArray();
                    if (boms.Length == 0)
                    {
                        IsRuning= false;
                        carlistData = null;
                        loger = null;
                        center_result.success = 0;
                        center_result.message = "没有匹配到对应的物料BOM";
                        center_result.data = "";
                        return ThriftCommon.JsonHelper.ObjectToJson(center_result);
                    }
                    string[] materialArr = materiallist.ToArray();
                     // Second filter: among those parents, the ones whose rows that match the
                     // scanned prefixes are as many as the prefixes. With scans "A1#x" and "B2#y",
                     // parent P with rows A1 and B2 counts 2 in both filters and is kept.
                     productlist = (from t in StaticData.MaterialBomList.Where(
                                  t => boms.Contains(t.MaterialNo) && materialArr.Contains(t.ChildMaterialNo))
                                    group t by t.MaterialNo into g
                                    select new
                                    {
                                        materialno = g.Key,
                                        number = g.Count(),
                                    }).Where(t => t.number == materialArr.Length).Select(t => t.materialno).ToList();
                    if (productlist == null || productlist.Count <= 0)
                    {
                        IsRuning = false;
                        carlistData = null;
                        loger = null;
                        center_result.success = 0;
                        center_result.message = "没有匹配到对应的物料BOM";
                        center_result.data = "";
                        return ThriftCommon.JsonHelper.ObjectToJson(center_result);
                    }

                    // Polls once a second. This Thrift call returns when the controller raises
                    // plc3, an exception occurs or the SendCarTimeout setting (seconds) runs out.
                    DateTime deadline = DateTime.Now.AddSeconds(Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["SendCarTimeout"]));
                    // A missing SendCarTimeout converts to 0, so the loop body never runs and the
                    // timeout reply follows; a non-numeric value throws into the catch.
                    while (DateTime.Now < deadline)
                    {
                        object plc1 = plcHelper.Read(ScanPoint.PlcSetting1);
                        string carno = CommonFunc.Common.getCarNoByPlcPoint(plc1);
                        object plc2 = plcHelper.Read(ScanPoint.PlcSetting2);
                        object plc3 = plcHelper.Read(ScanPoint.PlcSetting3);
                        object plc4 = plcHelper.Read(ScanPoint.PlcSetting4);
                        object plc5 = plcHelper.Read(ScanPoint.PlcSetting5);
                        // Skips this poll while any of these reads is null, which includes a read
                        // that met a concurrent read from the polling thread.
                        if (carno != null && plc2 != null && plc3 != null && plc4 != null && plc5 != null)
                        {
                            // Cart waiting and not yet handled: car number above 0, PlcSetting2 =
                            // 1, PlcSetting3, 4 and 5 = 0. Once this branch writes 1 to
                            // PlcSetting4 and PlcSetting5 it no longer matches, and the loop waits
                            // for the completion branch below.
                            if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(plc5) == 0 && Convert.ToInt32(plc4) == 0
                                && Convert.ToInt32(plc2) == 1 && Convert.ToInt32(plc3) == 0
                                && IsPlcRead == false)
                            {

                                loger.Log("[" + carno + "]小车到了 [" + LineNo + "]号上件点");
                                //删除带载物料和成品

                                bool ifsuccess = DBService.DeleteCarMaterialByCarNo(carno);
                                bool ifsuccesstwo = DBService.DeleteCarProductByCarNo(carno);
                                foreach (var product in productlist)
                                {
                                    //写入带载物料和成品
                                    MaterialInfo m = StaticData.MateriaList.FirstOrDefault(t => t.MaterialNo == product);
                                    CarProduct cp = new CarProduct();
                                    cp.carNo = carno;
                                    cp.CreateTime = DateTime.Now.ToString();
                                    cp.productNo = m.MaterialNo;
                                    cp.productNm = m.MaterialNm;
                                    cp.IsDeleted = false;
                                    int queue_id = DBService.AddCarProduct(cp);
                                    cp.id = queue_id;
                                    carproductqueue.Add(cp);
                                }
                                // The CarMaterial rows from the scan now get the car number, and
                                // each one also gets an upload row with quantity 1 on this line.
                                foreach (var material in carmaterqueue)
                                {
                                    material.carNo = carno;
                                    DBService.UpdateCarMaterial(material);
                                    UpLineScanCarList upcarlist = new UpLineScanCarList();
                                    string materialNo = material.materialNo;
                                    upcarlist.CarNo = carno;
                                    upcarlist.MaterialNo = materialNo;
                                    upcarlist.MaterialBarCode = material.materialBarno;
                                    upcarlist.Number = 1;
                                    upcarlist.LineNo = LineNo;
                                    carlistData.Add(upcarlist);
                                    int queue_id = DBService.AddUpLineScancar(upcarlist);
                                    upcarlist.Id = queue_id;

                                }
                           

                                LineCatchArea destarea = null;
                                // The cached cart record is reused, or created and given its id by
                                // AddCarRealRecord before it joins StaticData.CarRealList. Number
                                // and HadNumber both become the scanned item count.
                                CarRealInfo carinfo = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();
                                if (carinfo == null)
                                {
                                    carinfo = new CarRealInfo();
                                    carinfo.CarNo = carno;
                                    carinfo.LocatorNodeId = 0;
                                    carinfo.ProLocatorArea = null;
                                    carinfo.OptDt = DateTime.Now;
                                    carinfo.Number = carmaterqueue.Count;
                                    carinfo.HadNumber = carmaterqueue.Count;
                                    carinfo.IsOver = 0;
                                    carinfo.Id = DBService.AddCarRealRecord(carinfo);
                                    StaticData.CarRealList.Add(carinfo);
                                }
                                else
                                {
                                    carinfo.CarNo = carno;
                                    carinfo.LocatorNodeId = 0;
                                    carinfo.ProLocatorArea = null;
                                    carinfo.HadNumber = carmaterqueue.Count;
                                    carinfo.OptDt = DateTime.Now;
                                    carinfo.Number = carmaterqueue.Count;
                                    carinfo.IsOver = 0;
                                } 
                                carinfo.LoadingProduct = carproductqueue;
                                carinfo.LoadingMaterial = carmaterqueue;
                                // getCarInputLocator receives the cart with its loading lists
                                // already set. On a null result the call fails with the database
                                // rows above already written and with PlcSetting4 and PlcSetting5
                                // unchanged.
                                destarea = StaticData.getCarInputLocator("1", carinfo);  
                                if (destarea != null)
                                {
                                    carinfo.LocatorNodeId = destarea.Id; 
                                    carinfo.ProLocatorArea = destarea;
                                }
                                if (destarea == null)
                                {
                                    loger.Error("库位已满,请手动设置库位:");
                                    IsRuning = false;
                                    carlistData = null;
                                    loger = null;
                                    center_result.success = 0;
                                    center_result.message = "库位已满,请手动设置库位";
                                    center_result.data = "";
                                    return ThriftCommon.JsonHelper.ObjectToJson(center_result);
                                     
                                }
                                // The record and its history are saved, and 1 is written to
                                // PlcSetting4 and PlcSetting5, only after an area has been found;
                                // the loop then waits for PlcSetting3 = 1.
                                carinfo.CarNo = carno;
                                carinfo.LocatorId = 0;
                                carinfo.LocatorArea = null;
                                carinfo.OptDt = DateTime.Now;
                                carinfo.IsOver = 0;
                                DBService.ModifyRealCarinfoRecord(carinfo);
                                DBService.AddCarHistoryRecord(carinfo);
                                ScanPoint.CarNo = carinfo.CarNo;
                                plcHelper.Write(ScanPoint.PlcSetting4, 1);
                                plcHelper.Write(ScanPoint.PlcSetting5, 1);
                                loger.Log("node:"+ ScanPoint.NodeNo + "  plc:"+ScanPoint.PlcSetting4.PlcNo + 1);
                                DBService.AddSystemLog(ScanPoint.NodeNo, carinfo); 

                            }
                            else if (Convert.ToInt32(carno) > 0 && Convert.ToInt32(plc3) == 1 && Convert.ToInt32(plc5) == 1)
                            {

                                CarRealInfo carinfo = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();
                                string destareano="";
                                if(carinfo!=null)
                                {
                                    destareano = carinfo.ProLocatorArea.AreaNo;
                                }
 
                                plcHelper.Write(ScanPoint.PlcSetting4, 0);
                                plcHelper.Write(ScanPoint.PlcSetting5, 0);
                                IsRuning = false; 
                                center_result.success = 1;
                                center_result.message = "发车完成,发往["+ destareano + "]库位";
                                center_result.data = "";
                                return ThriftCommon.JsonHelper.ObjectToJson(center_result);
                            }
                        }
                        // One-second poll interval; the deadline is checked before each poll.
                        Thread.Sleep(1000);
                    }
                    // Timed out: a target already written for the cart is taken back, and the
                    // station takes the next request.
                    plcHelper.Write(ScanPoint.PlcSetting4, 0);
                    plcHelper.Write(ScanPoint.PlcSetting5, 0);
                    IsRuning = false;
                    center_result.success = 0;
                    center_result.message = "等待plc反馈超时";
                    center_result.data = "";
                    return ThriftCommon.JsonHelper.ObjectToJson(center_result);
                }
                catch (Exception ex)
                {
                    // Frees the station but, unlike the timeout path, leaves PlcSetting4 and
                    // PlcSetting5 as they were.
                    loger.Error("发车操作异常:" + ex.Message + ex.StackTrace);
                    IsRuning = false;
                    carlistData = null;
                    loger = null;
                    center_result.success = 0;
                    center_result.message = "系统异常" + ex.Message;
                    center_result.data = "";
                    return ThriftCommon.JsonHelper.ObjectToJson(center_result);
                }
            }
            else
            {
                System.Console.WriteLine("正在发车中,等待plc反馈中");
            }
            // Reached only from the else branch above, since every path in the try block returns;
            // the caller gets a failure while the other SendCar keeps polling.
            loger = null;
            carlistData = null;
            center_result.success = 0;
            center_result.message = "正在发车中,等待plc反馈中";
            center_result.data = "";
            return ThriftCommon.JsonHelper.ObjectToJson(center_result);

        }
    }
}
