/*
 * Checks the static meshing default calculators against fixed expected values for the Structural
 * and Fluids intents. It also checks that fidelity values cast from unlisted integers raise
 * ArgumentException. Size calculators are called with a size argument of 1.0, so each expected
 * number is the calculator's output for that input. The last argument of the double asserts is the
 * number of decimal places compared.
 */
using System;
using Melmedex.Artemis.Mesh.Hydra.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Xunit;
using static Melmedex.Artemis.Mesh.Hydra.Util.MeshingDefaultsUtil;

namespace Hydra.Tests
{
    public class MeshingDefaultsUtilTests
    {
        [Fact]
        public void StructuralStandardDefaultsFollowTheDiagonal()
        {
            Assert.Equal(0.05, CalculateMaxFaceSize(EngineeringIntent.Structural, 1.0, SolutionFidelity.Standard), 12);
            // StructuralWithThinParts expects 1/60, which is a third of the 0.05 that Structural
            // gives at the same fidelity.
            Assert.Equal(1.0 / 60, CalculateMaxFaceSize(EngineeringIntent.StructuralWithThinParts, 1.0, SolutionFidelity.Standard), 12);
            Assert.Equal(0.1, CalculateMaxSize(EngineeringIntent.Structural, 1.0, SolutionFidelity.Standard), 12);
            Assert.Equal(0.001, CalculateMinSize(EngineeringIntent.Structural, 1.0, SolutionFidelity.Standard), 12);
            // The curvature angle is expected in radians: 45 degrees times pi over 180.
            Assert.Equal(45 * Math.PI / 180, CalculateCurvatureNormalAngle(EngineeringIntent.Structural, SolutionFidelity.Standard), 12);
            Assert.Equal(1.85, CalculateGrowthRate(EngineeringIntent.Structural));
            // Structural expects a single boundary layer even at Fine fidelity.
            Assert.Equal(1, CalculateNumberOfBoundaryLayers(EngineeringIntent.Structural, SolutionFidelity.Fine));
        }

        [Fact]
        public void FluidsDefaultsScaleByRelevance()
        {
            // Fluids at Standard expects 0.0386, checked to 4 places, and High expects 0.0193,
            // half of it.
            Assert.Equal(0.0386, CalculateMaxFaceSize(EngineeringIntent.Fluids, 1.0, SolutionFidelity.Standard), 4);
            Assert.Equal(0.01, CalculateMaxFaceSize(EngineeringIntent.Fluids, 1.0, SolutionFidelity.Fine), 6);
            Assert.Equal(0.0193, CalculateMaxFaceSize(EngineeringIntent.Fluids, 1.0, SolutionFidelity.High), 4);
            Assert.Equal(12 * Math.PI / 180, CalculateCurvatureNormalAngle(EngineeringIntent.Fluids, SolutionFidelity.Fine), 12);
            Assert.Equal(5, CalculateNumberOfBoundaryLayers(EngineeringIntent.Fluids, SolutionFidelity.High));
            Assert.Equal(3, CalculateNumberOfBoundaryLayers(EngineeringIntent.Fluids, SolutionFidelity.Standard));
        }

        [Fact]
        public void UnknownFidelityIsRejected()
        {
            // The integers 9, 0 and 6 are cast to SolutionFidelity, and each call is expected to
            // throw ArgumentException rather than return a value.
            Assert.Throws<ArgumentException>(() => CalculateMaxFaceSize(EngineeringIntent.Structural, 1.0, (SolutionFidelity)9));
            Assert.Throws<ArgumentException>(() => CalculateMaxFaceSize(EngineeringIntent.Fluids, 1.0, (SolutionFidelity)0));
            Assert.Throws<ArgumentException>(() => CalculateCurvatureNormalAngle(EngineeringIntent.Fluids, (SolutionFidelity)6));
        }
    }
}
