/*
 * Runs the fidelity, boundary-layer and element refinement Hydra handlers over the Boxes geometry
 * and checks, field by field, the mesh controls they append. Each test builds a request, lets a
 * new handler write into the test's control collection, and reads the newest control back through
 * Field or Sources. Those helpers index a control's data by the numeric value of a structure enum
 * member. xUnit makes a new class instance for each test, so the collection starts empty every
 * time.
 */
using System;
using System.Linq;
using Melmedex.Artemis.Host;
using Melmedex.Artemis.Mesh.Hydra.Handlers.Operations.Generate.ControlHandlers;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.JIDL.Common.Interop.AnsStdObjects;
using Melmedex.JIDL.Common.Interop.AnsStdObjects.ANSSTDOBJECTSLib;
using Melmedex.JIDL.Common.Interop.DSObjectTypes;
using Melmedex.JIDL.Runtime.InteropServices.Native.Marshalling;
using Xunit;
using Definition = Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh.BoundaryRefinementDefinition;
using F = Melmedex.JIDL.Common.Interop.DSObjectTypes.DSMeshRefine2FieldStructure;
using L = Melmedex.JIDL.Common.Interop.DSObjectTypes.DSMeshBoundaryLayerControlStructure;
using Local = Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh.FidelityRefinementSizingFunction.LocalSizeFunction;
using Source = Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh.FidelityRefinementSizingFunction.LocalSizeFunction.UserDefined.ProximityLocalFunction.Source;

namespace Hydra.Tests
{
    public class ControlHandlerTests
    {
        private readonly GeometryView _geometry = Boxes.Geometry();
        /// <summary>
        /// Holds every control made during one test and is indexed from 1, so the newest control
        /// sits at index Count.
        /// </summary>
        private readonly AnsMeshControlColl _controls = new AnsMeshControlColl();

        [Fact]
        public void FidelityOnEdgesSizesTheEdges()
        {
            var control = Fidelity(new Local.ProgramControlled(), Behavior.Hard, 111);
            // The detail is replaced by 0.0005 in a unit of factor 1 and is expected in the
            // geometry's millimetres as 0.0005 * 1 / 0.001 = 0.5. The precision of 9 decimal
            // places absorbs rounding in that division.
            control.Detail = new Quantity { Value = 0.0005, Unit = new() { Factor = 1 } };

            AnsMeshControl created = Create(control);

            Assert.Equal(DSMeshControls.DS_CONTROLTYPE_REFINE2, created.ControlType);
            Assert.Equal(0, created.SubType);
            Assert.Equal(0.5, (double)Field(created, F.DSRefine2Edge_ElementSize), 9);
            // Fields come back boxed, so each expected entry must match in type as well as value:
            // an int 0 does not equal a boxed double 0.0.
            Assert.Equal(new object[] { 0, 4, 2, 1.2, 1 }, new[] { F.DSRefine2Edge_Method, F.DSRefine2SizeMethod, F.DSRefine2EdgeAdvanced_SizeMethod, F.DSRefine2EdgeAdvanced_GrowthRate, F.DSRefine2LocalSizingMethod }.Select(f => Field(created, f)));
            Assert.Equal(10u, Assert.Single(created.References).m_id);
            Assert.Equal((10u, 9u), Assert.Single(created.Topologies));
        }

        [Fact]
        public void FidelityOnFacesSizesTheElementsSoftly()
        {
            AnsMeshControl created = Create(Fidelity(new Local.ProgramControlled(), Behavior.Soft, 111, 101));

            Assert.Equal((int)DSMeshRefine2Type.DSRefine2Elements, created.SubType);
            // The detail is still Mm(2) from the Fidelity helper, already in the geometry's unit,
            // so the element size reads 2.0 unchanged.
            Assert.Equal(2.0, Field(created, F.DSRefine2Elements_ElementSize));
            Assert.Equal(0, Field(created, F.DSRefine2LocalSizingMethod));
            // With soft behaviour the edge growth-rate field is never written and reads null.
            Assert.Null(Field(created, F.DSRefine2EdgeAdvanced_GrowthRate));
            Assert.Equal(2, created.References.Count);
        }

