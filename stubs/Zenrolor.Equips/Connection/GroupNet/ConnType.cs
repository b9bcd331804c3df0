// Stand-in for the equipment framework's GroupNet connection settings: only the member that the
// FINS driver uses.
namespace Zenrolor.Equips.Connection.GroupNet
{
    /// <summary>
    /// The settings of a group of networked equipment.
    /// </summary>
    public class ConnType
    {
        /// <summary>
        /// Each equipment's name and IP, as "name:ip;name:ip".
        /// </summary>
        public string IPList { get; set; }
    }
}
