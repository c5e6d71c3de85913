// Stands in for the symmetric eigensolver the PELLANOR plugin ships (Geometric Tools style): eigenvalues and
// eigenvectors of a real symmetric matrix by cyclic Jacobi rotations. Visible from PELLANOR.Aerodynamics.Airfoils,
// where OrthogonalPlaneFit calls it without a using.
using System;

namespace PELLANOR.Aerodynamics.Airfoils
{
    public class SymmetricEigenSolver
    {
        public enum SortType
        {
            Decreasing
        }

        private readonly int _size;
        private readonly int _maxIterations;
        private readonly double[] _eigenvalues;
        private readonly double[,] _eigenvectors;

        public SymmetricEigenSolver(int size, int maxIterations)
        {
            _size = size;
            _maxIterations = maxIterations;
            _eigenvalues = new double[size];
            _eigenvectors = new double[size, size];
        }

        /// <summary>
        /// Solves the matrix given row by row. Returns the number of sweeps it took (at least 1), or int.MaxValue when
        /// it did not converge within the iteration limit.
        /// </summary>
        public int Solve(double[] input, SortType sortType)
        {
            int n = _size;
            var a = new double[n, n];
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                {
                    a[r, c] = input[r * n + c];
                    _eigenvectors[r, c] = r == c ? 1.0 : 0.0;
                }
            }

            double scale = 0;
            foreach (double value in a) scale = Math.Max(scale, Math.Abs(value));
            int result = int.MaxValue;
            for (int iteration = 1; iteration <= _maxIterations; iteration++)
            {
                double off = 0;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                        off += a[p, q] * a[p, q];
                if (off <= 1e-30 * Math.Max(scale * scale, double.Epsilon))
                {
                    result = iteration;
                    break;
                }

                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                        Rotate(a, p, q);
            }

            for (int i = 0; i < n; i++) _eigenvalues[i] = a[i, i];
            Sort(sortType);
            return result;
        }

        /// <summary>The unit eigenvector of the c-th eigenvalue in the sorted order.</summary>
        public double[] GetEigenvector(int c)
        {
            var vector = new double[_size];
            for (int r = 0; r < _size; r++) vector[r] = _eigenvectors[r, c];
            return vector;
        }

        /// <summary>One Jacobi rotation that zeroes a[p, q].</summary>
        private void Rotate(double[,] a, int p, int q)
        {
            if (a[p, q] == 0) return;
            double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
            double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
            double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
            for (int k = 0; k < _size; k++)
            {
                double akp = a[k, p], akq = a[k, q];
                a[k, p] = c * akp - s * akq;
                a[k, q] = s * akp + c * akq;
            }
            for (int k = 0; k < _size; k++)
            {
                double apk = a[p, k], aqk = a[q, k];
                a[p, k] = c * apk - s * aqk;
                a[q, k] = s * apk + c * aqk;
            }
            for (int k = 0; k < _size; k++)
            {
                double vkp = _eigenvectors[k, p], vkq = _eigenvectors[k, q];
                _eigenvectors[k, p] = c * vkp - s * vkq;
                _eigenvectors[k, q] = s * vkp + c * vkq;
            }
        }

        private void Sort(SortType sortType)
        {
            // Selection sort of the eigenvalues, largest first, carrying their eigenvector columns along.
            for (int i = 0; i < _size - 1; i++)
            {
                int best = i;
                for (int j = i + 1; j < _size; j++)
                    if (_eigenvalues[j] > _eigenvalues[best]) best = j;
                if (best == i) continue;
                (_eigenvalues[i], _eigenvalues[best]) = (_eigenvalues[best], _eigenvalues[i]);
                for (int r = 0; r < _size; r++)
                    (_eigenvectors[r, i], _eigenvectors[r, best]) = (_eigenvectors[r, best], _eigenvectors[r, i]);
            }
        }
    }
}
