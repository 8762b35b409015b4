// Stand-in for the native meshing engine's selective meshing driver (Melmedex.JIDL.Common.Interop.AnsMeshingDriver):
// it keeps every setting it is given and meshes each box body with a regular grid. Local controls are kept in
// their collection but not applied.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Melmedex.JIDL.Common.Interop.AnsCoreObjects;
using Melmedex.JIDL.Common.Interop.AnsCoreObjects.ANSCOREOBJECTSLib;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;
using Melmedex.JIDL.Common.Interop.DSPartMgr;
using Melmedex.JIDL.Common.Interop.HydraMesh;
using Melmedex.JIDL.Common.Interop.HydraMesh.HydraMeshLib;
using Melmedex.JIDL.Runtime.InteropServices.Generation;

namespace Melmedex.JIDL.Common.Interop.AnsMeshingDriver
{
    public enum _LogLevelOption
    {
        MeshingDriverLogLevel_None = 0,
        MeshingDriverLogLevel_Excessive = 3,
    }

    public enum _LogModeOption
    {
        MeshingDriverLogMode_Local = 0,
    }

    public enum _MeshingBehaviour
    {
        MeshingBehaviour_DoesNotDoAnything = 0,
    }

    public enum _MeshingPhase
    {
        MeshingPhase_TopologyDriving = 0,
    }

    public enum _MeshingProcessState
    {
        MeshingProcessState_NotStarted = 0,
        MeshingProcessState_Succeeded = 1,
        MeshingProcessState_Failed = 2,
    }

    public enum _SizeFunctionOption
    {
        SizeFunction_Off = 0,
    }

    public enum _DefaultMZSweepOption
    {
        DefaultMZSweep_BasedOnTypeSF = 0,
    }

    public enum _ProximitySourceOption
    {
        ProximitySource_Faces = 0,
        ProximitySource_FacesAndEdges = 1,
        ProximitySource_Solids = 2,
    }

    public enum UpdateStateType
    {
        UpdateState_NeedsMeshed = 0,
    }

    /// <summary>Identifies the configuration and mesh a meshing state belongs to.</summary>
    public struct _MeshingContext
    {
        public uint _ConfigId;
        public uint _MeshId;
    }

    /// <summary>Reference ids of a message, in unmanaged memory.</summary>
    public struct _RefIdList
    {
        public IntPtr Pointer;
    }

    /// <summary>A message of a meshing run.</summary>
    public struct MeshingMessageInfo
    {
        public string _MessageId;
        public string _MessageSeverity;
        public uint _NumRefIds;
        public _RefIdList _RefIdList;
    }

    /// <summary>The per-body input of the topology driver.</summary>
    public struct TopologyDriverInput
    {
        public uint _RefId;
        public _MeshingPhase _Phase;
        public _MeshingBehaviour _Behaviour;
        public double _MergeTolerance;
        public IAnsUINTColl _ProtectedTopos;
        public int _KeepMidSideNodes;
        public int _MeshingPriority;
        public int _UsePartBasedSF;
        public _SizeFunctionOption _AdvSizeFunctionOpt;
        public double _MaxSizeSF;
        public double _ProximityMinSizeSF;
        public int _NumCellsAcrossGapSF;
        public double _SpanningAngleSF;
        public double _TransitionSF;
        public double _TransitionRatioSF;
        public int _ProximitySourcesSF;
        public double _ElementSize;
        public double _Relevance;
    }

    public interface IMeshingProgress
    {
        bool IsMeshingInterrupted();

        string GetMeshingProgressInfo(out double heartBeatTimeInSeconds);
    }

    public interface IMeshingState
    {
        void ClearMessageInfo();

        void SetNeedsMeshed(ulong referenceId);

        void SetActive(ulong referenceId, bool active);

        _MeshingProcessState GetConfigurationState();

        uint GetNumberofMessageInfo();

        /// <summary>Gets a message by 1-based index.</summary>
        MeshingMessageInfo GetMessageInfoByIndex(uint index);
    }

