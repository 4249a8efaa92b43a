/*
 * Checks two viewer computations on synthetic files: box-plot percentiles read from a CEL file,
 * and principal component analysis over CHP files. The CEL test uses powers of two, so every log2
 * intensity is a whole number and the quantiles land exactly. The PCA tests use two clearly
 * separated sample groups, then a pair of files with one non-finite signal and a file with a
 * different probeset count.
 */
using System;
using System.IO;
using System.Linq;
using TACLibrary.Analysis;
using TACPCALibrary;
using TACResources.IO;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    public class ViewersTests
    {
        [Fact]
        public void BoxPlotPercentilesOfCelAreLog2IntensityQuantiles()
        {
            // 101 cells with intensities 2^0 .. 2^100 in shuffled order: log2 values 0..100.
            float[] intensities = Enumerable.Range(0, 101).Select(k => (float)Math.Pow(2, (k * 37) % 101)).ToArray();
            // Because 101 is prime and 37 is not a multiple of it, (k*37) % 101 uses each exponent
            // 0..100 exactly once, so the file holds 101 distinct values.
            string path = Path.Combine(TestSetup.NewFolder(), "S1.CEL");
            CalvinWriter.WriteCel(path, "TestArray", 1, 101, intensities);

            // Over the sorted log2 values 0..100 the value at percentile p sits at index p, so 25,
            // 50 and 75 need no interpolation.
            PercentilesInfo p = BoxPlotDataReader.GetPercentiles(path);

            Assert.Equal(new[] { 0.0, 25, 50, 75, 100 }, new[] { p.Min, p.Percentile25, p.Median, p.Percentile75, p.Max });
        }

        [Fact]
        public void PcaSeparatesTwoGroupsOnFirstComponent()
        {
            // Six samples: three raised on the first half of the probesets, three on the second half, plus small noise.
            string folder = TestSetup.NewFolder();
            string[] names = Enumerable.Range(0, 40).Select(i => "ps" + i).ToArray();
            // A fixed seed makes the noise, and so the test, repeatable.
            Random random = new Random(7);
            string[] paths = new string[6];
            for (int s = 0; s < 6; s++)
            {
                bool groupA = s % 2 == 0;
                // Even samples get +3 on ps0..ps19 and odd samples on ps20..ps39, with noise below
                // 0.2, so group membership dominates the variance.
                float[] signals = names.Select((n, i) => 8f + ((i < 20) == groupA ? 3f : 0f) + (float)random.NextDouble() * 0.2f).ToArray();
                paths[s] = Path.Combine(folder, "S" + s + ".chp");
                CalvinWriter.WriteChp(paths[s], "TestArray", "TestArray.pgf", names, signals);
            }

            PCAResult result = PCACalculator.Compute(paths, 2);

            // The sign of a component is arbitrary, so the test takes sample 0's sign and expects
            // each even sample to share it and each odd sample to have the opposite.
            int signA = Math.Sign(result.Scores[0][0]);
            Assert.NotEqual(0, signA);
            for (int s = 0; s < 6; s++)
                Assert.Equal(s % 2 == 0 ? signA : -signA, Math.Sign(result.Scores[s][0]));
            // Shares are fractions of the total variance: PC1 should carry over 90%, PC2 should
            // not exceed PC1, and the sum stays at most 1 within rounding.
            Assert.True(result.VarianceShares[0] > 0.9);
            Assert.True(result.VarianceShares[1] <= result.VarianceShares[0]);
            Assert.True(result.VarianceShares.Sum() <= 1 + 1e-9);
        }

        [Fact]
        public void PcaRefusesFilesOfDifferentLengthsAndSkipsNonFiniteSignals()
        {
            string folder = TestSetup.NewFolder();
            string a = Path.Combine(folder, "A.chp"), b = Path.Combine(folder, "B.chp"), c = Path.Combine(folder, "C.chp");
            CalvinWriter.WriteChp(a, "TestArray", "TestArray.pgf", new[] { "x", "y", "z" }, new[] { 1f, 2f, float.NaN });
            CalvinWriter.WriteChp(b, "TestArray", "TestArray.pgf", new[] { "x", "y", "z" }, new[] { 3f, 1f, 5f });
            CalvinWriter.WriteChp(c, "TestArray", "TestArray.pgf", new[] { "x", "y" }, new[] { 3f, 1f });

            PCAResult result = PCACalculator.Compute(new[] { a, b }, 2);
            // Two samples differing by (2, -1) on the finite signals: all variance on PC1, scores +-sqrt(5)/2.
            Assert.Equal(1.0, result.VarianceShares[0], 9);
            // Each sample lies half the difference, (1, -0.5), from the mean, a distance of
            // sqrt(1.25) = sqrt(5)/2, and the two lie on opposite sides.
            Assert.Equal(Math.Sqrt(5) / 2, Math.Abs(result.Scores[0][0]), 6);
            Assert.Equal(-result.Scores[0][0], result.Scores[1][0], 6);

            // C has two probesets against three in A, so the call throws InvalidDataException
            // instead of returning a result.
            Assert.Throws<InvalidDataException>(() => PCACalculator.Compute(new[] { a, c }, 2));
        }
    }
}
