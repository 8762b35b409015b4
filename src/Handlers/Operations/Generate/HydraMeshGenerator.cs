/*
 * Sets up a COM meshing driver and runs it to build a mesh inside a hydra instance for chosen
 * bodies of a geometry view, then reports the mesh's status and messages. The constructor wires
 * the driver, state engine, progress object and control collection to one meshing context. Callers
 * then add protected topology, register bodies with AddPartMeshingInfo, set global sizing with
 * SetGlobalControls, and add local and quality controls. GenerateMesh runs the driver on a worker
 * thread while polling progress. Protected sets must be added before AddPartMeshingInfo reads
 * them, and the sheet flag that AddPartMeshingInfo sets must exist before SetGlobalControls picks
 * a defeature tolerance.
 */
namespace Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate
{
    using Melmedex.Artemis.Common.Util;
    using Melmedex.Artemis.Contracts.Data.Locations;
    using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
    using Melmedex.Artemis.Geometry.Data.Contracts.Interop;
    using Melmedex.Artemis.Geometry.Data.Contracts.Views;
    using Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate.ControlHandlers;
    using Melmedex.Artemis.Mesh.Hydra.Instance;
    using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
    using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
    using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
    using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
    using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
    using Melmedex.JIDL.Common.Interop.AnsCoreObjects;
    using Melmedex.JIDL.Common.Interop.AnsMeshingDriver;
    using Melmedex.JIDL.Common.Interop.AnsMeshingDriver.AnsMeshingDriverLib;
    using Melmedex.JIDL.Common.Interop.AnsStdObjects;
    using Melmedex.JIDL.Common.Interop.DSObjectTypes;
    using Melmedex.JIDL.Common.Interop.HydraMesh;
    using Melmedex.JIDL.Runtime.InteropServices;
    using Melmedex.JIDL.Runtime.InteropServices.Generation;
    using Melmedex.JIDL.Runtime.InteropServices.Generation.Base;
    using Melmedex.JIDL.Runtime.InteropServices.Native.Marshalling;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using _eMeshAlgorithm = Melmedex.JIDL.Common.Interop.AnsStdObjects._eMeshAlgorithm;
    using _LogLevelOption = Melmedex.JIDL.Common.Interop.AnsMeshingDriver._LogLevelOption;
    using _LogModeOption = Melmedex.JIDL.Common.Interop.AnsMeshingDriver._LogModeOption;
    using _MeshingBehaviour = Melmedex.JIDL.Common.Interop.AnsMeshingDriver._MeshingBehaviour;
    using _MeshingContext = Melmedex.JIDL.Common.Interop.AnsMeshingDriver._MeshingContext;
    using _MeshingPhase = Melmedex.JIDL.Common.Interop.AnsMeshingDriver._MeshingPhase;
    using _MeshingProcessState = Melmedex.JIDL.Common.Interop.AnsMeshingDriver._MeshingProcessState;
    using ANSCOREOBJECTSLib = Melmedex.JIDL.Common.Interop.AnsCoreObjects.ANSCOREOBJECTSLib;
    using ANSSTDOBJECTSLib = Melmedex.JIDL.Common.Interop.AnsStdObjects.ANSSTDOBJECTSLib;
    using DSPartMgr = Melmedex.JIDL.Common.Interop.DSPartMgr;

    /// <summary>
    /// A class responsible for controlling the <see cref="ISelectiveMeshingDriver"/> COM API.
    /// This class is responsible for initializing the driver and preaparing it to run for a given instance.
    /// </summary>
    internal class HydraMeshGenerator
    {
        private readonly IHydraInstance _hydraInstance;
        /// <summary>
        /// Context with config and mesh id 1, matching the cfgId used in AddPartMeshingInfo; this
        /// same instance goes to the state engine, to the driver and to the later GetMeshingState
        /// call in GenerateMesh.
        /// </summary>
        private readonly _MeshingContext _comContext;
        private readonly ISelectiveMeshingDriver _meshingDriver;
        /// <summary>
        /// Holds the per-topology meshing state; GenerateMesh asks it again after meshing to read
        /// the outcome and the messages.
        /// </summary>
        private readonly IMeshingStateEngine _meshingStateEngine;
        /// <summary>
        /// Shared progress object that SetGlobalControls attaches to the driver and that
        /// GenerateMesh hands to the caller's progress callback while meshing runs.
        /// </summary>
        private readonly IMeshingProgress _meshingProgress;

        /// <summary>
        /// One collection that every control handler, AddGlobalQualityCheck and LogToFile use;
        /// GenerateMesh gives it to the driver just before meshing, so controls added any time
        /// before that are included.
        /// </summary>
        private readonly IAnsMeshControlColl _meshControlCollection;
        private readonly IGeometryView _geometry;

        /// <summary>
        /// Each handler is bound to the same geometry view and writes into whatever control
        /// collection AddMeshingControl passes it.
        /// </summary>
        private readonly IHydraControlHandler<FidelityRefinement> _fidelityRefinementHandler;
        private readonly IHydraControlHandler<ElementRefinement> _elementRefinementHandler;
        private readonly IHydraControlHandler<BoundaryRefinement> _boundaryRefinementHandler;
        /// <summary>
        /// Turns true once any shell body is seen in AddPartMeshingInfo and never resets, even
        /// across later calls; SetGlobalControls reads it to choose the defeature tolerance for
        /// structural runs.
        /// </summary>
        private bool _containsSheets;

