namespace CommonFunc
{
    public static class Common
    {
        /// <summary>
        /// The cart number as a string from a PLC read; null when the read was null.
        /// </summary>
        public static string getCarNoByPlcPoint(object plcvalue)
        {
            return plcvalue == null ? null : plcvalue.ToString();
        }
    }
}
