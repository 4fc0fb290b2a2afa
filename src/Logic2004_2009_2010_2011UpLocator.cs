using System;
using System.Linq;
using CentralControl.BaseData;
using CentralControl.DBDAO;
using CommonFunc;

namespace CentralControl.App_Code
{
  /// <summary>
  /// Tells the controller the stored location of a cart that stops at a loading point, using the
  /// handshake on PlcSetting4 and PlcSetting5.
  /// </summary>
  public class Logic2004_2009_2010_2011UpLocator
  {
    /// <summary>
    /// 获取数据线程
    /// </summary>
    private System.Threading.Thread InputMaterialThread;
    /// <summary>
    /// Never set, so the read guard below always passes.
    /// </summary>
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
    public Logic2004_2009_2010_2011UpLocator(PlcHelper plc, string nodeno)
    {
      try
      {
        //找到对接程序扫描站点
        ScanPoint = StaticData.NodeSettingList.FirstOrDefault(t => t.NodeNo == nodeno); if (ScanPoint != null)
        {
          LineNo = ScanPoint.LineCatchArea != null ? ScanPoint.LineCatchArea.LineNo : "1";
        }
        else
        {
          var logger = new Logger();
          logger.Log("创建线体,未找到扫描点位");
        }
        plcHelper = plc;
        // Clearing PlcSetting4 and PlcSetting5 at startup drops any handshake left from a previous
        // run, so an arriving cart starts a fresh request.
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
          // A failed read of any signal skips the whole pass.
          if (carno != null && InPointPlcValue != null && scanStatus != null && WCSRead != null && SLOCRed != null)
          {
            //入库物料到达上件点触发,小车号大于0，上件到达，WCS请求信号不存在
            if (Convert.ToInt32(carno) > 0)
            {
              // A destination is sent only when no earlier request is pending (both handshake
              // signals 0), a cart has arrived and the cart has not yet been scanned.
              if (Convert.ToInt32(SLOCRed) == 0 && Convert.ToInt32(WCSRead) == 0 && Convert.ToInt32(InPointPlcValue) == 1 && Convert.ToInt32(scanStatus) == 0)
              {
                if (!IsPlcRead)
                {
                  // A car number with no matching cart record is taken as a cart with no load.
                  var carInfo = StaticData.CarRealList.Where(t => t.CarNo == carno).FirstOrDefault();
                  DBService.AddSystemLog(ScanPoint.NodeNo, carInfo);
                  if (carInfo == null || carInfo.LoadingMaterial.Count <= 0)
                  {
                    //异常了...
                  }
                  else if (carInfo.LocatorId == 0 || carInfo.LocatorArea == null)
                  {
                    logger.Log("上件点小车,依然未找到小车去向,排查问题");
                  }
                  else
                  {
                    // The area number goes to PlcSetting4 before PlcSetting5 is set to 1, so the
                    // request flag is raised only after the destination is in place.
                    plcHelper.Write(ScanPoint.PlcSetting4, carInfo.LocatorArea.AreaNo);
                    plcHelper.Write(ScanPoint.PlcSetting5, 1);
                    logger.Log("node:" + ScanPoint.NodeNo + "  plc:" + ScanPoint.PlcSetting4.PlcNo + " mu:" + carInfo.LocatorArea.AreaNo);
                  }
                  //防止多读
                  DBService.AddSystemLog(ScanPoint.NodeNo, carInfo);

                }

              }
              else if (Convert.ToInt32(scanStatus) == 1)
              {
                //防止多次触发写记录
                //离开上线点 , 上线点动作停止
                if (Convert.ToInt32(SLOCRed) == 1)
                {
                  //清除上一次上报 加载完成 T动作
                  plcHelper.Write(ScanPoint.PlcSetting4, 0);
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
        // Polls every 300 ms.
        System.Threading.Thread.Sleep(300);
      }
    }
  }
}
