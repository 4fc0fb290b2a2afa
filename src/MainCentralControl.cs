/*
 * Starts and keeps running the central control process. SystemInit loads order plans, materials,
 * node settings, BOM and car records from DBService into StaticData, connects the shared
 * PlcHelper, and starts one logic object per PLC node number. It then launches two endless
 * threads: TaskCheckStart for the daily cleanup and the PLC reconnect check, and
 * ScanMaterialFromScan to refresh OffMaterialList every two seconds. The PLC address read in
 * SystemInit is kept in ipaddress so the reconnect check can reuse it. The private helpers edit
 * slot, car and order plan data in StaticData, and write slot and car changes through DBService.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using CentralControl.BaseData;
using CentralControl.DBDAO;

namespace CentralControl.App_Code
{
    public class MainCentralControl
    {
        /// <summary>
        /// Kept so the scan thread stays referenced after SystemInit returns; the check thread
        /// started beside it is not stored.
        /// </summary>
        private Thread OffMaterialScanThread;
        /// <summary>
        /// Set from the PlcIpAddress app setting in SystemInit and read again by TaskCheckStart on
        /// every reconnect.
        /// </summary>
        private string ipaddress { get; set; }

        /// <summary>
        /// Runs once at startup inside a single try, so an exception at any step, such as one
        /// thrown by a database load, skips every later step: no node logic or thread starts, and
        /// the error is only logged and printed.
        /// </summary>
        public void SystemInit()
        {
            try
            {
                StaticData.OrderPlanList = DBService.getOrderPlanList("");

                StaticData.MateriaList = DBService.GetMaterialInfoList(""); //初始化放这
                // GetNodeSettingList and GetCarRealList receive LineCatchAreaList as StaticData
                // holds it at this moment; SystemInit itself does not load that list.
                StaticData.NodeSettingList = DBService.GetNodeSettingList("", StaticData.LineCatchAreaList); //初始化放这
                StaticData.MaterialBomList = DBService.GetMaterialBomList();
                StaticData.CarRealList = DBService.GetCarRealList(StaticData.LineCatchAreaList);

                ipaddress = ConfigurationManager.AppSettings["PlcIpAddress"];
                StaticData.plcHelper = new PlcHelper();
                // The node logic below starts whatever value Connection returns; the stored flag
                // is refreshed later by the reconnect check.
                StaticData.plcConnectionState = StaticData.plcHelper.Connection(ipaddress);

                /* -- 首次启动 plc通讯，读取下料口
                 *    放入到放到车辆人物管理里 running
                 */
                new Logic101_104UpLine(StaticData.plcHelper, "101").StartPoint();
                new Logic1003InputLocator(StaticData.plcHelper, "1003").StartPoint();
                new Logic1005EmptyLocator(StaticData.plcHelper, "1005").StartPoint();
                new Logic1006EmptyLocator(StaticData.plcHelper, "1006").StartPoint();
                new Logic2003BackLocator(StaticData.plcHelper, "2003").StartPoint();
                // Each of these node numbers gets its own instance of the same logic class, all
                // sharing the one PlcHelper.
                foreach (string nodeno in new[] { "2004", "2009", "2010", "2011" })
                {
                    new Logic2004_2009_2010_2011UpLocator(StaticData.plcHelper, nodeno).StartPoint();
                }
                new Logic2006_2005UpLocator(StaticData.plcHelper, "2006").StartPoint();
                new Logic2006_2005UpLocator(StaticData.plcHelper, "2005").StartPoint();
                new Logic2008MiddleLocator(StaticData.plcHelper, "2008").StartPoint();
                // Unlike the other nodes, this instance is given two node numbers and an extra
                // number.
                new Logic3001OffLine(StaticData.plcHelper, "3001", "3002", 7912).StartPoint();
                new Logic4001_4002OutLocator(StaticData.plcHelper, "4001").StartPoint();
                new Logic4001_4002OutLocator(StaticData.plcHelper, "4002").StartPoint();

                // Both threads are foreground threads by default, so their endless loops keep the
                // process alive.
                new Thread(TaskCheckStart).Start();
                OffMaterialScanThread = new Thread(ScanMaterialFromScan);
                OffMaterialScanThread.Start();
            }
            catch (Exception ex)
            {
                CommonFunc.Logger log = new CommonFunc.Logger();
                log.Error("初始化控制台系统异常:" + ex.Message + ex.StackTrace + ex.ToString());
                Console.WriteLine("初始化控制台系统异常:" + ex.Message + ex.StackTrace + ex.ToString());
            }
        }

        /// <summary>
        /// Never returns: each pass checks the clock, then sleeps one second, and an exception
        /// inside a pass is logged without ending the loop.
        /// </summary>
        private void TaskCheckStart() //正常的线程，需要手动关闭
        {
            CommonFunc.Logger logger = new CommonFunc.Logger();
            while (true)
            {
                try
                {
                    //每日8点定时清理日志
                    if (DateTime.Now.Hour == 8 && DateTime.Now.Minute == 1 && DateTime.Now.Second == 1) //8点定时
                    {
                        // The condition matches one clock second, 08:01:01, so the cleanup runs
                        // only when a pass reads the clock during that second.
                        DBService.NightClearOldData();
                    }
                    //检测短线重连;
                    if (DateTime.Now.Second % 20 == 0)  //每20秒检测一次
                    {
                        // NodeSettingList[0] throws when the list is empty, and the catch below
                        // logs it. The first node's five PLC settings act as a probe: only when
                        // all five reads return null is the link treated as lost; one non-null
                        // value means no reconnect.
                        CentralControl.BaseData.NodeSetting nodest = StaticData.NodeSettingList[0];
                        object value1 = StaticData.plcHelper.Read(nodest.PlcSetting1);
                        object value2 = StaticData.plcHelper.Read(nodest.PlcSetting2);
                        object value3 = StaticData.plcHelper.Read(nodest.PlcSetting3);
                        object value4 = StaticData.plcHelper.Read(nodest.PlcSetting4);
                        object value5 = StaticData.plcHelper.Read(nodest.PlcSetting5);

                        if (value1 == null && value2 == null && value3 == null && value4 == null && value5 == null)
                        {
                            // Reconnects to ipaddress, the PLC address setting read by SystemInit.
                            StaticData.plcConnectionState = StaticData.plcHelper.Connection(ipaddress);
                            logger.Log("定时检测plc读取状态,短线重连");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Log("定时任务异常:" + ex.Message + ex.StackTrace);
                }
                Thread.Sleep(1000);
            }
        }

        /* -- 给库位绑定物料 -- */
        private string SetLocatorMaterialno(int locatorid, string materialo) 
        {
            // Returns an empty string on success and a refusal message otherwise; the checks and
            // the update run inside FindLocatorLock, so callers that also take that lock see them
            // as one step.
            string retStr = "";
            lock (StaticData.FindLocatorLock)
            {
                var locator = StaticData.LineCatchAreaList.FirstOrDefault(t => t.Id == locatorid);
                if (locator == null)
                {
                    return "未匹配到库位";
                }
                // A car counts as on the slot when its LocatorId or its LocatorNodeId equals the
                // id, and only the first such car's MaterialNo is compared. Example: slot 5
                // holding a car with M1 and a request for M2 is refused; a request for M1 goes on.
                var carOnThisArea = StaticData.CarRealList.Where(t => t.LocatorId == locatorid || t.LocatorNodeId == locatorid);
                if (carOnThisArea != null && carOnThisArea.Count() > 0)
                {
                    if (carOnThisArea.FirstOrDefault().MaterialNo != materialo)
                    {
                        return "库区内有不同型号物料";
                    }
                }
                // A material that is not in MateriaList is refused before the slot is changed.
                var material = StaticData.MateriaList.Where(t=>t.MaterialNo == materialo).FirstOrDefault();
                if (material == null)
                {
                    return "未匹配到物料";
                }
                //设置库位的物料编号
                locator.MaterialNo = materialo;
                locator.MaterialNm = material.MaterialNm;
                DBService.SetLocatorMaterial(locatorid, materialo, locator.MaterialNm);
                retStr = "";
            }
            return retStr;
        }

        /* -- 管理员修改小车当前状态 -- */
        private string SetCarinfo(string carno, string materialno, string materialdesc,string locatorid,string outlocatorstate,string opdt)
        {
            // An unknown carno is refused; locatorid and outlocatorstate must be integer strings,
            // or Convert throws.
            var cardto = StaticData.CarRealList.FirstOrDefault(t => t.CarNo == carno);
            if (cardto == null)
            {
                return "未匹配到小车";
            }
            // Only an IsOutLocator of 1 blocks the edit; any other value, including 0, allows it.
            if (cardto.IsOutLocator != 1) //未出库，方可修改
            {
                // Example: locatorid "7" with no slot of Id 7 in LineCatchAreaList sets LocatorId
                // to 0 and LocatorArea to null instead of refusing the edit.
                int loid = Convert.ToInt32(locatorid);
                var areadto = StaticData.LineCatchAreaList.FirstOrDefault(t => t.Id == loid);
                cardto.MaterialBarNo = materialdesc;
                cardto.MaterialNo = materialno;
                cardto.LocatorId = (areadto == null ? 0 : areadto.Id);
                cardto.LocatorArea = areadto;
                int outlocstate = Convert.ToInt32(outlocatorstate);
                // Only the value 1 clears HadNumber and OffMaterialId, but every value is stored
                // in IsProOutLocator, a different field from the IsOutLocator checked above.
                if (outlocstate == 1) //已被移除
                {
                    cardto.HadNumber = 0;
                    cardto.OffMaterialId = 0;
                }
                cardto.IsProOutLocator = outlocstate;
                // The record is written and a system log entry added only on the edit path;
                // refusals change nothing.
                DBService.ModifyRealCarinfoRecord(cardto);
                DBService.AddSystemLog("管理员手动修改小车信息",cardto);
                return "小车状态修改操作完成";
            }
            else
            {
                return "小车正在出库,无法进行修改操作";
            }
        }

        /// <summary>
        /// An instance field, so it orders only calls to changeOrderPlanData made on the same
        /// MainCentralControl object.
        /// </summary>
        private object orderPlanLock = new object();

        /// <summary>
        /// Merges the given plans into OrderPlanList by id: a match gets the listed fields copied
        /// over, otherwise the incoming object itself is added. With duplicate ids in the input the
        /// last one's values win: the first is added, the second then finds that same object and
        /// overwrites it.
        /// </summary>
        private void changeOrderPlanData(List<Orderplan> list)
        {
            lock (orderPlanLock)
            {
                foreach (var item in list)
                {
                    if (StaticData.OrderPlanList.Count > 0)
                    {
                        var updItem = StaticData.OrderPlanList.FirstOrDefault(t => t.id == item.id);
                        if (updItem != null)
                        {
                            // Fields outside this list, id included, keep their old values.
                            updItem.orderId = item.orderId;
                            updItem.orderNo = item.orderNo;
                            updItem.timeOrderNo = item.timeOrderNo;
                            updItem.productCode = item.productCode;
                            updItem.productDesc = item.productDesc;
                            updItem.factoryNo = item.factoryNo;
                            updItem.matCode = item.matCode;
                            updItem.matDesc = item.matDesc;
                            updItem.amount = item.amount;
                            updItem.line = item.line;
                            updItem.orderStartDate = item.orderStartDate;
                            updItem.orderEndDate = item.orderEndDate;
                            updItem.planType = item.planType;
                            updItem.PlanOrder = item.PlanOrder;
                            updItem.planState = item.planState;
                            updItem.planStartTime = item.planStartTime;
                            updItem.upAmount = item.upAmount;
                            updItem.downAmount = item.downAmount;
                        }
                        else
                        {
                            StaticData.OrderPlanList.Add(item);
                        }
                    }
                    else
                    {
                        // The empty-list branch adds the item exactly as the not-found branch
                        // does.
                        StaticData.OrderPlanList.Add(item);
                    }
                }
            }
        }


        /* -- 定时获取下线物料扫描 --*/
        private void ScanMaterialFromScan()
        {
            // Each pass logs, replaces OffMaterialList with a freshly loaded list under
            // offMaterialCarLock, then sleeps two seconds. Code holding a reference to the old
            // list keeps reading the old contents, and a failed load leaves the previous list in
            // place.
            CommonFunc.Logger logger = new CommonFunc.Logger();
            while (true)
            {
                logger.Log("获取mes扫描信息");
                try
                {
                    lock (StaticData.offMaterialCarLock)
                    {
                        StaticData.OffMaterialList = DBService.getOffLineMaterialLists("");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("  定时获取扫描信息接口异常:" + ex.Message+ex.StackTrace);
                }
                Thread.Sleep(2000);
            }
        }
    }
}