    public interface IMeshingStateEngine
    {
        IPmPartMgr PmPartMgr { get; set; }

        void InitializeMeshingState(_MeshingContext context);

        void SetReferenceToNeedsMeshed(ulong referenceId);

        IMeshingState GetMeshingState(_MeshingContext context);
    }

    public interface ISelectiveMeshingDriver
    {
        int MeshingDriverMode { get; set; }
        IAssemblyMesh AssemblyMesh { get; set; }
        _MeshingContext MeshingContext { get; set; }
        IMeshingState MeshingState { get; set; }
        IMeshingProgress MeshingProgress { get; set; }
        IAnsMeshControlColl MeshingControls { get; set; }
        string ProjectDirectory { get; set; }
        string ProjectName { get; set; }
        _DefaultMZSweepOption DefaultMultiZoneSweep { get; set; }
        double FullAssemblyDiagonal { get; set; }
        double ActiveAssemblyDiagonal { get; set; }
        double MaxSizeSF { get; set; }
        double TransitionSF { get; set; }
        uint NumCellGapSF { get; set; }
        int ProximitySourceType { get; set; }
        int SmoothingOption { get; set; }
        uint AdvancedSizeFunction { get; set; }
        double ElementSize { get; set; }
        double SpanningAngleSF { get; set; }
        double MinSizeSF { get; set; }
        double ProximityMinSizeSF { get; set; }
        bool UseFixedSFForSheets { get; set; }
        uint ShapeChecking { get; set; }
        int TriangleSurfaceMeshType { get; set; }
        int StraightSidedElements { get; set; }
        double RemovalHoleTolerance { get; set; }
        double MeshBasedDefeatureTol { get; set; }
        int NumCPUs { get; set; }
        int InflationCollisionAvoidanceMethod { get; set; }
        int InflationFixFirstLayer { get; set; }
        double InflationGapFactor { get; set; }
        double InflationAspectRatio { get; set; }
        double InflationFilletRatio { get; set; }
        int InflationUsePostSmoothing { get; set; }
        int InflationExpansionType { get; set; }
        double InflationMaximumAngle { get; set; }
        int InflationSingleSteps { get; set; }
        int InflationSmoothingIterations { get; set; }
        int MeshingNumRetries { get; set; }

        void SetPmPartManager(IPmPartMgr partManager, uint configurationId);

        void InitializeTopology(TopologyDriverInput input);

        void Refresh(UpdateStateType state);

        void SetLoggingOptions(_LogLevelOption level, _LogModeOption mode, string filePrefix);

        /// <summary>Meshes every initialized body that the meshing state marks needs-meshed and active.</summary>
        void ExecuteSelectiveMeshing();
    }
}

namespace Melmedex.JIDL.Common.Interop.AnsMeshingDriver.AnsMeshingDriverLib
{
    /// <summary>Progress of a meshing run: the driver's last message.</summary>
    public class MeshingProgress : ComEntity, IMeshingProgress
    {
        private (string Text, DateTime Time) _message;

        /// <inheritdoc />
        public bool IsMeshingInterrupted() => false;

        /// <summary>Gets the last message and the seconds since it was reported; none before the first.</summary>
        public string GetMeshingProgressInfo(out double heartBeatTimeInSeconds)
        {
            (string text, DateTime time) = _message;
            heartBeatTimeInSeconds = text == null ? 0 : (DateTime.UtcNow - time).TotalSeconds;
            return text;
        }

        internal void Report(string message) => _message = (message, DateTime.UtcNow);
    }

    /// <summary>The meshing state of one context: needs-meshed and active ids, messages, configuration state.</summary>
    public class MeshingState : ComEntity, IMeshingState
    {
        private readonly HashSet<ulong> _needsMeshed = new HashSet<ulong>();
        private readonly HashSet<ulong> _active = new HashSet<ulong>();
        private readonly List<MeshingMessageInfo> _messages = new List<MeshingMessageInfo>();
        private _MeshingProcessState _state;

        /// <inheritdoc />
        public void ClearMessageInfo()
        {
            _messages.ForEach(m => Marshal.FreeHGlobal(m._RefIdList.Pointer));
            _messages.Clear();
        }