        [Fact]
        public void FidelityFunctionMethodCodesFollowTheSubFunctions()
        {
            // The normal angle carries no unit at all, yet it is expected back as 0.3, so this
            // value must pass through without conversion.
            var curvature = new Local.UserDefined.CurvatureLocalFunction { CurvatureNormalAngle = new Quantity { Value = 0.3 } };
            var proximity = new Local.UserDefined.ProximityLocalFunction { ProximityMinimumSize = Boxes.Mm(0.1), NumberCellsAcrossGap = 4, SizeFunctionSource = Source.Edges };

            AnsMeshControl none = Create(Fidelity(new Local.UserDefined { GrowthRate = 1.3 }, Behavior.Hard, 111));
            AnsMeshControl curved = Create(Fidelity(new Local.UserDefined { Curvature = curvature }, Behavior.Hard, 101));
            AnsMeshControl near = Create(Fidelity(new Local.UserDefined { Proximity = proximity }, Behavior.Hard, 101));
            AnsMeshControl both = Create(Fidelity(new Local.UserDefined { Curvature = curvature, Proximity = proximity }, Behavior.Hard, 101));

            // The expected method codes add up like flags: neither sub-function gives 0, curvature
            // 1, proximity 2 and both 3. The single growth rate of 1.3 lands in both the elements
            // and the edge growth-rate fields.
            Assert.Equal(new object[] { 0, 1.3, 1.3 }, new[] { F.DSRefine2ElementsAdvanced_FunctionMethod, F.DSRefine2ElementsAdvanced_GrowthRate, F.DSRefine2EdgeAdvanced_GrowthRate }.Select(f => Field(none, f)));
            // Fields of a sub-function that is not set read null.
            Assert.Equal(new object[] { 1, 0.3, null }, new[] { F.DSRefine2ElementsAdvanced_FunctionMethod, F.DSRefine2ElementsAdvanced_CurvatureNormalAngle, F.DSRefine2ElementsAdvanced_ProximityMin }.Select(f => Field(curved, f)));
            Assert.Equal(new object[] { 2, null, 0.1, 4, 1 }, new[] { F.DSRefine2ElementsAdvanced_FunctionMethod, F.DSRefine2ElementsAdvanced_CurvatureNormalAngle, F.DSRefine2ElementsAdvanced_ProximityMin, F.DSRefine2ElementsAdvanced_ProximityNumberElementsInGap, F.DSRefine2ElementsAdvanced_ProximitySourceMethod }.Select(f => Field(near, f)));
            Assert.Equal(new object[] { 3, 0.3, 0.1, 4, 1 }, new[] { F.DSRefine2ElementsAdvanced_FunctionMethod, F.DSRefine2ElementsAdvanced_CurvatureNormalAngle, F.DSRefine2ElementsAdvanced_ProximityMin, F.DSRefine2ElementsAdvanced_ProximityNumberElementsInGap, F.DSRefine2ElementsAdvanced_ProximitySourceMethod }.Select(f => Field(both, f)));
        }

        [Fact]
        public void FidelityProximitySourcesMapToCodes()
        {
            // Each call appends a whole new control to the shared collection and returns only its
            // proximity source code.
            int Code(Source source) => (int)Field(Create(Fidelity(new Local.UserDefined { Proximity = new() { ProximityMinimumSize = Boxes.Mm(1), SizeFunctionSource = source } }, Behavior.Hard, 101)), F.DSRefine2ElementsAdvanced_ProximitySourceMethod);

            // BoundingBox and Vertices share the code 0.
            Assert.Equal(new[] { 0, 1, 2, 0 }, new[] { Source.BoundingBox, Source.Edges, Source.Faces, Source.Vertices }.Select(Code));
            // A value outside the enum makes the handler throw rather than fall back to a default
            // code.
            Assert.Throws<ArgumentOutOfRangeException>(() => Code((Source)9));
        }

