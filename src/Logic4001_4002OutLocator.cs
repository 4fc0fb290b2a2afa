/*
 * Runs the outbound station for one line, polling its controller every 2 seconds. When neither a
 * destination area nor the loading signal is set, the loop picks one cart in this line's 进工位
 * areas, writes its area number to PlcSetting1 and marks the cart as sent. The cart is picked in
 * this order: a cart already reserved, else one reserved now for the first open OffMaterialList
 * entry, else one from the empty-cart search. When loading reads 1 with an area set, PlcSetting1
 * is cleared for the next pick. Shared StaticData lists are changed under offMaterialCarLock, with
 * OutLocatorCarLock nested inside it.
 */
using System;
using System.Linq;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using CommonFunc;

namespace CentralControl.App_Code
{
  public class Logic4001_4002OutLocator
  {
    /// <summary>
    /// 获取数据线程
    /// </summary>
    private System.Threading.Thread InputMaterialThread;

    private PlcHelper plcHelper;

    private string LineNo { get; set; }
    private NodeSetting ScanPoint { get; set; }

    /// <summary>
    /// 入出
    /// </summary>
    private NodeSetting emptyCarLocatorPoint { get; set; }

    /// <summary>
    /// Never read.
    /// </summary>
    private bool outLocatorlock = true;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="siteno"></param>
    public Logic4001_4002OutLocator(PlcHelper plc, string siteno)
    {
      try
      {
        //找到对接程序扫描站点
        ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == siteno);
        // When the node is missing, ScanPoint stays null and the controller write below throws,
        // which the catch only logs, and StartPoint then starts no monitor loop.
        if (ScanPoint != null)
        {
          // LineNo limits every cart search to areas with the same LineNo. It also picks the flag
          // set when no cart matches: "1" sets LeftNoData and any other value sets RightNoData.
          LineNo = ScanPoint.LineCatchArea != null ? ScanPoint.LineCatchArea.LineNo : "1";
        }
        else
        {
          var logger = new Logger();
          logger.Log("创建线体,未找到扫描点位");
        }
        // The helper must be set before the next line clears PlcSetting1. That clears a
        // destination left from a previous run, so the first pass can assign one.
        plcHelper = plc;

        //出库箱体指定去向到达 清0
        plcHelper.Write(ScanPoint.PlcSetting1, 0);
      }
      catch (Exception ex)
      {
        Console.WriteLine("站点" + siteno + " 初始化数据异常" + ex.Message);
        var logger = new Logger();
        logger.Error("站点" + siteno + " 初始化数据异常" + ex.Message);
      }
    }


    /// <summary>
    /// 开启监控
    /// </summary>
    public void StartPoint()
    {
      // Without its node the station has no signals to poll, so no thread is started.
      if (ScanPoint != null)
      {
        InputMaterialThread = new System.Threading.Thread(MonitorInLocatorPoint);
        InputMaterialThread.Start();
      }
    }

