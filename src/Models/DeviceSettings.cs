namespace MW_340.Models
{
    /// <summary>
    /// Reader settings as read by a %US request and written by a %DS command.
    /// </summary>
    public class DeviceSettings
    {
        public string DeviceId { get; set; } = string.Empty;
        public string NewDeviceId { get; set; } = string.Empty;
        public string MasterCard { get; set; } = string.Empty;
        public int RelayTime { get; set; }
        public int CardCount { get; set; }
        public char Mode { get; set; }
        public char Wiegand { get; set; }
    }
}
