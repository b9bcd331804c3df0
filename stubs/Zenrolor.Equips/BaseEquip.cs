// Stand-in for the equipment framework's BaseEquip (namespace Zenrolor.Equips), which loads the
// drivers and is not part of this project: only the members that the drivers use.
namespace Zenrolor.Equips
{
    /// <summary>
    /// The base of every equipment driver that the framework loads.
    /// </summary>
    public abstract class BaseEquip
    {
        /// <summary>
        /// The equipment's name, as the framework's configuration gives it.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// True while the last job on the equipment succeeded.
        /// </summary>
        public bool State { get; set; }

        /// <summary>
        /// The equipment's main settings, which carry its connection settings.
        /// </summary>
        public EquipMain Main { get; set; }

        /// <summary>
        /// Opens the connection to the equipment.
        /// </summary>
        public abstract bool Open();

        /// <summary>
        /// Reads len words from the block, starting at start.
        /// </summary>
        public abstract bool Read(string block, int start, int len, out object[] buff);

        /// <summary>
        /// Writes the words in buff to the block, starting at start.
        /// </summary>
        public abstract bool Write(int block, int start, object[] buff);

        /// <summary>
        /// Closes the connection to the equipment.
        /// </summary>
        public abstract void Close();
    }
}
