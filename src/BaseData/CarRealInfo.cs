/*
 * Holds a cart's saved state and the load rows that go with it. DBService.GetCarRealList fills a
 * CarRealInfo from its carrealinfo row. It resolves LocatorArea from LocatorId and ProLocatorArea
 * from LocatorNodeId, both matched against area ids, and attaches the not-deleted CarMaterial and
 * CarProduct rows whose carNo equals CarNo.
 */
using System;
using System.Collections.Generic;

namespace CentralControl.BaseData
{
    /// <summary>
    /// A cart as last seen: where it stands (LocatorId), where it goes (LocatorNodeId), its
    /// out-locator state and its load.
    /// </summary>
    public class CarRealInfo
    {
        public int Id { get; set; }
        public string CarNo { get; set; }
        public int LocatorId { get; set; }
        public LineCatchArea LocatorArea { get; set; }
        public int LocatorNodeId { get; set; }
        public LineCatchArea ProLocatorArea { get; set; }
        public int CurrNodeId { get; set; }
        /// <summary>
        /// GetCarRealList sets only CurrNodeId and MaterialNo, so CurrNodeSetting and MaterialInfo
        /// stay null after loading unless other code fills them.
        /// </summary>
        public NodeSetting CurrNodeSetting { get; set; }
        public DateTime OptDt { get; set; }
        public DateTime OutLocatorDt { get; set; }
        public int Number { get; set; }
        public int HadNumber { get; set; }
        public int IsOver { get; set; }
        public int IsOutLocator { get; set; }
        public int IsProOutLocator { get; set; }
        public string LineAreaNo { get; set; }
        public string MaterialNo { get; set; }
        public string MaterialBarNo { get; set; }
        public MaterialInfo MaterialInfo { get; set; }
        public int OffMaterialId { get; set; }
        /// <summary>
        /// Both lists start empty instead of null, so a cart built in code can take loads at once;
        /// GetCarRealList replaces both lists.
        /// </summary>
        public List<CarMaterial> LoadingMaterial { get; set; } = new List<CarMaterial>();
        public List<CarProduct> LoadingProduct { get; set; } = new List<CarProduct>();
    }

    public class CarMaterial
    {
        public int id { get; set; }
        public string carNo { get; set; }
        public string materialNo { get; set; }
        public string materialBarno { get; set; }
        /// <summary>
        /// DeleteCarMaterialByCarNo sets this flag instead of removing the row, and GetCarRealList
        /// skips flagged rows.
        /// </summary>
        public bool IsDeleted { get; set; }
    }

    public class CarProduct
    {
        public int id { get; set; }
        public string carNo { get; set; }
        public string productNo { get; set; }
        public string productNm { get; set; }
        public string CreateTime { get; set; }
        public bool IsDeleted { get; set; }
    }
}
