namespace SmartHostApp
{
    /// <summary>
    /// What UsbComm.testSmartSensor and openSmartSensor found of the device, and the status text
    /// of the last open.
    /// </summary>
    public class DeviceInfo
    {
        public string sensorDetected = "";
        public string vender = "";
        public string product = "";
        public string serial = "";
        public string status = "";
    }
}
