/*
 * Loads the settings from the file in the constructor, when the file exists, and writes the whole
 * file again after each change made through a setter or the known-instrument methods. Single
 * values live in the ViewModelBase store read by Get, so PropertyChanged tells listeners of
 * changes. The known instruments are a private list that is replaced whole on each change and then
 * announced.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// The plug-in's settings: the startup choice and the default, last and known instruments, kept in a plain
    /// file of "key=instrument id|name|address|user" lines.
    /// </summary>
    public class PhenomSettings : ViewModelBase
    {
        private readonly string filePath;
        private List<PhenomInstrument> knownPhenomInstruments = new List<PhenomInstrument>();

        public PhenomSettings(string filePath)
        {
            this.filePath = filePath;
            if (!File.Exists(filePath))
            {
                return;
            }

            foreach (var line in File.ReadAllLines(filePath))
            {
                // The key is the text before the first '=' and the value is all after it, so
                // "LastPhenomInstrument=A|B|C|" gives key LastPhenomInstrument and value "A|B|C|".
                var key = line.Substring(0, line.IndexOf('='));
                var value = line.Substring(key.Length + 1);
                var fields = value.Split('|');
                // Only a value of exactly four fields becomes an instrument, and an empty user
                // field becomes null. This is the reverse of Save, which writes a null user as
                // nothing; the StartOffline value gives null here.
                var instrument = fields.Length == 4 ? new PhenomInstrument(fields[0], fields[1], fields[2], fields[3] == "" ? null : fields[3]) : null;
                switch (key)
                {
                    case nameof(StartOffline):
                        // Set is called instead of the property setters, so loading does not save
                        // the file.
                        Set(bool.Parse(value), nameof(StartOffline));
                        break;
                    case nameof(DefaultPhenomInstrument):
                        Set(instrument, nameof(DefaultPhenomInstrument));
                        break;
                    case nameof(LastPhenomInstrument):
                        Set(instrument, nameof(LastPhenomInstrument));
                        break;
                    case nameof(KnownPhenomInstruments) when instrument != null:
                        knownPhenomInstruments.Add(instrument);
                        break;
                }
            }
        }

        public bool StartOffline
        {
            get => Get<bool>();
            set => SetAndSave(value);
        }

        public PhenomInstrument DefaultPhenomInstrument
        {
            get => Get<PhenomInstrument>();
            set => SetAndSave(value);
        }

        public PhenomInstrument LastPhenomInstrument
        {
            get => Get<PhenomInstrument>();
            set => SetAndSave(value);
        }

        public IEnumerable<PhenomInstrument> KnownPhenomInstruments => knownPhenomInstruments;

        /// <summary>
        /// Remembers the instrument with its user, in place of what was remembered of it.
        /// </summary>
        public void AddKnownPhenomInstrument(PhenomInstrument phenomInstrument)
        {
            // Any entry equal to it, that is with the same id and address whatever the user, is
            // dropped first, so the instrument ends up once, last in the list, with the new user.
            SetKnownPhenomInstruments(knownPhenomInstruments.Where(known => !known.Equals(phenomInstrument)).Append(phenomInstrument));
        }

        public void RemoveKnownPhenomInstrument(PhenomInstrument phenomInstrument)
        {
            SetKnownPhenomInstruments(knownPhenomInstruments.Where(known => !known.Equals(phenomInstrument)));
        }

        private void SetKnownPhenomInstruments(IEnumerable<PhenomInstrument> instruments)
        {
            knownPhenomInstruments = instruments.ToList();
            Save();
            OnPropertyChanged(nameof(KnownPhenomInstruments));
        }

        private void SetAndSave<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // PhenomInstrument.Equals ignores the user: a new user is stored by way of no instrument
            if (value is PhenomInstrument instrument && instrument.User != Get<PhenomInstrument>(propertyName)?.User)
            {
                // For example, with A stored for user null and A for user "u" now set: A equals
                // the stored value, so it is first reset to null and the next Set then sees a
                // change and saves.
                Set(default(T), propertyName);
            }
            if (Set(value, propertyName))
            {
                Save();
            }
        }

        private void Save()
        {
            var lines = new List<string> { $"{nameof(StartOffline)}={StartOffline}" };
            // StartOffline is always written; the default, last and then known instruments follow,
            // with any null one left out.
            lines.AddRange(new[] { (nameof(DefaultPhenomInstrument), DefaultPhenomInstrument), (nameof(LastPhenomInstrument), LastPhenomInstrument) }
                .Concat(KnownPhenomInstruments.Select(known => (nameof(KnownPhenomInstruments), known)))
                .Where(entry => entry.Item2 != null)
                .Select(entry => $"{entry.Item1}={entry.Item2.InstrumentId}|{entry.Item2.Name}|{entry.Item2.Address}|{entry.Item2.User}"));
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, lines);
        }
    }
}