        /// <summary>
        /// Gets or sets a value indicating whether or not to enable meshing logs for meshing instances.
        /// </summary>
        public bool EnableMeshingLogs { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HydraMeshGenerator"/> class.
        /// </summary>
        /// <param name="hydraInstance">The hydra instance to bind the generator for.</param>
        /// <param name="geometry">The geometry to bind the generator for.</param>
        public HydraMeshGenerator(IHydraInstance hydraInstance, IGeometryView geometry)
            : this(
                  AnsCommonInterop.CreateComObject<SelectiveMeshingDriver>(),
                  AnsCommonInterop.CreateComObject<MeshingStateEngine>(),
                  AnsCommonInterop.CreateComObject<MeshingProgress>(),
                  AnsCommonInterop.CreateComObject<ANSSTDOBJECTSLib.AnsMeshControlColl>(),
                  hydraInstance,
                  geometry)
        {
        }

        /// <summary>
        /// Protected body ids per part, filled by AddProtectedTopology and read per body in
        /// AddPartMeshingInfo; a part's first set is kept and later calls do not replace it.
        /// </summary>
        private readonly Dictionary<IPartView, IAnsUINTColl> _protectedTopologyMap = new();

        /// <summary>
        /// Takes the driver objects ready-made; the other constructor creates new COM instances and
        /// forwards them here.
        /// </summary>
        public HydraMeshGenerator(
            ISelectiveMeshingDriver meshDriver,
            IMeshingStateEngine meshingStateEngine,
            IMeshingProgress meshingProgress,
            IAnsMeshControlColl meshControlCollection,
            IHydraInstance hydraInstance,
            IGeometryView geometry)
        {
            this._hydraInstance = hydraInstance;
            this._meshingDriver = meshDriver;
            this._meshingStateEngine = meshingStateEngine;
            this._meshingProgress = meshingProgress;
            this._meshControlCollection = meshControlCollection;

            this._comContext = new _MeshingContext()
            {
                _ConfigId = 1,
                _MeshId = 1,
            };

            this._geometry = geometry;

            this._fidelityRefinementHandler = new FidelityRefinementHydraHandler(this._geometry);
            this._elementRefinementHandler = new ElementRefinementHydraHandler(this._geometry);
            this._boundaryRefinementHandler = new BoundaryRefinementHydraHandler(this._geometry);
        }

        /// <summary>
        /// Adds part specific meshing information to the mesh generator.
        /// This method will update the part manager and initialize the driver's meshing state for all given generators.
        /// </summary>
        /// <param name="bodiesToMesh">The body views to mesh with.</param>
        /// <param name="modelingOptions">The global modeling options holding the mid-side node setting.</param>
        /// <param name="simulationType">The type of simulation to mesh for.</param>
        public void AddPartMeshingInfo(ICollection<IBodyView> bodiesToMesh, GlobalModelingOptions modelingOptions, SimulationType simulationType)
        {
            // The AnsMeshingDriver module expects paramaters lists to be 1 based.
            // As a result, we always use 1 as both our mesh and configuration id, this
            // ends up being equivalent to communication through the Mechanical GUI
            // This id is required by some of the meshing drivers methods.
            uint cfgId = 1;

            // Throws before the driver or state engine is touched, so a failed lookup leaves this
            // generator unchanged.
            if (!_geometry.TryGetPartManagerPointer(out IntPtr partManagerPointer))
            {
                throw new ArgumentException(string.Format("Could not get part manager pointer from geometry view {0}", _geometry.Id));
            }

            // Update the parts within the hydra mesh
            var partManager = AnsCommonInterop.GetComObject<DSPartMgr.IPmPartMgr>(partManagerPointer);

            // Wraps the hydra instance's pointer as the assembly mesh and gives its region
            // configuration the part manager under the same config id the context uses.
            var hydraMesh = AnsCommonInterop.GetComObject<IAssemblyMesh>(this._hydraInstance.HydraPointer);
            hydraMesh.GetRegionMeshConfig().GetImplementation<IRegionMeshConfig>().SetPartManager(cfgId, partManager);

            // The state engine needs the part manager before InitializeMeshingState runs against
            // the shared context.
            this._meshingDriver.MeshingDriverMode = 1;
            this._meshingStateEngine.PmPartMgr = partManager;
            this._meshingStateEngine.InitializeMeshingState(this._comContext);

            // Bodies are flagged on the engine by reference id before the state is fetched, so the
            // fetched state already knows which bodies need meshing.
            foreach (var body in bodiesToMesh)
            {
                this._meshingStateEngine.SetReferenceToNeedsMeshed(body.Reference.Id);
            }

            // The state is fetched only after initialization and then handed to the driver
            // together with the part manager, assembly mesh and context.
            IMeshingState meshingState = this._meshingStateEngine.GetMeshingState(this._comContext);

            this._meshingDriver.SetPmPartManager(partManager, cfgId);
            this._meshingDriver.AssemblyMesh = hydraMesh;
            this._meshingDriver.MeshingContext = this._comContext;
            this._meshingDriver.MeshingState = meshingState;

            // Discards message info held by this state before the new run, so what GetMessages
            // reads later comes from meshing.
            meshingState.ClearMessageInfo();

            // Every face of every given body is flagged too, by its own reference id; an empty
            // body collection flags nothing.
            foreach (IBodyView body in bodiesToMesh)
            {
                foreach (IFaceView face in body.Faces)
                {
                    meshingState.SetNeedsMeshed(face.Reference.Id);
                }
            }

            // Third pass over the same bodies: each one is made active and gets its own topology
            // input, in collection order.
            foreach (IBodyView body in bodiesToMesh)
            {
                // The |= keeps the flag true once any shell body has appeared; containsSolids, in
                // contrast, is judged per body.
                _containsSheets |= body is IShellBodyView;
                var containsSolids = body is ISolidBodyView;

                meshingState.SetActive(body.Reference.Id, true);
                // Mid-side nodes become 1 or 0 through Convert.ToInt32: ProgramControlled on a
                // solid body in a Structural run gives 1, the same body in a Fluids run gives 0,
                // and a shell body gives 0; Dropped gives 0, Active gives 1, and Kept or any other
                // value throws NotSupportedException after SetActive has already run for that
                // body. Protected topology is the part's stored set, or null when
                // AddProtectedTopology never stored one.
                var trDriver = new TopologyDriverInput()
                {
                    _RefId = (uint)body.Reference.Id,
                    _Phase = _MeshingPhase.MeshingPhase_TopologyDriving,
                    _Behaviour = _MeshingBehaviour.MeshingBehaviour_DoesNotDoAnything,
                    _MergeTolerance = 0.0,
                    _ProtectedTopos = _protectedTopologyMap.TryGetValue(body.Part, out IAnsUINTColl set) ? set : default,
                    _KeepMidSideNodes = Convert.ToInt32(
                        modelingOptions.MidsideNodes switch
                        {
                              MidsideNodeSettings.Kept => throw new NotSupportedException(),
                              MidsideNodeSettings.ProgramControlled => containsSolids && !(simulationType == SimulationType.Fluids),
                              MidsideNodeSettings.Dropped => false,
                              MidsideNodeSettings.Active => true,
                              _ => throw new NotSupportedException(),
                          }),
                    _MeshingPriority = 0,                // Force this priority to 0, this setting is not used in Hydra
                    _UsePartBasedSF = Convert.ToInt32(false), // A sensitivity field is not part specific. Global SF must be used
        
                    // Defaulted Settings
                    _AdvSizeFunctionOpt = _SizeFunctionOption.SizeFunction_Off,
                    _MaxSizeSF = 0.0,
                    _ProximityMinSizeSF = 0.0,
                    _NumCellsAcrossGapSF = 3,
                    _SpanningAngleSF = 0.0,
        
                    // Defaulted Settings we may want to reconsider exposing to the user down the line:
                    _TransitionSF = 0.0,     // Influences how quickly the mesh coarsens away from the smallest elements
                    _TransitionRatioSF = 0.0, // Influences how quickly the mesh coarsens away from the smallest elements
                    _ProximitySourcesSF = 0,

                    // Not used in hydra, but we have to defaul these fields to 0
                    _ElementSize = 0.0,
                    _Relevance = 0.0,
                };

                // One call per body; the driver receives each body's topology input separately.
                this._meshingDriver.InitializeTopology(trDriver);
            }

            // Refreshed once, after all bodies are initialized, so the driver sees the full
            // needs-meshed set.
            this._meshingDriver.Refresh(UpdateStateType.UpdateState_NeedsMeshed);
        }

        /// <summary>
        /// Assigns setting to the global controls for hydra.
        /// </summary>
        /// <param name="simulationType">The type of simulation to mesh for.</param>
        /// <param name="fidelitySettings">The global fidelity settings the simulation is being meshed with.</param>
        /// <param name="activeDiagonal">The length of the diagonal of a rectangle bounding the active geometry.</param>
        /// <param name="fullDiagonal">The length of the diagonal of a rectangle bounding all the geometry.</param>
        /// <param name="fidelity">The fidelity to use for simulation.</param>
        public void SetGlobalControls(SimulationType simulationType, AimGlobalFidelitySettingDto fidelitySettings, double activeDiagonal, double fullDiagonal, SolutionFidelity fidelity = SolutionFidelity.Standard)
        {
            this._meshingDriver.ProjectDirectory = this._hydraInstance.WorkingDirectory;
            // A new GUID on each call gives every run its own project name inside the shared
            // working directory.
            this._meshingDriver.ProjectName = Guid.NewGuid().ToString();
            this._meshingDriver.DefaultMultiZoneSweep = _DefaultMZSweepOption.DefaultMZSweep_BasedOnTypeSF;
            this._meshingDriver.FullAssemblyDiagonal = fullDiagonal;
            this._meshingDriver.ActiveAssemblyDiagonal = activeDiagonal;

            // Size functions that are not user-defined return here, after only the directory,
            // name, sweep option and diagonals are set; every later property, including the
            // progress object and retry count, then keeps whatever value the driver already had.
            if (!(fidelitySettings.SizeFunctionMethod is AimGlobalFidelitySettingDto.SizeFunction.UserDefined sizeFunction))
            {
                return;
            }

            // Lengths (maximum size, maximum face size, minimum size) go through MathUtil.Truncate
            // with 15, while angles and the non-sheet defeature tolerance use 4.
            this._meshingDriver.MaxSizeSF = MathUtil.Truncate(sizeFunction.MaximumSize.Value, 15);
            this._meshingDriver.TransitionSF = sizeFunction.GrowthRate;

            if (sizeFunction.Proximity is not null)
            {
                // The gap cell count is cast straight to uint; GetSizeFunctionSourceFlag throws
                // NotSupportedException for any source it does not map.
                this._meshingDriver.NumCellGapSF = (uint)sizeFunction.Proximity.NumberCellsAcrossGap;
                this._meshingDriver.ProximitySourceType = GetSizeFunctionSourceFlag(sizeFunction.Proximity.SizeFunctionSource);
            }
            else
            {
                // With no proximity settings, Structural runs use 1 cell across a gap and all
                // other types use 3.
                this._meshingDriver.NumCellGapSF = (uint)(simulationType == SimulationType.Structural ? 1 : 3);
            }

            this._meshingDriver.SmoothingOption = 1;
            // The flag follows which of curvature and proximity are set; for example curvature set
            // with proximity null gives 2.
            this._meshingDriver.AdvancedSizeFunction = GetSizeFunctionFlag(sizeFunction);

            this._meshingDriver.ElementSize = MathUtil.Truncate(sizeFunction.MaximumFaceSize.Value, 15);

            // Curvature
            if (sizeFunction.Curvature is not null)
            {
                // An Angle unit is passed through as is, after truncating to 4; a SpanAngle unit
                // goes through MathUtil.DegToRad untruncated. Any other unit, or a unit that is
                // not an SIUnit, leaves SpanningAngleSF unassigned here.
                switch (sizeFunction.Curvature.CurvatureNormalAngle.Unit)
                {
                    case SIUnit siUnit when siUnit.Type == SIUnitType.Angle:
                        this._meshingDriver.SpanningAngleSF = MathUtil.Truncate(sizeFunction.Curvature.CurvatureNormalAngle.Value, 4);
                        break;
                    case SIUnit siUnit when siUnit.Type == SIUnitType.SpanAngle:
                        this._meshingDriver.SpanningAngleSF = MathUtil.DegToRad(sizeFunction.Curvature.CurvatureNormalAngle.Value);
                        break;
                }
            }
            else
            {
                // Without curvature settings the default comes from the fidelity table; for
                // example Standard fidelity in a Structural run gives 45, converted by DegToRad in
                // GetDefaultSpanningAngle, then truncated with 4.
                this._meshingDriver.SpanningAngleSF = MathUtil.Truncate(GetDefaultSpanningAngle(fidelity, simulationType == SimulationType.Structural), 4);
            }

            // The same minimum size feeds both the general minimum and the proximity minimum.
            this._meshingDriver.MinSizeSF = MathUtil.Truncate(sizeFunction.MinimumSize.Value, 15);
            this._meshingDriver.ProximityMinSizeSF = MathUtil.Truncate(sizeFunction.MinimumSize.Value, 15);

            this._meshingDriver.UseFixedSFForSheets = false;
            // Fluids runs get shape checking 3, all other simulation types 0.
            this._meshingDriver.ShapeChecking = (uint)(simulationType == SimulationType.Fluids ? 3 : 0);
            this._meshingDriver.TriangleSurfaceMeshType = 0;
            this._meshingDriver.StraightSidedElements = 0;
            this._meshingDriver.RemovalHoleTolerance = 0.0;

            // Structural runs that saw a sheet body use 0.01 of the maximum face size, untruncated
            // (face size 5 gives 0.05); otherwise half the minimum size is truncated with 4
            // (minimum 0.3 gives 0.15). If AddPartMeshingInfo has not run yet, the flag is still
            // false and the second branch is taken.
            if (simulationType == SimulationType.Structural && this._containsSheets)
            {
                this._meshingDriver.MeshBasedDefeatureTol = 0.01 * sizeFunction.MaximumFaceSize.Value;
            }
            else
            {
                this._meshingDriver.MeshBasedDefeatureTol = MathUtil.Truncate(0.5 * sizeFunction.MinimumSize.Value, 4);
            }

            this._meshingDriver.NumCPUs = 0;

            // Inflation settings are fixed constants here and are not taken from the fidelity
            // settings.
            this._meshingDriver.InflationCollisionAvoidanceMethod = 2;
            this._meshingDriver.InflationFixFirstLayer = 0;
            this._meshingDriver.InflationGapFactor = 0.5;
            this._meshingDriver.InflationAspectRatio = 1;
            this._meshingDriver.InflationFilletRatio = 1;
            this._meshingDriver.InflationUsePostSmoothing = 1;
            this._meshingDriver.InflationExpansionType = 1;
            this._meshingDriver.InflationMaximumAngle = 140;
            this._meshingDriver.InflationSingleSteps = 0;
            this._meshingDriver.InflationSmoothingIterations = 5;

            // Attaching the shared progress object lets GenerateMesh's polling loop read the
            // driver's progress.
            this._meshingDriver.MeshingProgress = this._meshingProgress;

            // Retry meshing if the initial meshing attempt fails
            this._meshingDriver.MeshingNumRetries = 3;
        }

        /// <summary>
        /// Writes the value at G17 precision and its raw 64-bit pattern, so logged doubles can be
        /// compared exactly; 0.5 prints as "0.5; 4602678819172646912".
        /// </summary>
        private static string PrintDoubleHelper(double d) => string.Format("{0:G17}; {1}", d, BitConverter.DoubleToInt64Bits(d));

        /// <summary>
        /// Writes the driver's values as read back from the driver, not the arguments given to
        /// SetGlobalControls; a null or empty directory writes nothing.
        /// </summary>
        private void LogToFile(string logDirectory = null)
        {
            if (string.IsNullOrEmpty(logDirectory))
            {
                return;
            }

            const string fileName = "MeshingInputs_{0}.txt";

            // Find a file that doesn't exist on disk
            string filePath;
            // Tries MeshingInputs_0.txt, then _1 and so on, and keeps the first name not on disk;
            // if _0 and _1 exist, _2 is written.
            var index = 0;
            while (true)
            {
                filePath = Path.Combine(logDirectory, string.Format(fileName, index));
                if (!File.Exists(filePath))
                {
                    break;
                }

                index++;
            }


            var sb = new StringBuilder();

            sb.Append("ProjectDirectory: : " + this._meshingDriver.ProjectDirectory);
            sb.AppendLine();
            sb.Append("ProjectName: : " + this._meshingDriver.ProjectName);
            sb.AppendLine();
            sb.Append(string.Format("DefaultMultiZoneSweep: : {0}", this._meshingDriver.DefaultMultiZoneSweep));
            sb.AppendLine();
            sb.Append("FullAssemblyDiagonal: : " + PrintDoubleHelper(this._meshingDriver.FullAssemblyDiagonal));
            sb.AppendLine();
            sb.Append("ActiveAssemblyDiagonal: : " + PrintDoubleHelper(this._meshingDriver.ActiveAssemblyDiagonal));
            sb.AppendLine();
            sb.Append("MaxSizeSF: : " + PrintDoubleHelper(this._meshingDriver.MaxSizeSF));
            sb.AppendLine();
            sb.Append("TransitionSF: : " + PrintDoubleHelper(this._meshingDriver.TransitionSF));
            sb.AppendLine();
            sb.Append(string.Format("NumCellGapSF: : {0}", this._meshingDriver.NumCellGapSF));
            sb.AppendLine();
            sb.Append(string.Format("ProximitySourceType: : {0}", this._meshingDriver.ProximitySourceType));
            sb.AppendLine();
            sb.Append(string.Format("SmoothingOption: : {0}", this._meshingDriver.SmoothingOption));
            sb.AppendLine();
            sb.Append(string.Format("AdvancedSizeFunction: : {0}", this._meshingDriver.AdvancedSizeFunction));
            sb.AppendLine();
            sb.Append("ElementSize: : " + PrintDoubleHelper(this._meshingDriver.ElementSize));
            sb.AppendLine();
            sb.Append("SpanningAngleSF: : " + PrintDoubleHelper(this._meshingDriver.SpanningAngleSF));
            sb.AppendLine();
            sb.Append("MinSizeSF: : " + PrintDoubleHelper(this._meshingDriver.MinSizeSF));
            sb.AppendLine();
            sb.Append("ProximityMinSizeSF: : " + PrintDoubleHelper(this._meshingDriver.ProximityMinSizeSF));
            sb.AppendLine();
            sb.Append(string.Format("UseFixedSFForSheets: : {0}", this._meshingDriver.UseFixedSFForSheets));
            sb.AppendLine();
            sb.Append(string.Format("ShapeChecking: : {0}", this._meshingDriver.ShapeChecking));
            sb.AppendLine();
            sb.Append(string.Format("TriangleSurfaceMeshType: : {0}", this._meshingDriver.TriangleSurfaceMeshType));
            sb.AppendLine();
            sb.Append(string.Format("StraightSidedElements: : {0}", this._meshingDriver.StraightSidedElements));
            sb.AppendLine();
            sb.Append("RemovalHoleTolerance: : " + PrintDoubleHelper(this._meshingDriver.RemovalHoleTolerance));
            sb.AppendLine();
            sb.Append("MeshBasedDefeatureTol: : " + PrintDoubleHelper(this._meshingDriver.MeshBasedDefeatureTol));
            sb.AppendLine();
            sb.Append(string.Format("NumCPUs: : {0}", this._meshingDriver.NumCPUs));
            sb.AppendLine();
            sb.Append(string.Format("InflationCollisionAvoidanceMethod: : {0}", this._meshingDriver.InflationCollisionAvoidanceMethod));
            sb.AppendLine();
            sb.Append(string.Format("InflationFixFirstLayer: : {0}", this._meshingDriver.InflationFixFirstLayer));
            sb.AppendLine();
            sb.Append("InflationGapFactor: : " + PrintDoubleHelper(this._meshingDriver.InflationGapFactor));
            sb.AppendLine();
            sb.Append("InflationAspectRatio: : " + PrintDoubleHelper(this._meshingDriver.InflationAspectRatio));
            sb.AppendLine();
            sb.Append("InflationFilletRatio: : " + PrintDoubleHelper(this._meshingDriver.InflationFilletRatio));
            sb.AppendLine();
            sb.Append(string.Format("InflationUsePostSmoothing: : {0}", this._meshingDriver.InflationUsePostSmoothing));
            sb.AppendLine();
            sb.Append(string.Format("InflationExpansionType: : {0}", this._meshingDriver.InflationExpansionType));
            sb.AppendLine();
            sb.Append("InflationMaximumAngle: : " + PrintDoubleHelper(this._meshingDriver.InflationMaximumAngle));
            sb.AppendLine();
            sb.Append(string.Format("InflationSingleSteps: : {0}", this._meshingDriver.InflationSingleSteps));
            sb.AppendLine();
            sb.Append(string.Format("InflationSmoothingIterations: : {0}", this._meshingDriver.InflationSmoothingIterations));
            sb.AppendLine();
            sb.Append(string.Format("MeshingNumRetries: : {0}", this._meshingDriver.MeshingNumRetries));
            sb.AppendLine();

            // The control collection is indexed from 1 to Count, while each control's data fields
            // are indexed from 0; each control takes one output line.
            for (int i = 1; i <= this._meshControlCollection.Count; i++)
            {
                IAnsMeshControl control = this._meshControlCollection[i];
                sb.Append($"MeshControl {i}: ");
                for (int j = 0; j < control.GetDataLength(); j++)
                {
                    Variant field = control.GetData(j);
                    try
                    {
                        // Interface-pointer fields are read first as a long list, and if that cast
                        // raises COMException they are read again as a float list; each entry is
                        // written with a trailing comma.
                        if (field.DataType == VariantType.InterfacePointer)
                        {
                            try
                            {
                                var longs = AnsCommonInterop.GetComObject<ILongs>(field.DataPTR);
                                for (int k = 1; k <= longs.Count; k++)
                                {
                                    sb.Append(string.Format("{0},", longs[k]));
                                }
                            }
                            catch (COMException)
                            {
                                var floats = AnsCommonInterop.GetComObject<IFloats>(field.DataPTR);
                                for (int k = 1; k <= floats.Count; k++)
                                {
                                    sb.Append(string.Format("{0},", floats[k]));
                                }
                            }
                        }
                        else
                        {
                            // Scalar fields are written with a trailing semicolon.
                            sb.Append(string.Format("{0};", field.GetValue()));
                        }
                    }
                    catch (Exception)
                    {
                        // IFloat or Ilong object
                    }
                }

                sb.AppendLine();
            }

            File.WriteAllText(filePath, sb.ToString());
        }

        /// <summary>
        /// Sends the control to the handler that matches its runtime type, which adds it to the
        /// shared collection; types without a handler throw ArgumentException.
        /// </summary>
        public void AddMeshingControl(MeshingControlDto meshingControlDto)
        {
            switch (meshingControlDto)
            {
                case BoundaryRefinement boundaryRefinementDto:
                    this._boundaryRefinementHandler.CreateControl(this._meshControlCollection, boundaryRefinementDto);
                    break;
                case FidelityRefinement fidelityDto:
                    this._fidelityRefinementHandler.CreateControl(this._meshControlCollection, fidelityDto);
                    break;
                case ElementRefinement elementRefinementDto:
                    this._elementRefinementHandler.CreateControl(this._meshControlCollection, elementRefinementDto);
                    break;
                default:
                    throw new ArgumentException(string.Format("Could not find type of {0} with id ${1}", nameof(MeshingControlDto), meshingControlDto.ObjectId));
            }
        }

        /// <summary>
        /// Adds the quality control criteria. This is not currently a user-defined setting and needs to be added to all Mechanical systems.
        /// </summary>
        public void AddGlobalQualityCheck()
        {
            // Each call adds another quality control to the shared collection, so calling twice
            // gives two such controls.
            IAnsMeshControl qualityControl = this._meshControlCollection.CreateNewControl();
            qualityControl.SetType(DSMeshControls.ControlType_Quality);
            qualityControl.SetDataI4((int)_DSMCQualityAttributes.DSMCQA_CheckLocation, 2);
        }

        /// <summary>
        /// Must run before AddPartMeshingInfo for its sets to reach the topology inputs; a null set
        /// is ignored.
        /// </summary>
        public void AddProtectedTopology(ISet<IPartView> parts)
        {
            if (parts is null)
            {
                return;
            }

            foreach (var part in parts)
            {
                // Parts that cannot give relative child ids are skipped, and parts that already
                // have a set keep their first one.
                if (part is not ITopologyView.WithRelativeChildren partTopo || _protectedTopologyMap.ContainsKey(part))
                {
                    continue;
                }

                // The set holds each body's id relative to its part, cast to uint, in the part's
                // body order.
                IAnsUINTColl set = AnsCommonInterop.CreateComObject<ANSCOREOBJECTSLib.AnsUINTColl>();

                foreach (var body in part.Bodies)
                {
                    set.Add((uint)partTopo.GetRelativeId(body));
                }

                _protectedTopologyMap[part] = set;
            }
        }

        /// <summary>
        /// Generates a hydra mesh with the current settings of the underlying driver.
        /// </summary>
        /// <param name="logDirectory">The directory to log files for meshing. Optional.</param>
        /// <param name="progress">A callback function for tracking progress of meshing. Optional.</param>
        /// <returns>An output containing information on the newly formed mesh.</returns>
        public GenerateMeshOperationOutput GenerateMesh(string logDirectory = null, Action<IMeshingProgress> progress = null)
        {
            // Input logging happens before the driver gets its controls, but LogToFile reads the
            // control collection directly, so the log still lists them.
            this.LogToFile(logDirectory);

            if (this.EnableMeshingLogs)
            {
                // With logging on, the driver's detailed logs go to files prefixed "HydraMeshing."
                // in the instance's working directory.
                string filePrefix = Path.Combine(this._hydraInstance.WorkingDirectory, "HydraMeshing.");
                this._meshingDriver.SetLoggingOptions(_LogLevelOption.MeshingDriverLogLevel_Excessive, _LogModeOption.MeshingDriverLogMode_Local, filePrefix);
            }

            this._meshingDriver.MeshingControls = this._meshControlCollection;

            // Execute the selective mesher in another thread, this provides
            // a way to track progress
            Task task = Task.Run(() =>
            {
                this._meshingDriver.ExecuteSelectiveMeshing();
            });

            while (!task.IsCompleted)
            {
                Thread.Sleep(50);

                if (progress is not null)
                {
                    progress.Invoke(this._meshingProgress);
                }
            }

            // A fault is rethrown as the task's AggregateException, so the original driver error
            // sits in its inner exceptions.
            if (task.IsFaulted)
            {
                throw task.Exception;
            }

            IAssemblyMesh hydraMesh = AnsCommonInterop.GetComObject<IAssemblyMesh>(this._hydraInstance.HydraPointer);
            IMeshingState newMeshingState = this._meshingStateEngine.GetMeshingState(this._comContext);

            // A succeeded configuration with zero nodes becomes NoMesh, a succeeded one with nodes
            // becomes Success, and any other state becomes Failure.
            GenerateMeshOperationOutput outputObject = new()
            {
                MeshStatus = newMeshingState.GetConfigurationState() == _MeshingProcessState.MeshingProcessState_Succeeded
                    ? hydraMesh.NumNodesEZ == 0 ? MeshGenerationStatus.NoMesh : MeshGenerationStatus.Success
                    : MeshGenerationStatus.Failure,
            };

            // Ids are condensed for both Success and Failure; only NoMesh skips it.
            if (outputObject.MeshStatus != MeshGenerationStatus.NoMesh)
            {
                CondenseIds(hydraMesh, AnsCommonInterop.GetComObject<IMeshQuery>(this._hydraInstance.HydraPointer));
            }

            // Messages are collected whatever the status, so a failed run still reports the
            // driver's messages.
            outputObject.Messages = GetMessages(newMeshingState);

            return outputObject;
        }

        /// <summary>
        /// Gets the default spanning angle based on the solution Fidelity and the intended simulation type.
        /// </summary>
        /// <param name="fidelity">The solution fidelity used for simulation.</param>
        /// <param name="isStructuralEngineeringIntent">A flag representing if the intended simulation type is for structural analysis.</param>
        /// <returns>The default spanning angle.</returns>
        private static double GetDefaultSpanningAngle(SolutionFidelity fidelity, bool isStructuralEngineeringIntent)
        {
            // A fidelity not in the table leaves 0 degrees, giving 0. In both tables the angle
            // gets smaller from Local to Fine, and structural angles are larger than the others at
            // each level.
            double spanningAngleDegrees = 0.0;
            if (isStructuralEngineeringIntent)
            {
                switch (fidelity)
                {
                    case SolutionFidelity.Local:
                        spanningAngleDegrees = 70;
                        break;
                    case SolutionFidelity.Coarse:
                        spanningAngleDegrees = 51;
                        break;
                    case SolutionFidelity.Standard:
                        spanningAngleDegrees = 45;
                        break;
                    case SolutionFidelity.High:
                        spanningAngleDegrees = 36;
                        break;
                    case SolutionFidelity.Fine:
                        spanningAngleDegrees = 30;
                        break;
                }
            }
            else // Generic Vibration or Modal
            {
                switch (fidelity)
                {
                    case SolutionFidelity.Local:
                        spanningAngleDegrees = 36;
                        break;
                    case SolutionFidelity.Coarse:
                        spanningAngleDegrees = 24;
                        break;
                    case SolutionFidelity.Standard:
                        spanningAngleDegrees = 18;
                        break;
                    case SolutionFidelity.High:
                        spanningAngleDegrees = 15;
                        break;
                    case SolutionFidelity.Fine:
                        spanningAngleDegrees = 12;
                        break;
                }
            }

            return MathUtil.DegToRad(spanningAngleDegrees);
        }

        /// <summary>
        /// Condenses the hydraMesh indices of nodes and elements to densely packed, sequential sets of ids.
        /// Hydra has a limitation that elements and nodes can not share the same id, and won't condense indices automatically.
        /// </summary>
        /// <param name="hydraMesh">An instance of the Hydra mesh object to renumber indices for.</param>
        /// <param name="meshQuery">An instance of the hydra mesh query object to query the hydra mesh for information.</param>
        private static void CondenseIds(IAssemblyMesh hydraMesh, IMeshQuery meshQuery)
        {
            // Face counts from the exterior and volume algorithms, with and without beams, are
            // added to the element count, because the check compares that sum with the max element
            // id.
            int maxElementId = hydraMesh.GetMaxElementId(0, 0);
            int maxNodeId = hydraMesh.GetMaxNodeId(0, 0);
            int numNodes = meshQuery.GetNumNodesEZ();
            int numElements = meshQuery.GetNumElementsEZ(-1);
            int numFaces = new[] { (int)_eMeshAlgorithm.Algorithm_ExteriorMesh, (int)_eMeshAlgorithm.Algorithm_ExteriorMeshWithBeams, (int)_eMeshAlgorithm.Algorithm_VolumeMesh, (int)_eMeshAlgorithm.Algorithm_VolumeMeshWithBeams }
                                .Aggregate(0, (n, f) => n + meshQuery.GetNumFacesEZ(f));

            // No need to run this algorithm if the max id of elements and nodes are the same
            if (numNodes != maxNodeId || numElements + numFaces != maxElementId)
            {
                hydraMesh.RunAlgorithm(_eMeshAlgorithm.Algorithm_CondenseId, 0, 0);
            }
        }

        /// <summary>
        /// Gets a list of <see cref="MeshingMessage"/> from a given meshing state.
        /// </summary>
        /// <param name="meshingState">The meshing state to query.</param>
        /// <returns>A list of generated messages.</returns>
        private static IList<MeshingMessage> GetMessages(IMeshingState meshingState)
        {
            List<MeshingMessage> messages = new();

            // Message info is indexed from 1; with no messages the empty list comes back right
            // away.
            uint numberOfMessages = meshingState.GetNumberofMessageInfo();
            if (numberOfMessages == 0)
            {
                return messages;
            }

            for (uint i = 1; i <= numberOfMessages; i++)
            {
                MeshingMessageInfo message = meshingState.GetMessageInfoByIndex(i);
                MeshingMessage theMessage = new()
                {
                    MessageKeyword = message._MessageId,
                    Severity = message._MessageSeverity,
                };

                List<Location> locations = new();
                LocationSet locationSet = new() { Locations = locations };

                // Reference ids are copied from native memory as ints, then each becomes a
                // topology reference location; a message with no ids still gets an empty location
                // set.
                if (message._NumRefIds > 0)
                {
                    var dataStore = new int[message._NumRefIds];
                    Marshal.Copy(message._RefIdList.Pointer, dataStore, 0, (int)message._NumRefIds);

                    foreach (var id in dataStore)
                    {
                        locations.Add(new TopologyReferenceLocation() { ReferenceId = (ulong)id });
                    }
                }


                theMessage.References = locationSet;
                messages.Add(theMessage);
            }

            return messages;
        }

        /// <summary>
        /// Gets the corresponding size function flag for a given size function.
        /// </summary>
        /// <param name="sizeFunctionMethod">The Size Function object to compare against.</param>
        /// <returns>A size function index.</returns>
        private static uint GetSizeFunctionFlag(AimGlobalFidelitySettingDto.SizeFunction.UserDefined sizeFunctionMethod)
        {
            // Neither curvature nor proximity gives 4, proximity only gives 3, curvature only
            // gives 2, and both give 1.
            return sizeFunctionMethod switch
            {
                { Curvature: null, Proximity: null } => 4, // Aggressive Minimum
                { Curvature: null, Proximity: not null } => 3,
                { Curvature: not null, Proximity: null } => 2,
                _ => 1, // On/Free
            };
        }

        private static int GetSizeFunctionSourceFlag(AimGlobalFidelitySettingDto.SizeFunction.UserDefined.ProximityFunction.Source source)
        {
            // Maps each of the three supported proximity sources to the driver's enum value as an
            // int; any other value throws NotSupportedException.
            return source switch
            {
                AimGlobalFidelitySettingDto.SizeFunction.UserDefined.ProximityFunction.Source.Solids => (int)_ProximitySourceOption.ProximitySource_Solids,
                AimGlobalFidelitySettingDto.SizeFunction.UserDefined.ProximityFunction.Source.FacesAndEdges => (int)_ProximitySourceOption.ProximitySource_FacesAndEdges,
                AimGlobalFidelitySettingDto.SizeFunction.UserDefined.ProximityFunction.Source.Faces => (int)_ProximitySourceOption.ProximitySource_Faces,
                _ => throw new NotSupportedException(),
            };
        }
    }
}
