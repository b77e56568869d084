using System;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// A Phenom instrument on the network, with the user that connects to it.
    /// </summary>
    public class PhenomInstrument : IEquatable<PhenomInstrument>
    {
        public PhenomInstrument(string instrumentId, string name, string address, string user)
        {
            InstrumentId = instrumentId;
            Name = name;
            Address = address;
            User = user;
        }

        public string InstrumentId { get; }

        public string Name { get; }

        public string Address { get; }

        public string User { get; }

        public override string ToString()
        {
            return Name;
        }

        #region Equals

        /// <summary>
        /// The same instrument, whoever connects to it.
        /// </summary>
        public bool Equals(PhenomInstrument other)
        {
            return other != null && InstrumentId == other.InstrumentId && Address == other.Address;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PhenomInstrument);
        }

        public override int GetHashCode()
        {
            return (InstrumentId ?? "").GetHashCode();
        }

        #endregion //Equals
    }
}
