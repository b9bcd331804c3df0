// Stand-in for the equipment framework's serial (COM) connection settings: only the members that
// the HostLink driver uses.
namespace Zenrolor.Equips.Connection.COM
{
    /// <summary>
    /// The settings of a serial port connection.
    /// </summary>
    public class ConnType
    {
        public string StationNum { get; set; }

        public string PortName { get; set; }

        public int BaudRate { get; set; }

        /// <summary>
        /// None, Odd, Even, Mark or Space.
        /// </summary>
        public string Parity { get; set; }

        public int DataBits { get; set; }

        /// <summary>
        /// None, 1, 1.5 or 2.
        /// </summary>
        public string StopBits { get; set; }

        public int BuffSize { get; set; }
    }
}
