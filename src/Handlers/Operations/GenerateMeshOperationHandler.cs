/*
 * Runs a mesh-generation operation on a Hydra instance and returns its output. The handler only
 * builds a HydraGenerateMeshOperation, which reaches the handler's instance manager through a
 * back-reference. StartOperation borrows an instance for the output directory and chooses the
 * modeling options. It gathers local controls, giving each topology in the fidelity refinements
 * one owner. It then feeds controls to the generator in a fixed order (fidelity, boundary layers,
 * optional quality check, element refinements, global controls), generates the mesh and saves the
 * instance. PublishMeshProgress is the progress callback and writes trace log lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate;
using Melmedex.Artemis.Mesh.Hydra.Instance;
using Melmedex.Artemis.Mesh.Hydra.Providers;
using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;
using Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Microsoft.Extensions.Logging;
using MeshOperationHandlers = Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations.MeshOperationHandlers;

namespace Melmedex.Artemis.Mesh.Hydra.Handlers.Operations
{
    /// <summary>
    /// Registers the Hydra generate handler only for operations scoped to the Hydra module; the
    /// validator rules are passed to the base class.
    /// </summary>
    [OperationScope.RequireModule(HydraProvider.ModuleIdentifier)]
    public class GenerateMeshOperationHandler : MeshOperationHandlers.Generate
    {
        protected IHydraInstanceManager HydraInstanceManager { get; }

        public GenerateMeshOperationHandler(
            IHydraInstanceManager hydraInstanceManager,
            IEnumerable<IValidatorRule<MeshRuleContext>> rules)
            : base(rules)
        {
            HydraInstanceManager = hydraInstanceManager;
        }

        public override ArtemisMeshOperations.Generate Execute(MeshOperation operation, GenerateMeshContext context)
        {
            // Each call creates a new operation object holding this handler, so the operation can
            // reach HydraInstanceManager when it starts.
            return new HydraGenerateMeshOperation(operation, context, this);
        }

        public class HydraGenerateMeshOperation : ArtemisMeshOperations.Generate
        {
            /// <summary>
            /// Back-reference used only to reach the handler's instance manager.
            /// </summary>
            private readonly GenerateMeshOperationHandler _handler;

            public HydraGenerateMeshOperation(MeshOperation operation, GenerateMeshContext context, GenerateMeshOperationHandler handler)
                : base(operation, context)
            {
                _handler = handler;
            }

            public override Task<GenerateMeshOperationOutput> StartOperation(IOperationRuntime runtime)
            {
                // Instance files live in a subdirectory of the output directory named by the
                // persistence key, and the mesh is later written to the same path.
                var directory = Context.OutputDirectory.CreateDirectory(HydraProvider.PersistenceKey);
                // The borrowed instance is released when this method returns, which is after
                // GenerateMesh and Save, because all the work here is synchronous.
                using var borrow = _handler.HydraInstanceManager.CreateOrLoad(directory);

                // With no subscope, every body in the geometry is meshed, and the bounding box
                // below is taken over the same target.
                var target = Context.Subscope ?? Context.Geometry.GetAllBodies();

                // Resolve meshing options.
                var modelingOptions = Context.MeshWorkspace.ModelingOptions is { MidsideNodes: not MidsideNodeSettings.ProgramControlled }
                    ? Context.MeshWorkspace.ModelingOptions
                    : Context.PhysicsAwareMeshingStep.ModelingOptions;

                // The workspace options win only when they are non-null and MidsideNodes is not
                // ProgramControlled; a null workspace value fails the property pattern and falls
                // back to the physics-aware step.
                var meshGenerator = new HydraMeshGenerator(borrow.Instance, Context.Geometry);

                // Ensure the part manager pointer is available
                // The mesher cannot proceed without the part manager pointer, so a missing one
                // fails the operation before any controls are added.
                if (!Context.Geometry.TryGetPartManagerPointer(out _))
                {
                    throw new ArgumentException($"Could not get part manager pointer from geometry view {Context.Geometry.Id}");
                }

                meshGenerator.AddProtectedTopology(Context.ProtectedTopologies);
                meshGenerator.AddPartMeshingInfo(target, modelingOptions, Context.EngineeringIntent);

                // Handle Local controls
                var meshControls = new List<MeshingControlDto>();

                if (Context.PhysicsAwareMeshingStep != null)
                {
                    foreach (var control in Context.PhysicsAwareMeshingStep.GeneratedControls)
                    {
                        meshControls.Add(control);
                    }
                }

                if (Context.MeshWorkspace.Definitions != null)
                {
                    var otherDefinitions = Context.MeshWorkspace.Definitions.Values
                        .Where(x => x.DtoType != typeof(FidelityRefinement))
                        .Select(x => x.BaseDefinition);

                    foreach (var control in otherDefinitions)
                    {
                        // Each workspace control's location is rewritten in place to the topology
                        // resolved within the full location scope before it is queued.
                        control.Location = Context.Geometry.GetTopologyLocationView(control.Location, Context.FullLocationScope).ToDto();
                        meshControls.Add(control);
                    }

                    // Map and prune.
                    var appliedGroups = new Dictionary<ITopologyView, FidelityRefinement>();

                    var fidelityGroups = Context.MeshWorkspace.Definitions.Values
                        .Select(x => x.BaseDefinition)
                        .OfType<FidelityRefinement>();

                    foreach (var refinement in fidelityGroups)
                    {
                        // Fidelity refinements are handled in the order the definitions dictionary
                        // yields them, so that order decides which refinement first claims a
                        // topology.
                        var topology = Context.Geometry.GetTopologyLocationView(refinement.Location, Context.FullLocationScope);
                        // Remove or modify topology in this definition based on what has already been taken.
                        topology = PruneExistingLocations(refinement, topology, appliedGroups);

                        // A refinement whose locations were all pruned away is dropped and never
                        // reaches the generator.
                        if (topology.Any())
                        {
                            foreach (var location in topology)
                            {
                                // Overwrites any earlier owner, so a kept location now belongs to
                                // the current refinement.
                                appliedGroups[location] = refinement;
                            }

                            // The refinement's stored location is replaced by the pruned set, so
                            // the generator only sees locations this refinement kept.
                            refinement.Location = topology.ToDto();
                            meshControls.Add(refinement);
                        }
                    }
                }

                // Strictly apply fidelity refinements after all local definitions have been mapped and applied
                var fidelityRefinements = meshControls.OfType<FidelityRefinement>();
                // Fidelity refinements from the physics-aware step and from the workspace are both
                // added here, before boundary layers and element refinements.
                foreach (var control in fidelityRefinements)
                {
                    meshGenerator.AddMeshingControl(control);
                }

                // Boundary Layers
                var boundaryLayers = meshControls.OfType<BoundaryRefinement>();
                foreach (var control in boundaryLayers)
                {
                    meshGenerator.AddMeshingControl(control);
                }

                // The global quality check is added only for Density intent with at least one
                // ElementRefinement control, and it goes in before those element refinements.
                var hasRefinements = meshControls.OfType<ElementRefinement>().Any();
                if (Context.EngineeringIntent is SimulationType.Density && hasRefinements)
                {
                    meshGenerator.AddGlobalQualityCheck();
                }

                // Need to apply this after refinement/boundary layer fidelities.
                var localMeshControls = meshControls.OfType<ElementRefinement>();
                foreach (var control in localMeshControls)
                {
                    meshGenerator.AddMeshingControl(control);
                }

                // Length of the target bounding box's Extents vector, passed as both size
                // arguments to SetGlobalControls.
                var boundingBoxDiagonal = target
                    .GetBoundingBox()
                    .Extents
                    .Magnitude;

                //  Handle Global Controls
                var useUserSettings = Context.MeshWorkspace.GlobalFidelity != null &&
                                      !(Context.MeshWorkspace.GlobalFidelity.SizeFunctionMethod is AimGlobalFidelitySettingDto.SizeFunction.ProgramControlled);

                // User global settings are used only when GlobalFidelity exists and its size
                // function is not ProgramControlled; otherwise the physics-aware step's global
                // settings apply.
                meshGenerator.SetGlobalControls(
                    Context.EngineeringIntent,
                    useUserSettings ? Context.MeshWorkspace.GlobalFidelity : Context.PhysicsAwareMeshingStep.GlobalSettings,
                    boundingBoxDiagonal,
                    boundingBoxDiagonal,
                    Context.MeshWorkspace.Fidelity);

                // Runs synchronously; the result is wrapped in a completed Task below.
                var meshOutput = meshGenerator.GenerateMesh(directory.Path, PublishMeshProgress);

                borrow.Instance.Save();

                return Task.FromResult(meshOutput);
            }

            /// <summary>
            /// Returns the subset of refinedLocation this refinement may keep, checked against the
            /// owners recorded so far in takenLocations, which this method only reads.
            /// </summary>
            private ISet<ITopologyView> PruneExistingLocations(
                FidelityRefinement fidelityRefinement,
                ISet<ITopologyView> refinedLocation,
                Dictionary<ITopologyView, FidelityRefinement> takenLocations)
            {
                var keptLocations = new HashSet<ITopologyView>();

                foreach (var location in refinedLocation)
                {
                    // A location with no owner yet is always kept.
                    if (!takenLocations.TryGetValue(location, out var takenRefinement))
                    {
                        // If it's not contained just add and continue
                        keptLocations.Add(location);
                        continue;
                    }

                    // Skip locations already taken by a refinement with a lower detail value.
                    if (takenRefinement.Detail.Value < fidelityRefinement.Detail.Value)
                    {
                        continue;
                    }

                    keptLocations.Add(location);
                }

                return keptLocations;
            }

            private void PublishMeshProgress(AnsMeshingDriver.IMeshingProgress progress)
            {
                // Nothing is logged once meshing reports an interruption.
                if (progress.IsMeshingInterrupted())
                {
                    return;
                }

                // A message is logged only when the reported heartbeat is positive and the text is
                // non-empty.
                var message = progress.GetMeshingProgressInfo(out var heartBeatTimeInSeconds);
                if (heartBeatTimeInSeconds > 0 && !string.IsNullOrEmpty(message))
                {
                    Context.Logger.LogTrace(message);
                }
            }
        }
    }
}