        [Fact]
        public void BoundaryLayerModesWriteTheirFields()
        {
            // A MaximumThickness of 0.002 in a unit of factor 1 should give a total height of
            // 0.002 / 0.001 = 2 mm. The Boxes.Mm values below are already in millimetres and pass
            // through unchanged.
            AnsMeshControl total = Layers(new Definition.TotalThickness { NumberOfLayers = 3, MaximumThickness = new Quantity { Value = 0.002, Unit = new() { Factor = 1 } }, GrowthRate = 1.2 });
            AnsMeshControl first = Layers(new Definition.FirstLayerThickness { MaximumLayers = 4, FirstLayerHeight = Boxes.Mm(0.1), GrowthRate = 1.3 });
            AnsMeshControl smooth = Layers(new Definition.SmoothTransition { MaximumLayers = 5, TransitionRatio = 0.27, GrowthRate = 1.4 });
            AnsMeshControl firstRatio = Layers(new Definition.FirstAspectRatio { MaximumLayers = 6, AspectRatio = 5, GrowthRate = 1.5 });
            AnsMeshControl lastRatio = Layers(new Definition.LastAspectRatio { MaximumLayers = 7, FirstLayerHeight = Boxes.Mm(0.2), AspectRatio = 20 });

            // For the total-thickness mode, raw data indices 0 to 3 are compared instead of named
            // fields.
            Assert.Equal(new object[] { 1, 0, 3, 1.2 }, new[] { 0, 1, 2, 3 }.Select(i => total.GetData(i).GetValue()));
            Assert.Equal(2.0, (double)Field(total, L.DSMeshBoundaryLayerCtrl_TotalHeight), 9);
            Assert.Equal(new object[] { 1, 0.1, 4, 1.3 }, new[] { L.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, L.DSMeshBoundaryLayerCtrl_FirstLayerHeight, L.DSMeshBoundaryLayerCtrl_MaximumLayers, L.DSMeshBoundaryLayerCtrl_GrowthRate }.Select(f => Field(first, f)));
            Assert.Equal(new object[] { 2, 0.27, 5, 1.4 }, new[] { L.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, L.DSMeshBoundaryLayerCtrl_TransitionRatio, L.DSMeshBoundaryLayerCtrl_MaximumLayers, L.DSMeshBoundaryLayerCtrl_GrowthRate }.Select(f => Field(smooth, f)));
            // AspectRatio is set as 5 but read as the double 5.0, like 20 below, because the boxed
            // values must match in type.
            Assert.Equal(new object[] { 3, 5.0, 6, 1.5 }, new[] { L.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, L.DSMeshBoundaryLayerCtrl_FirstAspectRatio, L.DSMeshBoundaryLayerCtrl_MaximumLayers, L.DSMeshBoundaryLayerCtrl_GrowthRate }.Select(f => Field(firstRatio, f)));
            // The last-aspect-ratio mode writes no growth rate, so its growth-rate field reads
            // null.
            Assert.Equal(new object[] { 4, 0.2, 7, 20.0, null }, new[] { L.DSMeshBoundaryLayerCtrl_LayerDefinitionMethod, L.DSMeshBoundaryLayerCtrl_FirstLayerHeight, L.DSMeshBoundaryLayerCtrl_MaximumLayers, L.DSMeshBoundaryLayerCtrl_LastAspectRatio, L.DSMeshBoundaryLayerCtrl_GrowthRate }.Select(f => Field(lastRatio, f)));
        }

        [Fact]
        public void BoundaryLayersListTheFacesOfEachBody()
        {
            // Ids 101 and 102 are expected on body 1 and 201 on body 2. Id 111 appears in neither
            // control's source list.
            var control = new BoundaryRefinement { Location = Boxes.At(101, 102, 201, 111), DefineBy = new Definition.SmoothTransition { MaximumLayers = 2 } };

            new BoundaryRefinementHydraHandler(_geometry).CreateControl(_controls, control);

            Assert.Equal(2, _controls.Count);
            // The two controls sit at indices 1 and 2. ToDictionary keys them by their single
            // reference id, here the body id, and would throw if both had the same one.
            var byBody = Enumerable.Range(1, 2).Select(i => (AnsMeshControl)_controls[i]).ToDictionary(c => Assert.Single(c.References).m_id);
            Assert.Equal(new uint[] { 101, 102 }, Sources(byBody[1]));
            Assert.Equal(new uint[] { 201 }, Sources(byBody[2]));
            Assert.Equal((10u, 1u), Assert.Single(byBody[1].Topologies));
            Assert.Equal((10u, 2u), Assert.Single(byBody[2].Topologies));
        }

        [Fact]
        public void ZeroBoundaryLayersCreateNoControl()
        {
            // A layer count of 0 adds no control at all, not an empty one.
            var control = new BoundaryRefinement { Location = Boxes.At(101, 201), DefineBy = new Definition.TotalThickness { NumberOfLayers = 0 } };

            new BoundaryRefinementHydraHandler(_geometry).CreateControl(_controls, control);

            Assert.Equal(0, _controls.Count);
        }

