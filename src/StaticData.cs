/*
 * Holds the process-wide state the control logic shares: lists loaded from the database, lookup
 * dictionaries, PLC helpers with their connection flags, and plain lock objects. Collections start
 * empty and helpers null until startup code assigns them. The collections are ordinary Dictionary
 * and List objects; a lock object protects one only where callers take it, as SetLocatorMaterialno
 * does with FindLocatorLock. The two methods only read this state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CentralControl.BaseData;

namespace CentralControl.App_Code
{
    public static class StaticData   //定义静态的数据库
    {
        /// <summary>
        /// Holds the result of the last Connection call on plcHelper, set at startup and by the
        /// reconnect check.
        /// </summary>
        public static bool plcConnectionState = false;
        public static bool plcConnectionState2 = false;

        public static PlcHelper plcHelper = null; //30连接
        public static PlcHelper plcHelper2 = null; //701连接

        public static bool IsUsedLine1 = true;

        public static object OutCarLock = new object();

        public static bool IsOutCarGo = true;

        public static object CarLock = new object();

        public static object OutLocatorCarLock = new object();

        public static object FindLocatorLock = new object();

        public static object UpMaterialCarLock = new object();
        public static object offMaterialCarLock = new object();
        public static List<MaterialBom> MaterialBomList = new List<MaterialBom>();
        public static List<LineCatchArea> LineCatchAreaList = new List<LineCatchArea>();
        public static Dictionary<string, PlcSetting> PlcSettingList = new Dictionary<string, PlcSetting>();
        public static List<LinePreInfo> LinePreInfoList = new List<LinePreInfo>();
        public static List<NodeSetting> NodeSettingList = new List<NodeSetting>();
        public static List<MaterialInfo> MateriaList = new List<MaterialInfo>();
        public static List<Orderplan> OrderPlanList = new List<Orderplan>();
        public static List<CarRealInfo> CarRealList = new List<CarRealInfo>();

        public static List<NodePrecuss> NodeRelation = new List<NodePrecuss>();

        public static List<UpLineMaterialList> UpMaterialAreaList = new List<UpLineMaterialList>();

        public static List<UpLineScanCarList> UpLineCarCanList = new List<UpLineScanCarList>();

        /// <summary>
        /// Replaced as a whole every two seconds by the scan thread under offMaterialCarLock, not
        /// edited in place.
        /// </summary>
        public static List<OffLineMaterialList> OffMaterialList = new List<OffLineMaterialList>();

        public static string Last_scanMaterial { get; set; }   //记录最新的一次下料物料编号
        public static int RuningModel { get; set; }
        public static Dictionary<string, List<UpLineScanCarList>> InLineScanCarDic = new Dictionary<string, List<UpLineScanCarList>>();
        public static Dictionary<string, List<OffLineMaterialList>> OffMaterialsDic = new Dictionary<string, List<OffLineMaterialList>>();
        public static Dictionary<string, object> CarLockObjDic = new Dictionary<string, object>();
        public static Dictionary<string, object> OffLineLockObjDic = new Dictionary<string, object>();
        /// <summary>
        /// Returns null for an unknown code instead of throwing.
        /// </summary>
        public static PlcSetting getPlcInfoByCode(string plcno)
        {
            if (PlcSettingList.ContainsKey(plcno))
            {
                return PlcSettingList[plcno];
            }
            return null;
        }

        /* -- 条件过滤质量好的入库库位 -- */
        public static LineCatchArea getCarInputLocator(string lineno, CarRealInfo car)
        {
            // Walks in-position slots in list order. The first slot holding at least one car but
            // fewer than MaxNumber, whose newest car by OptDt carries the same load, is returned
            // at once; otherwise the first slot with no cars, or null. Example: slot X with two
            // {A,B} cars and MaxNumber 4, then empty slot Y: a {B,A} car gets X, a {C} car gets Y.
            var orderlocator = LineCatchAreaList.Where(t=>t.AreaType == (int)LineAreaType.进工位);//有序投放的位置
            string[] materilnos = car.LoadingMaterial.Select(t=>t.materialNo).ToArray();
            LineCatchArea emptyInCatchAreaEl = null; //空库位
            foreach (var areael in orderlocator)
            {
                // Cars whose IsOutLocator is not 0 are left out, so a slot whose cars are all
                // leaving counts as empty.
                List<CarRealInfo> currentLocatorCarList = CarRealList.Where(t => (t.LocatorId == areael.Id || t.LocatorNodeId == areael.Id) && t.IsOutLocator == 0).ToList(); //库位上所有的小车
                if (currentLocatorCarList.Count() > 0 && currentLocatorCarList.Count() < areael.MaxNumber)  //库位有车了
                {
                    var currentLastCar = currentLocatorCarList.OrderBy(t => t.OptDt).LastOrDefault();//库位上最后一辆车
                    // The same materials, each as many times, means the same load; e.g. loads
                    // {A,B} and {B,A} match, {A,A} and {A,B} do not.
                    if (currentLastCar.LoadingMaterial.Count == car.LoadingMaterial.Count)
                    {
                        var lastmaterilnos = currentLastCar.LoadingMaterial.Select(t => t.materialNo).OrderBy(t => t);
                        if(lastmaterilnos.SequenceEqual(materilnos.OrderBy(t => t)))
                        {
                            return areael; //工位的位置
                        }
                    }

                }
                // Only the first empty slot is kept; a full slot, with a count at or above
                // MaxNumber, is neither matched nor kept.
                if (emptyInCatchAreaEl == null && currentLocatorCarList.Count() == 0)
                {
                    emptyInCatchAreaEl = areael;
                }
            }
            return emptyInCatchAreaEl;
        }
    }
}
