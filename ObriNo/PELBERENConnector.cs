using System.IO.Ports;

namespace PELBERENDeviceConnector
{
    public class PELBERENConnector
    {
        /// <summary>
        /// Lists the names of the serial ports on this machine.
        /// </summary>
        public static string[] GetPorts()
        {
            return SerialPort.GetPortNames();
        }
    }
}
