namespace BrilaTro.Services
{
    /// <summary>
    /// PayGo ECR Tercihlerinden okunan iletişim ayarları (LAN / COM).
    /// </summary>
    public sealed class PaygoCommConfig
    {
        /// <summary>0 = LAN (TCP), 1 = Seri (COM)</summary>
        public int CommType { get; set; }

        /// <summary>Seri mod: örn. COM3</summary>
        public string SerialPort { get; set; }

        /// <summary>LAN mod: sunucu IP</summary>
        public string ServerAddr { get; set; }

        /// <summary>LAN mod: port</summary>
        public int ServerPort { get; set; }

        /// <summary>
        /// Only the value 1 selects serial; 0 and any other value count as LAN, so ServerAddr and
        /// ServerPort apply.
        /// </summary>
        public bool IsSerial => CommType == 1;
    }
}
