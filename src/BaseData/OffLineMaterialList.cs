using System;

namespace CentralControl.BaseData
{
    /// <summary>
    /// An off-line material request: Number boxes of MaterialNo still to be sent out.
    /// </summary>
    public class OffLineMaterialList
    {
        public int Id { get; set; }
        public string MaterialNo { get; set; }
        public string MaterialDes { get; set; }
        public string ProductBarNo { get; set; }
        public string CarCode { get; set; }
        public int Number { get; set; }
        public int IsOver { get; set; }
        public int IsDeleted { get; set; }
        public int LeftNoData { get; set; }
        public int RightNoData { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// One scanned material put on a cart at a loading station.
    /// </summary>
    public class UpLineScanCarList
    {
        public int Id { get; set; }
        public string CarNo { get; set; }
        public string MaterialNo { get; set; }
        public string MaterialBarCode { get; set; }
        public int Number { get; set; }
        public string LineNo { get; set; }
    }
}
