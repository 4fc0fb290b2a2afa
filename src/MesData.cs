/*
 * Plain property bag of six strings (materialNo, ProdCode, BarCode, ProdDesc, Order, LineNo) and
 * one DateTime, receDt, with no behavior.
 */
using System;

namespace CentralControl.App_Code
{
    public class MesData
    {
        public string materialNo { get; set; }
        public string ProdCode { get; set; }
        public string BarCode { get; set; }
        public string ProdDesc { get; set; }
        public string Order { get; set; }
        public string LineNo { get; set; }
        public DateTime receDt { get; set; }
    }
}
