namespace CentralControl.BaseData
{
    /// <summary>
    /// One station of the line with its five PLC points, its area and, for a station PC, the
    /// Thrift endpoint that cart numbers are pushed to.
    /// </summary>
    public class NodeSetting
    {
        public int Id { get; set; }
        public string NodeNo { get; set; }
        public string NodeDesc { get; set; }
        public string LocalThriftip { get; set; }
        public int LocalThriftport { get; set; }
        public string CarNo { get; set; }
        public LineCatchArea LineCatchArea { get; set; }
        public PlcSetting PlcSetting1 { get; set; }
        public PlcSetting PlcSetting2 { get; set; }
        public PlcSetting PlcSetting3 { get; set; }
        public PlcSetting PlcSetting4 { get; set; }
        public PlcSetting PlcSetting5 { get; set; }
    }
}
