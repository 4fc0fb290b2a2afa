/*
 * One orderplan row as getOrderPlanList reads it, in id order, with snake-free property names
 * mapped from the lower-case columns.
 */
using System;

namespace CentralControl.BaseData
{
    public class Orderplan
    {
        public int id { get; set; }
        public string orderId { get; set; }
        public string orderNo { get; set; }
        public string timeOrderNo { get; set; }
        public string productCode { get; set; }
        public string productDesc { get; set; }
        public string factoryNo { get; set; }
        public string matCode { get; set; }
        public string matDesc { get; set; }
        public int amount { get; set; }
        public string line { get; set; }
        /// <summary>
        /// The four dates are nullable and stay null for NULL columns, whereas a NULL in any int
        /// column other than id is read as 0.
        /// </summary>
        public DateTime? orderStartDate { get; set; }
        public DateTime? orderEndDate { get; set; }
        public int planType { get; set; }
        public int PlanOrder { get; set; }
        public int planState { get; set; }
        public DateTime? planStartTime { get; set; }
        public int upAmount { get; set; }
        public int downAmount { get; set; }
    }
}
