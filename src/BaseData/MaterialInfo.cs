namespace CentralControl.BaseData
{
    public class MaterialInfo
    {
        public string MaterialNo { get; set; }
        public string MaterialNm { get; set; }
    }

    /// <summary>
    /// One BOM row: product MaterialNo holds ChildMaterialNo.
    /// </summary>
    public class MaterialBom
    {
        public string MaterialNo { get; set; }
        public string ChildMaterialNo { get; set; }
        public MaterialInfo ParentMaterialInfo { get; set; }
    }
}
