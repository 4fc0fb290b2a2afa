namespace CentralControl.BaseData
{
    /// <summary>
    /// An area of a line where carts wait; AreaType 4 is storage, 5 empty carts.
    /// </summary>
    public class LineCatchArea
    {
        public int Id { get; set; }
        public string AreaNo { get; set; }
        public int AreaType { get; set; }
        public string LineNo { get; set; }
        public int MaxNumber { get; set; }
        public string MaterialNo { get; set; }
        public string MaterialNm { get; set; }
    }

    public enum LineAreaType
    {
        进工位 = 4
    }
}
