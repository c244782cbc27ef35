/*
 * Carries one device event or reply to event handlers: its event and response codes, sequence
 * number, payload object, text and time-zone values.
 */
using DataMan.Enumerations;

namespace DataMan.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public EventCode EventCode { get; set; }
        public ResponseCode ResponseCode { get; set; }
        public object Data { get; set; }
        public string Description { get; set; }
        public ushort Seq { get; set; }
        public int Timezone { get; set; }
        public byte Daylight { get; set; }
    }
}
