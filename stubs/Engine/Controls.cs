// Stand-in for the native meshing engine's collections and mesh controls (Melmedex.JIDL.Common.Interop.*).
// Controls keep what is written to them; the stand-in mesher does not apply them.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.JIDL.Common.Interop.DSObjectTypes;
using Melmedex.JIDL.Common.Interop.idlDSLibrary.IDLDSLIBRARYLib;
using Melmedex.JIDL.Runtime.InteropServices;
using Melmedex.JIDL.Runtime.InteropServices.Generation;
using Melmedex.JIDL.Runtime.InteropServices.Generation.Base;
using Melmedex.JIDL.Runtime.InteropServices.Native.Marshalling;

namespace Melmedex.JIDL.Common.Interop.AnsCoreObjects
{
    /// <summary>A 1-based collection of unsigned ids.</summary>
    public interface IAnsUINTColl : IDispatch
    {
        /// <summary>Gets the number of ids.</summary>
        uint Count { get; }

        /// <summary>Gets the id at a 1-based index.</summary>
        uint this[uint index] { get; }

        /// <summary>Appends an id.</summary>
        void Add(uint id);
    }
}

namespace Melmedex.JIDL.Common.Interop.AnsCoreObjects.ANSCOREOBJECTSLib
{
    /// <summary>A 1-based collection of unsigned ids.</summary>
    public class AnsUINTColl : ComEntity, IAnsUINTColl
    {
        private readonly List<uint> _items = new List<uint>();

        /// <inheritdoc />
        public uint Count => (uint)_items.Count;

        /// <inheritdoc />
        public uint this[uint index] => _items[(int)index - 1];

        /// <inheritdoc />
        public void Add(uint id)
        {
            _items.Add(id);
        }
    }
}

namespace Melmedex.JIDL.Common.Interop.AnsStdObjects
{
    /// <summary>Mesh algorithms and their face-count keys.</summary>
    public enum _eMeshAlgorithm
    {
        Algorithm_ExteriorMesh = 1,
        Algorithm_ExteriorMeshWithBeams = 2,
        Algorithm_VolumeMesh = 3,
        Algorithm_VolumeMeshWithBeams = 4,
        Algorithm_CondenseId = 10,
        MA_METRICS = 20,
    }

    /// <summary>A 1-based collection of unsigned numbers.</summary>
    public interface ILongs : IDispatch
    {
        /// <summary>Gets the number of items.</summary>
        int Count { get; }

        /// <summary>Gets the item at a 1-based index.</summary>
        uint this[int index] { get; }

        /// <summary>Appends an item.</summary>
        void Add(uint value);

        /// <summary>Empties the collection behind the pointer.</summary>
        void Clear(IntPtr collection);
    }

    /// <summary>A 1-based collection of reals.</summary>
    public interface IFloats : IDispatch
    {
        /// <summary>Gets the number of items.</summary>
        int Count { get; }

        /// <summary>Gets the item at a 1-based index.</summary>
        double this[int index] { get; }
    }

    /// <summary>One mesh control: a type, a subtype, fields by index, references and topology pairs.</summary>
    public interface IAnsMeshControl : IDispatch
    {
        void SetType(DSMeshControls type);

        void SetSubType(int subType);

        void SetDataI4(int field, int value);

        void SetDataR8(int field, double value);

        /// <summary>Gets the collection in a field, made empty on first read.</summary>
        IDispatch GetDataDISP(int field);

        void SetDataDISP(int field, IDispatch value);

        /// <summary>Gets one more than the highest field index written.</summary>
        int GetDataLength();

        Variant GetData(int field);

        void AddReference(DSRefData reference);

        void AddTopology(uint partId, uint relativeId);
    }

    /// <summary>A 1-based collection of mesh controls.</summary>
    public interface IAnsMeshControlColl : IDispatch
    {
        int Count { get; }

        IAnsMeshControl this[int index] { get; }

        /// <summary>Appends a new empty control and returns it.</summary>
        IAnsMeshControl CreateNewControl();
    }

    /// <summary>A 1-based collection of unsigned numbers.</summary>
    public class Longs : ComEntity, ILongs
    {
        private readonly List<uint> _items = new List<uint>();

        /// <inheritdoc />
        public int Count => _items.Count;

        /// <inheritdoc />
        public uint this[int index] => _items[index - 1];

        /// <inheritdoc />
        public void Add(uint value)
        {
            _items.Add(value);
        }

        /// <inheritdoc />
        public void Clear(IntPtr collection)
        {
            AnsCommonInterop.GetComObject<Longs>(collection)._items.Clear();
        }
    }

    /// <summary>A mesh control that keeps every field written to it.</summary>
    public class AnsMeshControl : ComEntity, IAnsMeshControl
    {
        private readonly Dictionary<int, Variant> _fields = new Dictionary<int, Variant>();

        /// <summary>Gets the control type.</summary>
        public DSMeshControls ControlType { get; private set; }

        /// <summary>Gets the control subtype.</summary>
        public int SubType { get; private set; }

        /// <summary>Gets the references added.</summary>
        public List<DSRefData> References { get; } = new List<DSRefData>();

        /// <summary>Gets the (part id, relative id) pairs added.</summary>
        public List<(uint PartId, uint RelativeId)> Topologies { get; } = new List<(uint, uint)>();

        /// <inheritdoc />
        public void SetType(DSMeshControls type) => ControlType = type;

        /// <inheritdoc />
        public void SetSubType(int subType) => SubType = subType;

        /// <inheritdoc />
        public void SetDataI4(int field, int value) => _fields[field] = new Variant(VariantType.Int32, value);

        /// <inheritdoc />
        public void SetDataR8(int field, double value) => _fields[field] = new Variant(VariantType.Double, value);

