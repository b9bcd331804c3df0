// Stand-in for the equipment framework's type behind BaseEquip.Main (namespace Zenrolor.Equips):
// only the member that the drivers use.
namespace Zenrolor.Equips
{
    /// <summary>
    /// The main settings of one equipment.
    /// </summary>
    public class EquipMain
    {
        /// <summary>
        /// The connection settings; each driver casts them to its own ConnType.
        /// </summary>
        public object ConnType { get; set; }
    }
}
