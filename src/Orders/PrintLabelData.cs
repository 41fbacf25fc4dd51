/*
 * Carries the site, station, order and product values for one order label. Every value is set once
 * in the constructor and is read-only to code outside this class.
 */
namespace SYNORA.Orders
{
    public class PrintLabelData
    {
        public string SiteName { get; private set; }
        public string DepartmentName { get; private set; }
        public string OperatorStationName { get; private set; }
        public string ImpMachineId { get; private set; }
        public string OrderNo { get; private set; }
        public string OrderOperation { get; private set; }
        /// <summary>
        /// ProductNo and ProductDescr have no setter at all, so even this class can assign them
        /// only in the constructor; the other properties keep private setters.
        /// </summary>
        public string ProductNo { get; }
        public string ProductDescr { get; }
        /// <summary>
        /// Nullable, so a label can be built without an estimate.
        /// </summary>
        public double? EstimatedAmount { get; private set; }

        public PrintLabelData(
            string siteName, string departmentName, string operatorStationName, string impMachineId, string orderNo, string orderOperation,
            string productNo, string productDescr, double? estimatedAmount)
        {
            SiteName = siteName;
            DepartmentName = departmentName;
            OperatorStationName = operatorStationName;
            ImpMachineId = impMachineId;
            OrderNo = orderNo;
            OrderOperation = orderOperation;
            ProductNo = productNo;
            ProductDescr = productDescr;
            EstimatedAmount = estimatedAmount;
        }
    }
}
