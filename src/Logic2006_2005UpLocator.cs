/*
 * Polls one loading station's controller signals every 300 ms on its own thread. The constructor
 * must run first: it finds the station's node and resets the two handshake signals. StartPoint
 * then starts the loop. When a loaded cart is waiting and no request is pending, the loop gets the
 * cart's planned destination area, asking StaticData for one if none is set, and writes its number
 * to PlcSetting4 and 1 to PlcSetting5. When the scan status and that flag both read 1, the planned
 * destination becomes the cart's current location, the records are saved and both signals are
 * cleared for the next cart.
 */
using System;
using System.Linq;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using CommonFunc;

namespace CentralControl.App_Code
{
  public class Logic2006_2005UpLocator
  {
    /// <summary>
    /// 获取数据线程
    /// </summary>
    private System.Threading.Thread InputMaterialThread;
    private bool IsPlcRead { get; set; }

    private PlcHelper plcHelper;
    private string LineNo { get; set; }
    //平库
    private NodeSetting ScanPoint { get; set; }

    /// <summary>
    /// 是否运行
    /// </summary>
    private bool IsRuning { get; set; }

    //还有另外2个上件点
    private NodeSetting otherLocatorPoint1 { get; set; }
    private NodeSetting otherLocatorPoint2 { get; set; }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="nodeno"></param>
    public Logic2006_2005UpLocator(PlcHelper plc, string nodeno)
    {
      try
      {
        //找到对接程序扫描站点
        ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == nodeno); if (ScanPoint != null)
        {
          // LineNo falls back to "1" when the node has no line area; it is the line passed to
          // getCarInputLocator and shown in the leave log.
          LineNo = ScanPoint.LineCatchArea != null ? ScanPoint.LineCatchArea.LineNo : "1";
        }
        else
        {
          var logger = new Logger();
          logger.Log("创建线体,未找到扫描点位");
        }
        plcHelper = plc;
        //清除上一次上报 加载完成 T动作
        plcHelper.Write(ScanPoint.PlcSetting4, 0);
        plcHelper.Write(ScanPoint.PlcSetting5, 0);

      }
      catch (Exception ex)
      {
        Console.WriteLine("站点" + nodeno + " 初始化数据异常" + ex.Message);
        var logger = new Logger();
        logger.Error("站点" + nodeno + " 初始化数据异常" + ex.Message);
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
          var carCodePointValue = plcHelper.Read(ScanPoint.PlcSetting1);    //车号
          var carno = Common.getCarNoByPlcPoint(carCodePointValue);
          var InPointPlcValue = plcHelper.Read(ScanPoint.PlcSetting2);//上件是否到达
          var scanStatus = plcHelper.Read(ScanPoint.PlcSetting3);//上件扫描状态
          var WCSRead = plcHelper.Read(ScanPoint.PlcSetting4);//上报请求数据已读取 回到初始状态
          var SLOCRed = plcHelper.Read(ScanPoint.PlcSetting5);//获取触发开始逻辑
          // If any read comes back null, the whole pass is skipped and retried on the next cycle
          // rather than acting on partial signals.
          if (carno != null && InPointPlcValue != null && scanStatus != null && WCSRead != null && SLOCRed != null)
          {
            //入库物料到达上件点触发,小车号大于0，上件到达，WCS请求信号不存在
            if (Convert.ToInt32(carno) > 0)
            {
              // A request is made only when the controller shows no pending area (PlcSetting4 = 0)
              // and no raised flag (PlcSetting5 = 0), the cart is present (1) and it is not yet
              // scanned (0). For example, reads of 0, 0, 1, 0 with car number 5 lead into the
              // request.
              if (Convert.ToInt32(SLOCRed) == 0 && Convert.ToInt32(WCSRead) == 0 && Convert.ToInt32(InPointPlcValue) == 1 && Convert.ToInt32(scanStatus) == 0)
              {
                if (!IsPlcRead)
                {
                  var carInfo = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();
                  int needloactornodeno = 0;
                  // The system log is written both before and after the destination is resolved,
                  // so both the incoming and the possibly updated cart state are recorded.
                  DBService.AddSystemLog(ScanPoint.NodeNo, carInfo);
                  // A car number with no matching cart record is taken as a cart with no load.
                  if (carInfo == null || carInfo.LoadingMaterial.Count <= 0)
                  {
                    //异常了...
                  }
                  else
                  {
                    //目标点不存在 或者 目标库位不存在
                    if (carInfo.LocatorNodeId == 0 || carInfo.ProLocatorArea == null)
                    {
                      logger.Log("上件点小车,未找到小车去向,重新走逻辑");
                      //仅仅有一台线体一层小车时，才需要加锁处理小车去向
                      lock (StaticData.FindLocatorLock)
                      {
                        // The lookup runs under StaticData.FindLocatorLock, so it never overlaps
                        // another lookup that holds the same lock.
                        var carlocator = StaticData.getCarInputLocator(LineNo, carInfo);
                        if (carlocator != null)
                        {
                          carInfo.LocatorNodeId = carlocator.Id;
                          carInfo.ProLocatorArea = carlocator;
                        }
                      }
                    }

                    //先安排 再记录,记录时判断是否已分配.
                    if (carInfo.LocatorNodeId == 0 || carInfo.ProLocatorArea == null)
                    {
                      logger.Log("上件点小车,依然未找到小车去向,排查问题");
                    }
                    else
                    {
                      // AreaNo must be numeric. If it is not, Convert.ToInt32 throws, the catch
                      // logs the error and the next pass tries again.
                      needloactornodeno = Convert.ToInt32(carInfo.ProLocatorArea.AreaNo);
                      // Area numbers above 23 are sent as 2008 instead. An area "30" writes 2008,
                      // while an area "12" writes 12.
                      if (needloactornodeno > 23)
                      {
                        needloactornodeno = 2008;
                      }
                      // The area is written before the flag, so the value is already in
                      // PlcSetting4 when PlcSetting5 turns to 1.
                      plcHelper.Write(ScanPoint.PlcSetting4, needloactornodeno);
                      plcHelper.Write(ScanPoint.PlcSetting5, 1);
                      logger.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" + needloactornodeno);
                    }
                  }
                  //防止多读
                  DBService.AddSystemLog(ScanPoint.NodeNo, carInfo);

                }
              }
              else if (Convert.ToInt32(scanStatus) == 1 && Convert.ToInt32(SLOCRed) == 1)
              {
                // If the car number has no cart record, nothing is cleared, so both signals stay
                // set and this branch runs again on every cycle.
                var carInfo = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();
                if (carInfo != null)
                {
                  //移除该小车
                  //将最近记录的进入下个站点的信息记录到小车到达时间内
                  carInfo.LocatorId = carInfo.LocatorNodeId;
                  // The planned fields are emptied after they are moved into the current ones, so
                  // the cart's next loading station resolves a fresh destination.
                  carInfo.LocatorArea = carInfo.ProLocatorArea;
                  carInfo.LocatorNodeId = 0;
                  carInfo.ProLocatorArea = null;

                  carInfo.CurrNodeId = ScanPoint.Id;  //记录当前停在的站点
                  carInfo.CurrNodeSetting = ScanPoint;

                  // The history record is written after the location and node fields are updated,
                  // so it holds the new location.
                  DBService.AddCarHistoryRecord(carInfo);
                  ScanPoint.CarNo = carno;

                  //到达离线线上件点时作废原有的出库流程
                  carInfo.IsProOutLocator = 0;
                  // Any earlier outbound reservation or send is reset, so the cart can only be
                  // chosen for output again from its new area.
                  carInfo.IsOutLocator = 0;
                  carInfo.OptDt = DateTime.Now;
                  carInfo.IsOver = 0;
                  DBService.ModifyRealCarinfoRecord(carInfo);

                  logger.Log(" 小车离开了 [" + LineNo + "]号上件点");

                  //防止多次触发写记录
                  //离开上线点 , 上线点动作停止
                  //清除上一次上报 加载完成 T动作
                  plcHelper.Write(ScanPoint.PlcSetting4, 0);
                  // Clearing both signals returns the station to its idle state, so the request
                  // condition can match the next cart.
                  plcHelper.Write(ScanPoint.PlcSetting5, 0);
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          logger.Error("Logic1002UpLocator异常: " + ScanPoint.NodeNo + " :" + ex.Message + ex.StackTrace);
        }
        // The 300 ms sleep also follows a caught exception, so a failing controller is retried at
        // the same pace.
        System.Threading.Thread.Sleep(300);
      }


    }
  }
}