        [Fact]
        public void TetrahedronRefinementRefinesFully()
        {
            AnsMeshControl created = Refine(ElementRefinementShapeDefinition.Tetrahedrons, MidsideNodeSettings.Dropped);

            Assert.Equal(DSMeshControls.DS_CONTROLTYPE_REFINE, created.ControlType);
            // Data indices 0 to 2 hold the refinement type, the refinement level and 0, as raw
            // values.
            Assert.Equal(new object[] { (int)DSMeshRefineType.DS_TETREFINEMENT, (int)DSMeshRefineLevel.DS_FULLREFINE, 0 }, new[] { 0, 1, 2 }.Select(i => created.GetData(i).GetValue()));
            Assert.Equal(10u, Assert.Single(created.References).m_id);
            Assert.Equal((10u, 3u), Assert.Single(created.Topologies));
        }

        [Fact]
        public void AutomaticRefinementNeedsKeptOrDroppedMidsideNodes()
        {
            AnsMeshControl kept = Refine(ElementRefinementShapeDefinition.Automatic, MidsideNodeSettings.Kept);
            AnsMeshControl active = Refine(ElementRefinementShapeDefinition.Automatic, MidsideNodeSettings.Active);

            Assert.Equal((int)DSMeshRefineType.DS_AUTOMATIC_REFINEMENT, Field(kept, DSMeshRefineControlStructure.DSMeshRefineType));
            Assert.Equal(1, Field(kept, DSMeshRefineControlStructure.DSMeshRefineLevelSize));
            Assert.Single(kept.References);
            // With Active midside nodes a REFINE control is still appended, but it carries no data
            // and no references. Kept, by contrast, gives an automatic refinement of level size 1.
            Assert.Equal(DSMeshControls.DS_CONTROLTYPE_REFINE, active.ControlType);
            Assert.Equal(0, active.GetDataLength());
            Assert.Empty(active.References);
        }

        /// <summary>
        /// Every fidelity request gets a 2 mm detail, the location of the given ids, and the chosen
        /// sizing function and behaviour. Tests that need another detail overwrite it after the
        /// call.
        /// </summary>
        private static FidelityRefinement Fidelity(Local function, Behavior behavior, params ulong[] ids) => new FidelityRefinement
        {
            Location = Boxes.At(ids),
            Detail = Boxes.Mm(2),
            SizingFunction = new FidelityRefinementSizingFunction { SizeFunctionMethod = function },
            SizingBehavior = behavior,
        };

        /// <summary>
        /// Convert.ToInt32 turns the structure enum member into its data index. The value comes
        /// back as an object, and as null for a field the handler never set.
        /// </summary>
        private static object Field(IAnsMeshControl control, Enum field) => control.GetData(Convert.ToInt32(field)).GetValue();

        /// <summary>
        /// The boundary-layer source field holds an ILongs collection indexed from 1. It is copied
        /// here into an array in stored order, because the tests compare order.
        /// </summary>
        private static uint[] Sources(AnsMeshControl control)
        {
            var collection = (ILongs)control.GetDataDISP((int)L.DSMeshBoundaryLayerCtrl_BoundaryLayerSource);
            return Enumerable.Range(1, collection.Count).Select(i => collection[i]).ToArray();
        }

        /// <summary>
        /// Assumes CreateControl appends exactly one control at the end, so that control can be
        /// read at index Count.
        /// </summary>
        private AnsMeshControl Create(FidelityRefinement control)
        {
            new FidelityRefinementHydraHandler(_geometry).CreateControl(_controls, control);
            return (AnsMeshControl)_controls[_controls.Count];
        }

        private AnsMeshControl Layers(Definition definition)
        {
            // Only id 101 is given, so each layer mode yields the single control read below.
            new BoundaryRefinementHydraHandler(_geometry).CreateControl(_controls, new BoundaryRefinement { Location = Boxes.At(101), DefineBy = definition });
            return (AnsMeshControl)_controls[_controls.Count];
        }

        private AnsMeshControl Refine(ElementRefinementShapeDefinition shape, MidsideNodeSettings midside)
        {
            // Midside nodes are set on the request itself, which is what the automatic-refinement
            // test varies.
            new ElementRefinementHydraHandler(_geometry).CreateControl(_controls, new ElementRefinement { Location = Boxes.At(101), Shape = shape, MidsideNodes = midside });
            return (AnsMeshControl)_controls[_controls.Count];
        }
    }
}
