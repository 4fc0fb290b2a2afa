using CentralControl.App_Code;

namespace CentralControl
{
    public class Program
    {
        /// <summary>
        /// Starts the central control; the station threads keep the process running.
        /// </summary>
        public static void Main(string[] args)
        {
            MainCentralControl control = new MainCentralControl();
            control.SystemInit();
        }
    }
}
