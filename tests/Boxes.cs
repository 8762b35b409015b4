/*
 * Builds a small test geometry in millimetres and helpers that turn topology ids into locations,
 * views and quantities for the handler tests. Geometry makes a fresh GeometryView with a new id on
 * each call. At wraps ids into a LocationSet of topology references, and View and Bodies resolve
 * such a location back through a geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Parts;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Host;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;

namespace Hydra.Tests
{
    /// <summary>
    /// A geometry in millimetres: part 10 with the solid bodies 1 (2 x 1 x 1) and 2 (1 x 1 x 0.25), part 20 with
    /// the line body 3.
    /// </summary>
    internal static class Boxes
    {
        /// <summary>
        /// A factor of 0.001 takes millimetres to metres, and conversion divides by the target
        /// factor, so 0.002 in a unit of factor 1 becomes 0.002 / 0.001 = 2 here.
        /// </summary>
        public static readonly SIUnit Millimetre = new SIUnit { Type = SIUnitType.Length, Factor = 0.001 };

        public static GeometryView Geometry() => new GeometryView(new GeometryDefinition
        {
            Id = Guid.NewGuid(),
            LengthUnit = Millimetre,
            Parts = new List<PartDefinition>
            {
                new PartDefinition { Id = 10, Bodies = { Body(1, 0, 0, 0, 2, 1, 1), Body(2, 2, 0, 0, 3, 1, 0.25) } },
                new PartDefinition { Id = 20, Bodies = { Body(3, 0, 2, 0, 1, 2, 0) } },
            },
        });

        public static List<IBodyView> Bodies(IGeometryView geometry, params ulong[] ids) => ids.Select(id => (IBodyView)View(geometry, id)).ToList();

        /// <summary>
        /// Single needs the id to resolve to exactly one topology view and throws otherwise.
        /// </summary>
        public static ITopologyView View(IGeometryView geometry, ulong id)
        {
            geometry.TryGetLocationView(At(id), out ISet<ITopologyView> views);
            return views.Single();
        }

        public static Location At(params ulong[] ids) => new LocationSet
        {
            Locations = ids.Select(id => (Location)new TopologyReferenceLocation { ReferenceId = id }).ToList(),
        };

        public static Quantity Mm(double value) => new Quantity { Value = value, Unit = Millimetre };

        /// <summary>
        /// Min and max are opposite corners, so body 3, from (0, 2, 0) to (1, 2, 0), spans 1 in x
        /// and nothing in y or z.
        /// </summary>
        private static BodyDefinition Body(uint id, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            return new BodyDefinition { Id = id, Min = new[] { x0, y0, z0 }, Max = new[] { x1, y1, z1 } };
        }
    }
}
