// Stand-in for the MAPS host's common library: its one service registry, numeric helpers and limits.
using System;
using System.Collections.Concurrent;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;

namespace Maps.Common.Services
{
    /// <summary>The host's service registry; plug-in classes read it directly.</summary>
    public static class MapsServices
    {
        private static readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();

        public static T GetService<T>() => services.TryGetValue(typeof(T), out var service) ? (T)service : default;

        public static void Register<T>(T service) => services[typeof(T)] = service;

        public static void Clear() => services.Clear();
    }
}

namespace Maps.Common
{
    /// <summary>The IServiceLocator the host hands to plug-ins: it answers from <see cref="MapsServices" />.</summary>
    public class ServiceLocator : IServiceLocator
    {
        public T GetService<T>() => MapsServices.GetService<T>();
    }
}

namespace Maps.Common.Types
{
    public class Limits<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
    }

    public static class Decimal
    {
        public const double Delta = 1e-9;

        public static bool DoubleEqualsWithDelta(double a, double b) => Math.Abs(a - b) <= Delta * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

        public static bool DoubleEqualsWithDelta(double? a, double? b) =>
            a.HasValue && b.HasValue ? DoubleEqualsWithDelta(a.Value, b.Value) : a.HasValue == b.HasValue;
    }
}

namespace Maps.Common.Extensions
{
    using Maps.Common.Types;

    public static class LimitsExtensions
    {
        public static bool ValueIsInLimits(this double value, Limits<double> limits) =>
            limits != null && value >= limits.Min && value <= limits.Max;

        public static bool ValueIsInLimits(this Limits<double> limits, double value) => value.ValueIsInLimits(limits);
    }
}
