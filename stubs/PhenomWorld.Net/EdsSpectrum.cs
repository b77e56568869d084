// Stand-in for the Phenom instrument API (PhenomWorld.Net): an EDS spectrum and its element quantification.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PhenomWorld.Net
{
    public class EdsSpectrum
    {
        /// <summary>eV per channel.</summary>
        public const double ChannelWidth = 10;

        public const int ChannelCount = 2048;

        /// <summary>The energy of each element's main X-ray line, in eV.</summary>
        public static readonly IReadOnlyDictionary<string, double> LineEnergies = new Dictionary<string, double>
        {
            ["C"] = 277, ["O"] = 525, ["Na"] = 1041, ["Mg"] = 1254, ["Al"] = 1487, ["Si"] = 1740, ["S"] = 2307,
            ["K"] = 3313, ["Ca"] = 3691, ["Ti"] = 4511, ["Fe"] = 6404, ["Cu"] = 8048,
        };

        private const double LineWidth = 60;

        public EdsSpectrum(IReadOnlyList<double> counts) => Counts = counts;

        public IReadOnlyList<double> Counts { get; }

        /// <summary>The net counts of each element's line: the counts around it less the background beside it.</summary>
        public IReadOnlyDictionary<string, double> Quantify(IEnumerable<string> elements) => elements.ToDictionary(element => element, element =>
        {
            var line = LineEnergies.TryGetValue(element, out var energy) ? (int)(energy / ChannelWidth) : throw new PhenomException($"Unknown element {element}");
            var half = (int)(2 * LineWidth / ChannelWidth);
            double Sum(int from) => Enumerable.Range(from, half).Sum(channel => Counts[Math.Max(0, Math.Min(ChannelCount - 1, channel))]);
            return Sum(line - half) + Sum(line) - Sum(line - 2 * half) - Sum(line + half);
        });

        /// <summary>The spectrum of a mix of elements at a beam energy: a continuum and a peak at each element's line.</summary>
        internal static EdsSpectrum Emit(IReadOnlyDictionary<string, double> composition, double highVoltage, double scale) =>
            new EdsSpectrum(Enumerable.Range(0, ChannelCount).Select(channel =>
            {
                var energy = (channel + 0.5) * ChannelWidth;
                var continuum = energy < highVoltage ? 0.05 * (highVoltage - energy) / Math.Max(energy, 200) : 0;
                var peaks = composition.Where(element => LineEnergies[element.Key] < highVoltage)
                    .Sum(element => element.Value * Math.Exp(-Math.Pow((energy - LineEnergies[element.Key]) / LineWidth, 2) / 2));
                return scale * (continuum + peaks);
            }).ToList());
    }
}