        /// <inheritdoc />
        public IDispatch GetDataDISP(int field)
        {
            if (!_fields.TryGetValue(field, out Variant value) || value.DataType != VariantType.InterfacePointer)
            {
                SetDataDISP(field, new Longs());
                value = _fields[field];
            }

            return AnsCommonInterop.GetComObject<IDispatch>(value.DataPTR);
        }

        /// <inheritdoc />
        public void SetDataDISP(int field, IDispatch value) => _fields[field] = new Variant(value.GetImplementationPointer<IDispatch>());

        /// <inheritdoc />
        public int GetDataLength() => _fields.Count == 0 ? 0 : _fields.Keys.Max() + 1;

        /// <inheritdoc />
        public Variant GetData(int field) => _fields.TryGetValue(field, out Variant value) ? value : default;

        /// <inheritdoc />
        public void AddReference(DSRefData reference) => References.Add(reference);

        /// <inheritdoc />
        public void AddTopology(uint partId, uint relativeId) => Topologies.Add((partId, relativeId));
    }
}

namespace Melmedex.JIDL.Common.Interop.AnsStdObjects.ANSSTDOBJECTSLib
{
    /// <summary>A 1-based collection of mesh controls.</summary>
    public class AnsMeshControlColl : ComEntity, IAnsMeshControlColl
    {
        private readonly List<IAnsMeshControl> _controls = new List<IAnsMeshControl>();

        /// <inheritdoc />
        public int Count => _controls.Count;

        /// <inheritdoc />
        public IAnsMeshControl this[int index] => _controls[index - 1];

        /// <inheritdoc />
        public IAnsMeshControl CreateNewControl()
        {
            var control = new AnsMeshControl();
            _controls.Add(control);
            return control;
        }
    }
}

namespace Melmedex.JIDL.Common.Interop.DSObjectTypes
{
    /// <summary>Mesh control types.</summary>
    public enum DSMeshControls
    {
        ControlType_None = 0,
        ControlType_Quality = 1,
        DS_BOUNDARYLAYERCTRL = 2,
        DS_CONTROLTYPE_REFINE = 3,
        DS_CONTROLTYPE_REFINE2 = 4,
    }

    /// <summary>Fields of the quality control.</summary>
    public enum _DSMCQualityAttributes
    {
        DSMCQA_CheckLocation = 0,
    }

    /// <summary>Fields of the boundary-layer control; index 2 (the layer count) has no member.</summary>
    public enum DSMeshBoundaryLayerControlStructure
    {
        DSMeshBoundaryLayerCtrl_LayerDefine = 0,
        DSMeshBoundaryLayerCtrl_LayerDefinitionMethod = 1,
        DSMeshBoundaryLayerCtrl_GrowthRate = 3,
        DSMeshBoundaryLayerCtrl_TotalHeight = 4,
        DSMeshBoundaryLayerCtrl_FirstLayerHeight = 5,
        DSMeshBoundaryLayerCtrl_MaximumLayers = 6,
        DSMeshBoundaryLayerCtrl_TransitionRatio = 7,
        DSMeshBoundaryLayerCtrl_FirstAspectRatio = 8,
        DSMeshBoundaryLayerCtrl_LastAspectRatio = 9,
        DSMeshBoundaryLayerCtrl_BoundaryLayerSource = 10,
    }

    /// <summary>Fields of the refine control.</summary>
    public enum DSMeshRefineControlStructure
    {
        DSMeshRefineType = 0,
        DSMeshRefineLevel = 1,
        DSMeshRefineLevelSize = 2,
    }

    /// <summary>Refinement kinds.</summary>
    public enum DSMeshRefineType
    {
        DS_TETREFINEMENT = 0,
        DS_AUTOMATIC_REFINEMENT = 1,
    }

    /// <summary>Refinement levels.</summary>
    public enum DSMeshRefineLevel
    {
        DS_FULLREFINE = 1,
    }

    /// <summary>Subtypes of the refine2 control.</summary>
    public enum DSMeshRefine2Type
    {
        DSRefine2Edges = 0,
        DSRefine2Elements = 1,
    }

    /// <summary>Fields of the refine2 control.</summary>
    public enum DSMeshRefine2FieldStructure
    {
        DSRefine2Edge_ElementSize = 0,
        DSRefine2Edge_Method = 1,
        DSRefine2SizeMethod = 2,
        DSRefine2EdgeAdvanced_SizeMethod = 3,
        DSRefine2EdgeAdvanced_GrowthRate = 4,
        DSRefine2Elements_ElementSize = 5,
        DSRefine2ElementsAdvanced_FunctionMethod = 6,
        DSRefine2ElementsAdvanced_CurvatureNormalAngle = 7,
        DSRefine2ElementsAdvanced_ProximityMin = 8,
        DSRefine2ElementsAdvanced_ProximityNumberElementsInGap = 9,
        DSRefine2ElementsAdvanced_ProximitySourceMethod = 10,
        DSRefine2ElementsAdvanced_GrowthRate = 11,
        DSRefine2LocalSizingMethod = 12,
    }

    /// <summary>Edge sizing methods of the refine2 control.</summary>
    public enum DSMeshRefine2EdgeAdvanced_SizeMethod
    {
        DS_MESH_REFINE2_EDGE_ADVANCED_REFINEMENTCOUNT = 2,
    }
}

namespace Melmedex.JIDL.Common.Interop.idlDSLibrary.IDLDSLIBRARYLib
{
    /// <summary>Kinds of reference a control holds.</summary>
    public enum DSRefType
    {
        DS_REF_BODY = 1,
    }

    /// <summary>A reference held by a control.</summary>
    public struct DSRefData
    {
        public uint m_id;
        public DSRefType m_type;
    }
}