    /// <summary>
    /// 物料上线监控
    /// </summary>
    public void MonitorInLocatorPoint()
    {
      var logger = new Logger();

      while (true)
      {
        try
        {
          // PlcSetting1 holds the destination area written to the controller, PlcSetting2 the
          // loading signal.
          var targetAreaPoint = plcHelper.Read(ScanPoint.PlcSetting1);
          var PointToLoading = plcHelper.Read(ScanPoint.PlcSetting2);
          //出库流程
          //若出库口重复请求，则不分配新的库位地址，且新的可出库箱不生成
          // A failed read (null, as when the PLC is busy or gone) is not taken for 0: the pass is
          // skipped, so a pending area is not overwritten with another cart's.
          if (targetAreaPoint != null && PointToLoading != null && Convert.ToInt32(PointToLoading) == 0 && Convert.ToInt32(targetAreaPoint) == 0)
          {
            //找到预设出库车
            var preoffcar =
              StaticData.CarRealList.OrderBy(t => t.OutLocatorDt)
                .FirstOrDefault(
                  t =>
                    t.IsProOutLocator > 0 && t.IsOutLocator == 0
                    && t.IsOver == 0 && t.LocatorArea != null
                    && t.LocatorArea.AreaType == (int)LineAreaType.进工位 && t.LocatorArea.LineNo == LineNo);

            // LocatorCar is the cart that is actually sent. If it is still null after both
            // searches, nothing is written to the controller this pass.
            CarRealInfo LocatorCar = null;
            // If a cart reserved earlier is still waiting (reserved, not sent, not over), new
            // material is not taken. Reservations are served in OutLocatorDt order before any new
            // OffMaterialList entry is used.
            if (preoffcar != null)
            {

            }
            else
            {
              //当前扫描出库物料对象
              OffLineMaterialList offmaterialnew = null;

              lock (StaticData.offMaterialCarLock)
              {
                //找出需要出库的物料
                offmaterialnew =
                  StaticData.OffMaterialList.FirstOrDefault(t => t.Number > 0 && t.IsOver == 0);

                //实时监测出所出库
                if (offmaterialnew != null)
                {
                  logger.Log("当前扫描物料码:" + offmaterialnew.MaterialNo + "  " + offmaterialnew.MaterialDes + "  " +
                             offmaterialnew.ProductBarNo);
                  //预抢占出库小车
                  lock (StaticData.OutLocatorCarLock)
                  {
                    //查找小车去向范围内有该物料的小车，并且去重，只知乎前往一个库位
                    //找到该物料的可出库小车  按照剩余物料数量排序 首选剩余物料少的 按照优化时间排序
                    var minlocator =
                      StaticData.CarRealList
                        .Where(t=>
                                     {
                                       // The filter keeps carts carrying a product whose productNo
                                       // equals the material number, with HadNumber above 0, not
                                       // sent, not reserved and in a 进工位 area of this line. The
                                       // carts are then grouped by LocatorId, and the area with
                                       // the fewest matching carts wins. For example, an area with
                                       // 1 match beats one with 3, and within the winning area the
                                       // cart with the oldest OptDt is picked.
                                       if (t.LoadingProduct != null
                                           && t.LoadingProduct.FirstOrDefault(p => p.productNo == offmaterialnew.MaterialNo) != null
                                           && t.HadNumber>0
                                           && t.IsOutLocator == 0 && t.LocatorId > 0 && t.IsProOutLocator == 0 
                                           && t.LocatorArea != null && t.LocatorArea.AreaType == (int)LineAreaType.进工位)
                                         return LineNo == t.LocatorArea.LineNo;
                                       return false;

                                     })
                        .GroupBy(t => t.LocatorId)
                        .Select(
                          g => g.OrderBy(f => g.Count())).OrderBy(t => t.Count())
                        .FirstOrDefault();
                    //先抢占到谁就去谁
                    preoffcar = minlocator == null ? null : minlocator.OrderBy(t => t.OptDt).FirstOrDefault();

                    //看该物料是否有去处并更改状态预占该出库小车
                    //若没有相应库区的出库车可以去叫料则寻找其他库区
                    if (preoffcar != null)
                    {
                      // A reservation takes one unit from the material and one from the cart's
                      // HadNumber and marks the cart reserved (1). Only the material record is
                      // saved here; the cart is saved when it is sent.
                      offmaterialnew.Number -= 1;
                      offmaterialnew.CarCode = preoffcar.CarNo;

                      preoffcar.IsProOutLocator = 1;
                      preoffcar.HadNumber -= 1;
                      DBService.UpdateOffLineMaterialList(offmaterialnew);
                    }
                    if (preoffcar == null)
                    {
                      logger.Log("[" + LineNo + "]号库区没有匹配到响应的库区物料信息" + offmaterialnew.MaterialNo + "  " +
                                 offmaterialnew.MaterialDes + "  " +
                                 offmaterialnew.ProductBarNo);
                      //两个离线箱都没有库位匹配到该物料信息,将该物料标记作废
                      if (LineNo == "1")
                      {
                        offmaterialnew.LeftNoData = 1;
                      }
                      else
                      {
                        offmaterialnew.RightNoData = 1;
                      }
                      // An entry is closed only after both lines have failed to match it. For
                      // example, a pass on line "1" sets LeftNoData, a later pass on another line
                      // sets RightNoData, and then IsOver = 1 removes the entry from the
                      // open-entry search.
                      if (offmaterialnew.LeftNoData == 1 && offmaterialnew.RightNoData == 1)
                      {
                        logger.Log("两个库区都没有找到匹配的该物料,该出库箱体作废");
                        offmaterialnew.IsOver = 1;
                      }
                      DBService.UpdateOffLineMaterialList(offmaterialnew);
                    }
                  }
                }
              }
            }

            if (preoffcar != null)
            {//线体指定了出库小车
              // The cart sent is the one with the oldest OptDt in the reserved cart's area that
              // has not been sent, whatever its load, so it can be a different cart from the
              // reserved one.
              LocatorCar = StaticData.CarRealList.OrderBy(t => t.OptDt).FirstOrDefault(
                t => t.LocatorId == preoffcar.LocatorId &&
                     t.IsOutLocator == 0 && t.LocatorArea != null && t.LocatorArea.AreaType == (int)LineAreaType.进工位
                && t.LocatorArea.LineNo == LineNo);
              //但是找到的车与预订的车不同，所以要检查原预订车是否有其他物料
              //若有 则请求当前所有小车 是否有相同物料的小车
              //若无 则没有出库小车可供使用 预抢占该小车释放
              if (LocatorCar != null)
              {
                if (LocatorCar.CarNo == preoffcar.CarNo)
                {
                  logger.Log(" 当前出库小车相同:" + LocatorCar.CarNo + "   预设出库小车" + preoffcar.CarNo);
                  LocatorCar.HadNumber = preoffcar.HadNumber;
                  LocatorCar.IsProOutLocator = preoffcar.IsProOutLocator;
                }
                else
                {
                  logger.Log(" 当前出库小车不同:" + LocatorCar.CarNo + "   预设出库小车" + preoffcar.CarNo);
                  // A different cart is sent and marked 2. The reserved cart keeps IsProOutLocator
                  // 1, so the reserved-cart search can find it again on a later pass.
                  LocatorCar.IsProOutLocator = 2;
                  LocatorCar.OffMaterialId = 0;
                }
              }
            }

            //还是没有取到小车去向，则走空车去向逻辑
            if (LocatorCar == null)
            {
              // The empty-cart search runs only when this line has at least one empty cart in a
              // 进工位 area.
              var emptycar =
                StaticData.CarRealList.Count(
                  t => t.LocatorArea != null && t.LocatorArea.LineNo == LineNo && t.LocatorArea.AreaType == (int)LineAreaType.进工位 && t.LoadingMaterial.Count == 0);

              if (emptycar > 0)
              {
                // This uses the same fewest-carts-per-area choice as the material search, limited
                // to empty carts that are not sent and have an area id.
                var emptyCarNum = StaticData.CarRealList.Where(t => t.LoadingMaterial.Count == 0 && t.IsOutLocator == 0 && t.LocatorId > 0 && t.LocatorArea != null &&
                                                                    t.LocatorArea.AreaType == (int)LineAreaType.进工位 && t.LocatorArea.LineNo == LineNo)
                      .GroupBy(t => t.LocatorId)
                      .Select(g => g.OrderBy(f => g.Count())).OrderBy(t => t.Count())
                      .FirstOrDefault();
                var empoutCar = emptyCarNum == null
                                  ? null
                                  : emptyCarNum.OrderBy(t => t.OptDt).FirstOrDefault();

                if (empoutCar != null)
                {
                  // Again the oldest cart in the chosen area goes first. If that is the empty cart
                  // itself it is marked 0; otherwise the other cart is marked 2.
                  LocatorCar = StaticData.CarRealList.OrderBy(t => t.OptDt).FirstOrDefault(
                    t => t.LocatorId == empoutCar.LocatorId && t.IsOver == 0
                    && t.IsOutLocator == 0 && t.LocatorArea != null &&
                    t.LocatorArea.LineNo == LineNo);

                  if (LocatorCar!= null)
                  {
                    if (LocatorCar.CarNo == empoutCar.CarNo)
                    {
                      LocatorCar.IsProOutLocator = 0;
                      LocatorCar.OffMaterialId = 0;
                    }
                    else
                    {
                      //当前有其他同去向的小车 取消该预订车 按照物料处理
                      LocatorCar.IsProOutLocator = 2;
                      LocatorCar.OffMaterialId = 0;
                    }
                  }
                }
              }
            }

            // 出库调度MU到离线箱指定对应库区的库位
            if (LocatorCar != null)
            {
              // Sending sets IsOutLocator to 1 and records OutLocatorDt before saving. That takes
              // the cart out of every later search, which all require IsOutLocator == 0.
              DBService.AddSystemLog(LocatorCar.LocatorArea.AreaNo, LocatorCar);
              logger.Log(LineNo + "安排出库小车号" + LocatorCar.CarNo + "携带物料[" + LocatorCar.MaterialNo + ",状态:" +
                          LocatorCar.IsProOutLocator + ",进行库位:" + LocatorCar.LocatorArea.AreaNo + "]");
              LocatorCar.IsOutLocator = 1;
              LocatorCar.IsOver = 0;
              LocatorCar.OutLocatorDt = DateTime.Now;
              DBService.ModifyRealCarinfoRecord(LocatorCar);
              // The count runs after the cart is marked as sent, so it counts only carts still in
              // the area. For example, an area holding one cart counts 0 and has its material
              // cleared.
              var lastcar =
                StaticData.CarRealList.Count(
                  t => t.LocatorId == LocatorCar.LocatorId & t.IsOutLocator == 0);
              if (lastcar <= 0)
              {
                LocatorCar.LocatorArea.MaterialNo = "";
                DBService.SetLocatorMaterial(LocatorCar.LocatorId, "", "");
              }
              // A nonzero area in PlcSetting1 fails the idle check on later passes, so no new cart
              // is assigned until the station clears it.
              plcHelper.Write(ScanPoint.PlcSetting1, LocatorCar.LocatorArea.AreaNo);

              DBService.AddSystemLog(LocatorCar.LocatorArea.AreaNo, LocatorCar);
              logger.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" + LocatorCar.LocatorArea.AreaNo);
            }
          }
          else if (Convert.ToInt32(PointToLoading) == 1 && Convert.ToInt32(targetAreaPoint)>0)
          {
            // Clearing the area once loading reads 1 lets the next pass assign a new cart after
            // loading returns to 0.
            plcHelper.Write(ScanPoint.PlcSetting1, 0);
            logger.Log("出库操作点编号清理");
          }
        }
        catch (Exception ex)
        {
          logger.Error("Logic1003OutLocator异常:" + ScanPoint.NodeNo + " :" + ex.Message + ex.StackTrace);
        }
        // The 2-second sleep also follows a caught exception, so failed passes are retried at the
        // normal rate.
        System.Threading.Thread.Sleep(2000);
      }
    }
  }
}
