// Stand-in for the native meshing engine's part manager (Melmedex.JIDL.Common.Interop.DSPartMgr): the
// geometry kernel's list of parts holding axis-aligned box bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.JIDL.Runtime.InteropServices.Generation;
using Melmedex.JIDL.Runtime.InteropServices.Generation.Base;

namespace Melmedex.JIDL.Common.Interop.DSPartMgr
{
    /// <summary>An axis-aligned box body of a part.</summary>
    public class PmBody
    {
        /// <summary>Initializes a body.</summary>
        public PmBody(uint id, uint partId, double[] min, double[] max)
        {
            Id = id;
            PartId = partId;
            Min = min;
            Max = max;
        }

        public uint Id { get; }

        public uint PartId { get; }

        public double[] Min { get; }

        public double[] Max { get; }

        /// <summary>Gets the extent along an axis (0 X, 1 Y, 2 Z).</summary>
        public double Extent(int axis) => Max[axis] - Min[axis];

        /// <summary>Gets whether the body has a non-zero extent along every axis.</summary>
        public bool IsSolid => Enumerable.Range(0, 3).All(a => Extent(a) > 0);

        /// <summary>
        /// Gets the face ids: 100*id+1..6 for -X, +X, -Y, +Y, -Z, +Z. A face exists where the box spans both
        /// other axes; of the two faces across a zero extent, only the lower one.
        /// </summary>
        public IEnumerable<uint> FaceIds()
        {
            for (int k = 0; k < 6; k++)
            {
                int axis = k / 2;
                bool spansOthers = Enumerable.Range(0, 3).Where(a => a != axis).All(a => Extent(a) > 0);
                if (spansOthers && (Extent(axis) > 0 || k % 2 == 0))
                {
                    yield return 100 * Id + (uint)k + 1;
                }
            }
        }

        /// <summary>
        /// Gets the edge ids: 100*id+11..22, four edges along X, then Y, then Z, each four ordered by the
        /// lower and upper sides of the other two axes. Across a zero extent only the lower side exists.
        /// </summary>
        public IEnumerable<uint> EdgeIds()
        {
            for (int e = 0; e < 12; e++)
            {
                (int axis, int first, int firstSide, int second, int secondSide) = EdgeAxes(e);
                if (Extent(axis) > 0 && (Extent(first) > 0 || firstSide == 0) && (Extent(second) > 0 || secondSide == 0))
                {
                    yield return 100 * Id + (uint)e + 11;
                }
            }
        }

        /// <summary>Gets the axis of edge number 0..11 and the sides of the other two axes it lies on.</summary>
        public static (int Axis, int First, int FirstSide, int Second, int SecondSide) EdgeAxes(int edge)
        {
            int axis = edge / 4;
            int first = axis == 0 ? 1 : 0;
            int second = axis == 2 ? 1 : 2;
            return (axis, first, edge % 4 & 1, second, edge % 4 >> 1);
        }
    }

    /// <summary>The geometry kernel's part list.</summary>
    public interface IPmPartMgr : IDispatch
    {
        /// <summary>Gets the bodies of every part, in id order.</summary>
        IReadOnlyList<PmBody> Bodies { get; }

        /// <summary>Adds a box body to a part.</summary>
        void AddBody(uint partId, uint bodyId, double[] min, double[] max);

        /// <summary>Gets a body by id, or null.</summary>
        PmBody GetBody(uint bodyId);
    }

    /// <summary>The geometry kernel's part list.</summary>
    public class PmPartMgr : ComEntity, IPmPartMgr
    {
        private readonly List<PmBody> _bodies = new List<PmBody>();

        /// <inheritdoc />
        public IReadOnlyList<PmBody> Bodies => _bodies;

        /// <inheritdoc />
        public void AddBody(uint partId, uint bodyId, double[] min, double[] max)
        {
            if (min.Length != 3 || max.Length != 3 || Enumerable.Range(0, 3).Any(a => max[a] < min[a]))
            {
                throw new ArgumentException($"Body {bodyId} needs a box min and max of three coordinates each, with max >= min");
            }

            _bodies.Add(new PmBody(bodyId, partId, min, max));
            _bodies.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        /// <inheritdoc />
        public PmBody GetBody(uint bodyId) => _bodies.FirstOrDefault(b => b.Id == bodyId);
    }
}
