/*
 * Computes default meshing parameters from an engineering intent, a solution fidelity and, for
 * sizes, the model assembly diagonal. CalculateMaxFaceSize is the core. Fluids pass a resolution
 * and relevance lookup through a quadratic scale, while structural intents divide the diagonal by
 * a factor that depends on fidelity. Max, min and proximity sizes are all derived from that face
 * size, and angle, growth rate, gap cells and boundary layers come from fixed tables. The size and
 * angle methods throw ArgumentException for any fidelity outside the five handled values.
 */
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Components;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using System;
using static Melmedex.Artemis.Common.Util.MathUtil;

namespace Melmedex.Artemis.Mesh.Hydra.Util
{
    public static class MeshingDefaultsUtil
    {
        #region Default calculations
        public enum EngineeringIntent
        {
            Structural,
            StructuralWithThinParts,
            Fluids
        }

        /// <summary>
        /// Worked fluids example with diagonal 100: Local gives 12.5, Coarse about 4.98, Standard
        /// about 3.86, High about 1.93 and Fine 1.0. For structural intents, Standard gives 100/20
        /// = 5.
        /// </summary>
        public static double CalculateMaxFaceSize(EngineeringIntent intent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {
            if (intent == EngineeringIntent.Fluids)
            {
                // Fidelity maps to resolution 0, 2, 3, 5 or 7. Resolution then selects both the
                // relevance-center mode and the relevance value.
                int resolution = GetMeshResolutionForPhysicsFidelity(fidelity);
                uint defRelevanceCenter = GetDefaultRelevanceCenterForMeshResolution(resolution);
                double defRelevance = GetDefaultRelevanceForResolution(resolution);

                // 0.25*0.25 makes the base size 1/16 of the diagonal, for example 6.25 for a
                // diagonal of 100.
                double maxSizeAsPercentOfModelDiagonal = modelAssemblyDiagonal * (0.25 * 0.25);

                double adjustedRelevance;
                // Negative relevance is scaled by 1.3 and positive relevance by 0.7, both offset
                // by 0.3. So relevance -1 gives -1.0, 0 gives 0.3, 0.5 gives 0.65 and 1 gives 1.0.
                if (defRelevance < 0)
                {
                    adjustedRelevance = 0.3 + defRelevance * 1.3;
                }
                else
                {
                    adjustedRelevance = 0.3 + defRelevance * 0.7;
                }

                // Quadratic in adjusted relevance. -1.0 gives 2.0, 0.3 gives 0.7975, 0.65 gives
                // 0.618125 and 1.0 gives 0.5.
                double maxSizeScale = 1.0 - 0.75 * adjustedRelevance + 0.25 * (adjustedRelevance * adjustedRelevance);

                double maxFaceSize = maxSizeScale * maxSizeAsPercentOfModelDiagonal;

                // Center 0 keeps the scaled size and center 1 halves it. Centers 2 and 3 replace
                // it entirely with the diagonal divided by an element count.
                if (defRelevanceCenter == 1)
                {
                    maxFaceSize *= 0.5;
                }
                else if (defRelevanceCenter == 2)
                {
                    // With adjusted relevance 1.0 this is 10*(4.5+5.5) = 100 elements, so the size
                    // becomes diagonal/100.
                    float demandedElements = (float)(10 * (4.5 * adjustedRelevance + 5.5));
                    maxFaceSize = modelAssemblyDiagonal / demandedElements;
                }
                else if (defRelevanceCenter == 3)
                {
                    float demandedElements = (float)(10 * (4.5 * adjustedRelevance + 5.5));
                    maxFaceSize = modelAssemblyDiagonal / demandedElements;
                }

                return maxFaceSize;
            }
            else // structural
            {
                // The divisor starts at 12 for thin parts and 4 otherwise, then is multiplied by
                // 2, 4, 5, 7 or 10 by fidelity. For example, thin parts at Fine gives 120, and
                // plain structural at Standard gives 20.
                var bboxDiagonalFractionDivider = intent == EngineeringIntent.StructuralWithThinParts ? 12 : 4;
                switch (fidelity)
                {
                    case SolutionFidelity.Local:
                        bboxDiagonalFractionDivider *= 2;
                        break;
                    case SolutionFidelity.Coarse:
                        bboxDiagonalFractionDivider *= 4;
                        break;
                    case SolutionFidelity.Standard:
                        bboxDiagonalFractionDivider *= 5;
                        break;
                    case SolutionFidelity.High:
                        bboxDiagonalFractionDivider *= 7;
                        break;
                    case SolutionFidelity.Fine:
                        bboxDiagonalFractionDivider *= 10;
                        break;
                    default:
                        throw new ArgumentException("Unknown Physics Fidelity");
                }
                return modelAssemblyDiagonal / bboxDiagonalFractionDivider;
            }
        }

        private static int GetMeshResolutionForPhysicsFidelity(SolutionFidelity fidelity)
        {
            switch (fidelity)
            {
                case SolutionFidelity.Local:
                    return 0;
                case SolutionFidelity.Coarse:
                    return 2;
                case SolutionFidelity.Standard:
                    return 3;
                case SolutionFidelity.High:
                    return 5;
                case SolutionFidelity.Fine:
                    return 7;
                default:
                    throw new ArgumentException("Unknown Physics Fidelity");
            }
        }

        /// <summary>
        /// Maps resolution to the relevance-center mode used in CalculateMaxFaceSize. Resolutions 5
        /// and 6 give 1, resolution 7 gives 2, and every other value gives 0.
        /// </summary>
        private static uint GetDefaultRelevanceCenterForMeshResolution(int resolution)
        {
            switch (resolution)
            {
                case 0:
                    return 0;
                case 1:
                    return 0;
                case 2:
                    return 0;
                case 3:
                    return 0;
                case 4:
                    return 0;
                case 5:
                    return 1;
                case 6:
                    return 1;
                case 7:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Relevance values lie in -1.0..1.0, which keeps the adjusted relevance in -1.0..1.0.
        /// Unlisted resolutions fall back to 0.
        /// </summary>
        private static double GetDefaultRelevanceForResolution(int resolution)
        {
            switch (resolution)
            {
                case 0:
                    return -1.0;
                case 1:
                    return -0.5;
                case 2:
                    return 0.0;
                case 3:
                    return 0.5;
                case 4:
                    return 1.0;
                case 5:
                    return 0.5;
                case 6:
                    return 1.0;
                case 7:
                    return 1.0;
                default:
                    return 0;
            }
        }

        public static double CalculateMaxSize(EngineeringIntent intent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {
            var maxFaceSize = CalculateMaxFaceSize(intent, modelAssemblyDiagonal, fidelity);
            // Fluids use the face size as the max size, while structural intents double it. For
            // example, structural Standard with diagonal 100 gives 5 × 2 = 10.
            return (intent == EngineeringIntent.Fluids ? 1.0 : 2.0) * maxFaceSize;
        }

        public static double CalculateMinSize(EngineeringIntent intent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {
            var maxFaceSize = CalculateMaxFaceSize(intent, modelAssemblyDiagonal, fidelity);
            // Min size is 2% of the max face size, for example 0.1 when the face size is 5.
            return 0.02 * maxFaceSize;
        }

        /// <summary>
        /// Proximity min size equals the min size for every input.
        /// </summary>
        public static double CalculateProximityMinSize(EngineeringIntent intent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {
            return CalculateMinSize(intent, modelAssemblyDiagonal, fidelity);
        }

        /// <summary>
        /// The angle tables are in degrees and converted to radians on return. Fluids use smaller
        /// angles than structural intents at each fidelity.
        /// </summary>
        public static double CalculateCurvatureNormalAngle(EngineeringIntent intent, SolutionFidelity fidelity)
        {
            double deg;
            if (intent == EngineeringIntent.Fluids)
            {
                switch (fidelity)
                {
                    case SolutionFidelity.Local:
                        deg = 36.0;
                        break;
                    case SolutionFidelity.Coarse:
                        deg = 24.0;
                        break;
                    case SolutionFidelity.Standard:
                        deg = 18.0;
                        break;
                    case SolutionFidelity.High:
                        deg = 15.0;
                        break;
                    case SolutionFidelity.Fine:
                        deg = 12.0;
                        break;
                    default:
                        throw new ArgumentException("Invalid Physics Fidelity; use a value between 1-5");
                }
            }
            else
            {
                switch (fidelity)
                {
                    case SolutionFidelity.Local:
                        deg = 70.0;
                        break;
                    case SolutionFidelity.Coarse:
                        deg = 51.0;
                        break;
                    case SolutionFidelity.Standard:
                        deg = 45.0;
                        break;
                    case SolutionFidelity.High:
                        deg = 36.0;
                        break;
                    case SolutionFidelity.Fine:
                        deg = 30.0;
                        break;
                    default:
                        throw new ArgumentException("Invalid Physics Fidelity; use a value between 1-5");
                }
            }
            return DegToRad(deg);
        }

        /// <summary>
        /// Structural gives 1.85, thin-part structural gives 1.5, and Fluids falls through to the
        /// default of 1.2.
        /// </summary>
        public static double CalculateGrowthRate(EngineeringIntent intent)
        {
            switch (intent)
            {
                case EngineeringIntent.Structural:
                    return 1.85;
                case EngineeringIntent.StructuralWithThinParts:
                    return 1.5;
                default:
                    return 1.2;
            }
        }

        /// <summary>
        /// Gives one cell across a gap for every intent and fidelity.
        /// </summary>
        public static int CalculateNumberOfCellsAcrossGap(EngineeringIntent intent, SolutionFidelity fidelity)
        {
            return 1;
        }

        public static int CalculateNumberOfBoundaryLayers(EngineeringIntent intent, SolutionFidelity fidelity)
        {
            // Fluids at High or Fine (resolutions 5 and 7) get 5 layers and other fluids
            // fidelities get 3. Structural intents always get 1.
            if (intent == EngineeringIntent.Fluids)
            {
                var meshResolution = GetMeshResolutionForPhysicsFidelity(fidelity);
                switch (meshResolution)
                {
                    case 5:
                    case 6:
                    case 7:
                        return 5;
                }
                return 3;
            }
            return 1;
        }
        #endregion
    }
}
