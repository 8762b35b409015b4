// Stand-in for the host program's value contracts (Melmedex.Artemis.*): collections, math, units, quantities
// and the simulation enums.
using System;
using System.Collections.Generic;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;

namespace Melmedex.Artemis.Common.Collections
{
    /// <summary>A read-only collection whose count may exceed the range of int.</summary>
    public interface ILargeReadOnlyCollection<out T> : IEnumerable<T>
    {
        ulong Count { get; }
    }
}

namespace Melmedex.Artemis.Common.Util
{
    /// <summary>Math helpers.</summary>
    public static class MathUtil
    {
        /// <summary>Converts degrees to radians.</summary>
        public static double DegToRad(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>Cuts a value to a number of decimal digits, towards zero.</summary>
        public static double Truncate(double value, int digits)
        {
            double scale = Math.Pow(10, digits);
            return Math.Truncate(value * scale) / scale;
        }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Enums
{
    public enum QuantityName
    {
        Length,
        Angle,
    }

    public enum SimulationType
    {
        Structural,
        Fluids,
        Density,
    }

    /// <summary>The five fidelity levels, 1 to 5.</summary>
    public enum SolutionFidelity
    {
        Local = 1,
        Coarse,
        Standard,
        High,
        Fine,
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Units
{
    public enum SIUnitType
    {
        Length,
        Angle,
        SpanAngle,
    }

    /// <summary>A unit: what it measures and its factor to the SI unit.</summary>
    public class SIUnit
    {
        public SIUnitType Type { get; set; }

        public double Factor { get; set; } = 1;
    }

    /// <summary>The units a geometry expects its quantities in.</summary>
    public interface IUnitSystem
    {
        SIUnit GetExpectedUnit(QuantityName quantity);
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values
{
    /// <summary>A value in a unit.</summary>
    public class Quantity
    {
        public double Value { get; set; }

        public SIUnit Unit { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Util
{
    /// <summary>Unit conversion by the units' SI factors.</summary>
    public static class UnitConversionUtil
    {
        /// <summary>Converts a quantity to another unit of the same kind.</summary>
        public static Quantity ConvertToUnit(Quantity quantity, SIUnit unit)
        {
            return new Quantity { Value = quantity.Value * quantity.Unit.Factor / unit.Factor, Unit = unit };
        }
    }
}
