namespace CentralControl.BaseData
{
    /// <summary>
    /// One PLC point: its data-block address ("DB1.DBW0", "DB1.DBB100", "DB1.DBX4.0"), data type
    /// (PlcTypeEum) and length in bytes.
    /// </summary>
    public class PlcSetting
    {
        public string PlcNo { get; set; }
        public string PlcAddress { get; set; }
        public int PlcDataType { get; set; }
        public int PlcValueLength { get; set; }
    }

    public enum PlcTypeEum
    {
        DBW = 1,
        DBB = 2,
        DBX = 3
    }
}
