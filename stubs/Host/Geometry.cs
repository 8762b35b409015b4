// Stand-in for the host program's geometry module (Melmedex.Artemis.Geometry.*): views of parts, bodies, faces
// and edges over the engine stand-in's part manager, built from a geometry definition of box bodies.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Data;
using Melmedex.Artemis.Geometry.Data.Contracts.Parts;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.JIDL.Common.Interop.DSPartMgr;
using Melmedex.JIDL.Runtime.InteropServices;

namespace Melmedex.Artemis.Geometry.Data.Contracts.Data
{
    public enum GeometryReferenceType
    {
        Part,
        Body,
        Face,
        Edge,
    }

    /// <summary>A topology of a geometry: its type and id.</summary>
    public readonly record struct GeometryReference(GeometryReferenceType Type, ulong Id);
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Components
{
    /// <summary>A point or direction in space.</summary>
    public readonly record struct Vector3(double X, double Y, double Z)
    {
        /// <summary>Gets the length of the vector.</summary>
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    /// <summary>An axis-aligned box.</summary>
    public readonly record struct BoundingBox(Vector3 Min, Vector3 Max)
    {
        /// <summary>Gets the size of the box along each axis.</summary>
        public Vector3 Extents => Max - Min;
    }
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Interop
{
    /// <summary>Provides the pointer of a native mesh.</summary>
    public interface IProvideHydra
    {
        IntPtr HydraPointer { get; }
    }
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Parts
{
    /// <summary>A geometry as parts of box bodies, in one length unit.</summary>
    public class GeometryDefinition
    {
        public Guid Id { get; set; }

        public SIUnit LengthUnit { get; set; }

        public List<PartDefinition> Parts { get; set; } = new List<PartDefinition>();
    }

    /// <summary>A part of box bodies. Part and body ids share one id space.</summary>
    public class PartDefinition
    {
        public uint Id { get; set; }

        public List<BodyDefinition> Bodies { get; set; } = new List<BodyDefinition>();
    }

    /// <summary>An axis-aligned box body; a zero extent along one axis makes a sheet.</summary>
    public class BodyDefinition
    {
        public uint Id { get; set; }

        public double[] Min { get; set; }

        public double[] Max { get; set; }
    }
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Views
{
    /// <summary>A topology of a geometry.</summary>
    public interface ITopologyView
    {
        GeometryReference Reference { get; }

        /// <summary>A topology that belongs to a part.</summary>
        public interface WithPart : ITopologyView
        {
            IPartView Part { get; }
        }

        /// <summary>A topology that numbers its children.</summary>
        public interface WithRelativeChildren : ITopologyView
        {
            /// <summary>Gets the 1-based place of a child among this topology's children.</summary>
            int GetRelativeId(ITopologyView child);
        }
    }

    public interface IPartView : ITopologyView
    {
        IEnumerable<IBodyView> Bodies { get; }
    }

    public interface IBodyView : ITopologyView.WithPart
    {
        IEnumerable<IFaceView> Faces { get; }
    }

    public interface ISolidBodyView : IBodyView
    {
    }

    public interface IShellBodyView : IBodyView
    {
    }

    public interface IFaceView : ITopologyView.WithPart
    {
        IEnumerable<IBodyView> Bodies { get; }
    }

    public interface IEdgeView : ITopologyView.WithPart
    {
    }

    /// <summary>A geometry: its topologies, locations, units and part manager.</summary>
    public interface IGeometryView
    {
        Guid Id { get; }

        bool TryGetPartManagerPointer(out IntPtr partManagerPointer);

        IUnitSystem GetUnitSystem();

        ICollection<IBodyView> GetAllBodies();

        Location GetLocation(GeometryReference reference);

        /// <summary>Resolves a location to its topologies; false when any part of it is unknown.</summary>
        bool TryGetLocationView(Location location, out ISet<ITopologyView> views);

        /// <summary>Resolves a location and keeps the topologies that lie in the scope's bodies.</summary>
        ISet<ITopologyView> GetTopologyLocationView(Location location, ICollection<IBodyView> scope);
    }

    /// <summary>Helpers over sets of views.</summary>
    public static class TopologyViewExtensions
    {
        /// <summary>Gets the box around the given bodies.</summary>
        public static BoundingBox GetBoundingBox(this IEnumerable<IBodyView> bodies)
        {
            List<PmBody> boxes = bodies.Cast<Host.BodyView>().Select(b => b.Box).ToList();
            double Min(int axis) => boxes.Min(b => b.Min[axis]);
            double Max(int axis) => boxes.Max(b => b.Max[axis]);
            return new BoundingBox(new Vector3(Min(0), Min(1), Min(2)), new Vector3(Max(0), Max(1), Max(2)));
        }

        /// <summary>Turns views back into a location set.</summary>
        public static Location ToDto(this IEnumerable<ITopologyView> views)
        {
            return new LocationSet
            {
                Locations = views.Select(v => (Location)new TopologyReferenceLocation { ReferenceId = v.Reference.Id }).ToList(),
            };
        }
    }
}

namespace Melmedex.Artemis.Host
{
    /// <summary>A topology view of the stand-in geometry.</summary>
    public abstract class TopologyView : ITopologyView
    {
        protected TopologyView(GeometryReferenceType type, ulong id) => Reference = new GeometryReference(type, id);

        public GeometryReference Reference { get; }

        /// <summary>Gets the bodies this topology lies in.</summary>
        internal abstract IEnumerable<BodyView> OwningBodies { get; }
    }

    public class PartView : TopologyView, IPartView, ITopologyView.WithRelativeChildren
    {
        internal PartView(uint id) : base(GeometryReferenceType.Part, id)
        {
        }

        internal List<BodyView> BodyViews { get; } = new List<BodyView>();

        public IEnumerable<IBodyView> Bodies => BodyViews;

        internal override IEnumerable<BodyView> OwningBodies => BodyViews;

        /// <inheritdoc />
        public int GetRelativeId(ITopologyView child)
        {
            List<ulong> ids = BodyViews
                .SelectMany(b => new[] { b.Reference.Id }.Concat(b.FaceViews.Select(f => f.Reference.Id)).Concat(b.EdgeViews.Select(e => e.Reference.Id)))
                .OrderBy(id => id)
                .ToList();
            int index = ids.IndexOf(child.Reference.Id);
            return index >= 0 ? index + 1 : throw new ArgumentException($"{child.Reference.Id} is not a child of part {Reference.Id}");
        }
    }

    public class BodyView : TopologyView, IBodyView
    {
        internal BodyView(PartView part, PmBody box) : base(GeometryReferenceType.Body, box.Id)
        {
            Part = part;
            Box = box;
        }

        public IPartView Part { get; }

        internal PmBody Box { get; }

        internal List<FaceView> FaceViews { get; } = new List<FaceView>();

        internal List<EdgeView> EdgeViews { get; } = new List<EdgeView>();

        public IEnumerable<IFaceView> Faces => FaceViews;

        internal override IEnumerable<BodyView> OwningBodies => new[] { this };
    }

    public class SolidBodyView : BodyView, ISolidBodyView
    {
        internal SolidBodyView(PartView part, PmBody box) : base(part, box)
        {
        }
    }

    public class ShellBodyView : BodyView, IShellBodyView
    {
        internal ShellBodyView(PartView part, PmBody box) : base(part, box)
        {
        }
    }

    public class FaceView : TopologyView, IFaceView
    {
        private readonly BodyView _body;

        internal FaceView(BodyView body, uint id) : base(GeometryReferenceType.Face, id) => _body = body;

        public IPartView Part => _body.Part;

        public IEnumerable<IBodyView> Bodies => OwningBodies;

        internal override IEnumerable<BodyView> OwningBodies => new[] { _body };
    }

    public class EdgeView : TopologyView, IEdgeView
    {
        private readonly BodyView _body;

        internal EdgeView(BodyView body, uint id) : base(GeometryReferenceType.Edge, id) => _body = body;

        public IPartView Part => _body.Part;

        internal override IEnumerable<BodyView> OwningBodies => new[] { _body };
    }

    /// <summary>A geometry of box bodies held by a part manager of the engine stand-in.</summary>
    public class GeometryView : IGeometryView, IUnitSystem
    {
        private readonly IPmPartMgr _partManager = AnsCommonInterop.CreateComObject<PmPartMgr>();
        private readonly Dictionary<ulong, TopologyView> _views = new Dictionary<ulong, TopologyView>();
        private readonly SIUnit _lengthUnit;

        /// <summary>Builds the part manager and the views of a geometry definition.</summary>
        public GeometryView(GeometryDefinition definition)
        {
            Id = definition.Id;
            _lengthUnit = definition.LengthUnit ?? new SIUnit { Type = SIUnitType.Length };
            foreach (PartDefinition part in definition.Parts)
            {
                foreach (BodyDefinition body in part.Bodies)
                {
                    _partManager.AddBody(part.Id, body.Id, body.Min, body.Max);
                }
            }

            foreach (PmBody box in _partManager.Bodies)
            {
                var part = _views.GetValueOrDefault(box.PartId) as PartView ?? (PartView)Add(new PartView(box.PartId));
                BodyView body = box.IsSolid ? new SolidBodyView(part, box) : new ShellBodyView(part, box);
                part.BodyViews.Add((BodyView)Add(body));
                body.FaceViews.AddRange(box.FaceIds().Select(id => (FaceView)Add(new FaceView(body, id))));
                body.EdgeViews.AddRange(box.EdgeIds().Select(id => (EdgeView)Add(new EdgeView(body, id))));
            }
        }

        public Guid Id { get; }

        /// <inheritdoc />
        public bool TryGetPartManagerPointer(out IntPtr partManagerPointer)
        {
            partManagerPointer = _partManager.GetImplementationPointer<IPmPartMgr>();
            return true;
        }

        /// <inheritdoc />
        public IUnitSystem GetUnitSystem() => this;

        /// <inheritdoc />
        public SIUnit GetExpectedUnit(QuantityName quantity)
        {
            return quantity == QuantityName.Length ? _lengthUnit : new SIUnit { Type = SIUnitType.Angle };
        }

        /// <inheritdoc />
        public ICollection<IBodyView> GetAllBodies() => _views.Values.OfType<IBodyView>().ToList();

        /// <inheritdoc />
        public Location GetLocation(GeometryReference reference) => new TopologyReferenceLocation { ReferenceId = reference.Id };

        /// <inheritdoc />
        public bool TryGetLocationView(Location location, out ISet<ITopologyView> views)
        {
            views = new HashSet<ITopologyView>();
            return Collect(location, views);
        }

        /// <inheritdoc />
        public ISet<ITopologyView> GetTopologyLocationView(Location location, ICollection<IBodyView> scope)
        {
            if (!TryGetLocationView(location, out ISet<ITopologyView> views))
            {
                throw new ArgumentException($"The location does not resolve in geometry {Id}");
            }

            return views.Where(v => ((TopologyView)v).OwningBodies.Any(scope.Contains)).ToHashSet();
        }

        private TopologyView Add(TopologyView view)
        {
            if (_views.TryGetValue(view.Reference.Id, out TopologyView existing))
            {
                return existing.Reference == view.Reference ? existing : throw new ArgumentException($"Id {view.Reference.Id} is used twice in geometry {Id}");
            }

            _views.Add(view.Reference.Id, view);
            return view;
        }

        private bool Collect(Location location, ISet<ITopologyView> views)
        {
            switch (location)
            {
                case TopologyReferenceLocation reference when _views.TryGetValue(reference.ReferenceId, out TopologyView view):
                    views.Add(view);
                    return true;
                case LocationSet set:
                    return set.Locations.All(l => Collect(l, views));
                default:
                    return false;
            }
        }
    }

    /// <summary>The geometry module's store of geometries.</summary>
    public class GeometryStore : IStore<IGeometryView>
    {
        private readonly ConcurrentDictionary<Guid, IGeometryView> _geometries = new ConcurrentDictionary<Guid, IGeometryView>();

        public void Add(IGeometryView geometry) => _geometries[geometry.Id] = geometry;

        /// <inheritdoc />
        public bool Exists(Guid id) => _geometries.ContainsKey(id);

        /// <inheritdoc />
        public IGeometryView GetOrDefault(Guid id) => _geometries.GetValueOrDefault(id);
    }
}
