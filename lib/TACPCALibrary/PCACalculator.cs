using System;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using TACLibrary.Calvin;

namespace TACPCALibrary
{
    public class PCAResult
    {
        /// <summary>Per sample, its score on each component.</summary>
        public double[][] Scores { get; set; }

        /// <summary>Per component, its share of the total variance (0..1).</summary>
        public double[] VarianceShares { get; set; }
    }

    public static class PCACalculator
    {
        /// <summary>
        /// Reads each file's signals (CHP: log2 signals, CEL: log2 intensities), centres every
        /// signal over the samples and returns the first <paramref name="componentCount"/> components.
        /// Signals that are not finite in some sample are left out.
        /// </summary>
        public static PCAResult Compute(string[] filePaths, int componentCount)
        {
            // Every file must hold as many signals as the first, so mixing CHP and CEL files or
            // array types fails here.
            int n = filePaths.Length;
            float[][] x = new float[n][];
            for (int i = 0; i < n; i++)
            {
                x[i] = CalvinHelper.ReadSignals(filePaths[i], out _);
                if (x[i].Length != x[0].Length)
                    throw new InvalidDataException(string.Format(
                        "{0} holds {1} signals but {2} holds {3}; PCA needs files of one kind and one array type.",
                        Path.GetFileName(filePaths[i]), x[i].Length, Path.GetFileName(filePaths[0]), x[0].Length));
            }

            // Centre each finite signal over the samples; mark the others to be left out.
            int p = x[0].Length;
            bool[] use = new bool[p];
            for (int f = 0; f < p; f++)
            {
                double sum = 0;
                bool finite = true;
                // The scan stops at the first value that is not finite; that signal is then
                // skipped in every sample.
                for (int i = 0; i < n && finite; i++)
                {
                    finite = !float.IsNaN(x[i][f]) && !float.IsInfinity(x[i][f]);
                    sum += x[i][f];
                }
                use[f] = finite;
                if (finite)
                {
                    // Example: values 1, 2 and 6 in three samples have mean 3 and become -2, -1
                    // and 3.
                    float mean = (float)(sum / n);
                    for (int i = 0; i < n; i++)
                        x[i][f] -= mean;
                }
            }

            // The eigenvectors of the samples' Gram matrix give the scores; its eigenvalues the variances.
            double[,] gram = new double[n, n];
            // Using the n×n Gram matrix instead of the p×p covariance keeps the cost in the number
            // of samples; only the lower triangle is summed, then mirrored.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j <= i; j++)
                {
                    double s = 0;
                    float[] a = x[i], b = x[j];
                    for (int f = 0; f < p; f++)
                        if (use[f]) s += (double)a[f] * b[f];
                    gram[i, j] = gram[j, i] = s;
                }
            }

            Evd<double> evd = Matrix<double>.Build.DenseOfArray(gram).Evd(Symmetricity.Symmetric);
            // Rounding can give tiny negative eigenvalues; clamping keeps the square roots below
            // defined.
            double[] eigen = evd.EigenValues.Select(c => Math.Max(c.Real, 0)).ToArray();
            double total = eigen.Sum();
            // Asking for more components than there are samples returns n.
            int[] order = Enumerable.Range(0, n).OrderByDescending(k => eigen[k]).Take(Math.Min(componentCount, n)).ToArray();

            // Shares divide by the sum of all eigenvalues: 6, 3 and 1 give 0.6, 0.3 and 0.1.
            PCAResult result = new PCAResult
            {
                VarianceShares = order.Select(k => total > 0 ? eigen[k] / total : 0).ToArray(),
                Scores = new double[n][]
            };
            for (int i = 0; i < n; i++)
                result.Scores[i] = order.Select(k => evd.EigenVectors[i, k] * Math.Sqrt(eigen[k])).ToArray();

            return result;
        }
    }
}