        /// <inheritdoc />
        public void SetNeedsMeshed(ulong referenceId) => _needsMeshed.Add(referenceId);

        /// <inheritdoc />
        public void SetActive(ulong referenceId, bool active)
        {
            if (active)
            {
                _active.Add(referenceId);
            }
            else
            {
                _active.Remove(referenceId);
            }
        }

        /// <inheritdoc />
        public _MeshingProcessState GetConfigurationState() => _state;

        /// <inheritdoc />
        public uint GetNumberofMessageInfo() => (uint)_messages.Count;

        /// <inheritdoc />
        public MeshingMessageInfo GetMessageInfoByIndex(uint index) => _messages[(int)index - 1];

        internal bool ShouldMesh(ulong referenceId) => _needsMeshed.Contains(referenceId) && _active.Contains(referenceId);

        internal void SetConfigurationState(_MeshingProcessState state) => _state = state;

        internal void AddMessage(string message, string severity, params int[] referenceIds)
        {
            IntPtr pointer = Marshal.AllocHGlobal(sizeof(int) * Math.Max(1, referenceIds.Length));
            Marshal.Copy(referenceIds, 0, pointer, referenceIds.Length);
            _messages.Add(new MeshingMessageInfo
            {
                _MessageId = message,
                _MessageSeverity = severity,
                _NumRefIds = (uint)referenceIds.Length,
                _RefIdList = new _RefIdList { Pointer = pointer },
            });
        }
    }

    /// <summary>Keeps one meshing state per context.</summary>
    public class MeshingStateEngine : ComEntity, IMeshingStateEngine
    {
        private readonly Dictionary<(uint, uint), MeshingState> _states = new Dictionary<(uint, uint), MeshingState>();
        private MeshingState _current;

        /// <inheritdoc />
        public IPmPartMgr PmPartMgr { get; set; }

        /// <inheritdoc />
        public void InitializeMeshingState(_MeshingContext context)
        {
            _current = new MeshingState();
            _states[(context._ConfigId, context._MeshId)] = _current;
        }

        /// <inheritdoc />
        public void SetReferenceToNeedsMeshed(ulong referenceId) => _current.SetNeedsMeshed(referenceId);

        /// <inheritdoc />
        public IMeshingState GetMeshingState(_MeshingContext context)
        {
            if (!_states.TryGetValue((context._ConfigId, context._MeshId), out MeshingState state))
            {
                InitializeMeshingState(context);
                state = _current;
            }

            return state;
        }
    }

    /// <summary>Keeps every setting it is given and meshes box bodies with a regular grid.</summary>
    public class SelectiveMeshingDriver : ComEntity, ISelectiveMeshingDriver
    {
        private readonly List<TopologyDriverInput> _topologies = new List<TopologyDriverInput>();
        private IPmPartMgr _partManager;

        public int MeshingDriverMode { get; set; }
        public IAssemblyMesh AssemblyMesh { get; set; }
        public _MeshingContext MeshingContext { get; set; }
        public IMeshingState MeshingState { get; set; }
        public IMeshingProgress MeshingProgress { get; set; }
        public IAnsMeshControlColl MeshingControls { get; set; }
        public string ProjectDirectory { get; set; }
        public string ProjectName { get; set; }
        public _DefaultMZSweepOption DefaultMultiZoneSweep { get; set; }
        public double FullAssemblyDiagonal { get; set; }
        public double ActiveAssemblyDiagonal { get; set; }
        public double MaxSizeSF { get; set; }
        public double TransitionSF { get; set; }
        public uint NumCellGapSF { get; set; }
        public int ProximitySourceType { get; set; }
        public int SmoothingOption { get; set; }
        public uint AdvancedSizeFunction { get; set; }
        public double ElementSize { get; set; }
        public double SpanningAngleSF { get; set; }
        public double MinSizeSF { get; set; }
        public double ProximityMinSizeSF { get; set; }
        public bool UseFixedSFForSheets { get; set; }
        public uint ShapeChecking { get; set; }
        public int TriangleSurfaceMeshType { get; set; }
        public int StraightSidedElements { get; set; }
        public double RemovalHoleTolerance { get; set; }
        public double MeshBasedDefeatureTol { get; set; }
        public int NumCPUs { get; set; }
        public int InflationCollisionAvoidanceMethod { get; set; }
        public int InflationFixFirstLayer { get; set; }
        public double InflationGapFactor { get; set; }
        public double InflationAspectRatio { get; set; }
        public double InflationFilletRatio { get; set; }
        public int InflationUsePostSmoothing { get; set; }
        public int InflationExpansionType { get; set; }
        public double InflationMaximumAngle { get; set; }
        public int InflationSingleSteps { get; set; }
        public int InflationSmoothingIterations { get; set; }
        public int MeshingNumRetries { get; set; }

