namespace Mirorel.KC501.Studio.Core
{
    /// <summary>
    /// What the device tells in its handshake; versions are "major.minor" text.
    /// </summary>
    public class DeviceInfo
    {
        public byte Model { get; set; }
        public string DeviceID { get; set; }
        public string HardwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string FPGAVersion { get; set; }
        public int Seed { get; set; }
        public ExtraDeviceInfo ExtraInformation { get; set; }
    }

    /// <summary>
    /// The FPGA id as hex text and the encryption chip's firmware version.
    /// </summary>
    public class ExtraDeviceInfo
    {
        public string FPGAID { get; set; }
        public string EDogICFirewareVersion { get; set; }
    }
}