        /// <inheritdoc />
        public void SetPmPartManager(IPmPartMgr partManager, uint configurationId) => _partManager = partManager;

        /// <inheritdoc />
        public void InitializeTopology(TopologyDriverInput input) => _topologies.Add(input);

        /// <summary>The stand-in reads the meshing state when it meshes, so there is nothing to refresh.</summary>
        public void Refresh(UpdateStateType state)
        {
        }

        /// <summary>The stand-in writes no meshing log.</summary>
        public void SetLoggingOptions(_LogLevelOption level, _LogModeOption mode, string filePrefix)
        {
        }

        /// <inheritdoc />
        public void ExecuteSelectiveMeshing()
        {
            var state = (MeshingState)MeshingState;
            var mesh = (ACMOAssemblyRegionMesh)AssemblyMesh;
            double cellSize = ElementSize > 0 ? ElementSize : ActiveAssemblyDiagonal / 10;
            bool failed = false;

            foreach (TopologyDriverInput input in _topologies.Where(t => state.ShouldMesh(t._RefId)))
            {
                PmBody body = _partManager.GetBody(input._RefId)
                    ?? throw new InvalidOperationException($"Body {input._RefId} is not in the part manager");
                (MeshingProgress as MeshingProgress)?.Report($"Meshing body {body.Id}");

                int[] cells = Enumerable.Range(0, 3)
                    .Select(a => body.Extent(a) == 0 ? 0 : Math.Max(1, (int)Math.Round(body.Extent(a) / cellSize)))
                    .ToArray();
                if (cells.Count(c => c > 0) < 2)
                {
                    state.AddMessage($"Body {body.Id} could not be meshed: it has fewer than two non-zero extents", "Error", (int)body.Id);
                    failed = true;
                    continue;
                }

                mesh.SetBodyGrid(new BodyGrid
                {
                    BodyId = body.Id,
                    PartId = body.PartId,
                    Min = body.Min,
                    Max = body.Max,
                    Cells = cells,
                    Midside = input._KeepMidSideNodes != 0,
                });
            }

            state.SetConfigurationState(failed ? _MeshingProcessState.MeshingProcessState_Failed : _MeshingProcessState.MeshingProcessState_Succeeded);
        }
    }

    /// <summary>Meshing attributes of the bodies in a part manager.</summary>
    public class MeshingAttributes : ComEntity
    {
        private IPmPartMgr _partManager;

        /// <summary>Reads the bodies of a part manager.</summary>
        public void InitializeMeshingAttributesUsingPmPartMgr(int configurationId, IPmPartMgr partManager) => _partManager = partManager;

        /// <summary>Gets the ids of the bodies of the given parts that can be swept: the solid boxes.</summary>
        public IAnsUINTColl FindSweepableBodiesOnParts(IAnsUINTColl partIds)
        {
            var parts = new HashSet<uint>(Enumerable.Range(1, (int)partIds.Count).Select(i => partIds[(uint)i]));
            var result = new AnsUINTColl();
            foreach (PmBody body in _partManager.Bodies.Where(b => parts.Contains(b.PartId) && b.IsSolid))
            {
                result.Add(body.Id);
            }

            return result;
        }
    }
}
