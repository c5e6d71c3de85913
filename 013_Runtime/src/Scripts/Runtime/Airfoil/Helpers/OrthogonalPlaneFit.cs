using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PELLANOR.Aerodynamics.Airfoils
{
    /// <summary>
    /// Finds a best-fit plane to a series of data points by finding a vector normal to X, Y, and Z axes independantly in
    /// three dimensional space, then taking the euclidian average of those normals, weighting the X normal by the product
    /// of the values of Y and Z components of that normal, the Y by the values of X and Z, and the Z by the values of X
    /// and Y. <see href="http://stackoverflow.com/a/6574345"/>
    /// Converted from VB.NET to C# using: http://codeconvert.net/vb-to-c-converter
    /// </summary>
    public class OrthogonalPlaneFit
    {
        public Vector3 Origin;
        public Vector3 Normal;

        // Note that this "normal" is unlikely to be of magnitude 1. If you require a unit normal, use Vector3.normalized
        public bool ResultValid;

        public OrthogonalPlaneFit(IEnumerable<Vector3> points)
        {
            Origin = Vector3.zero;
            int cnt = 0;
            foreach (Vector3 v in points)
            {
                Origin = Origin + v;
                cnt += 1;
            }

            double coordDivisor = 1.0 / cnt;
            Origin = (float) coordDivisor * Origin;
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (Vector3 cd in points)
            {
                var diff = cd - Origin;
                xx += diff[0] * diff[0];
                xy += diff[0] * diff[1];
                xz += diff[0] * diff[2];
                yy += diff[1] * diff[1];
                yz += diff[1] * diff[2];
                zz += diff[2] * diff[2];
            }

            xx *= coordDivisor;
            xy *= coordDivisor;
            xz *= coordDivisor;
            yy *= coordDivisor;
            yz *= coordDivisor;
            zz *= coordDivisor;
            double[] A = new double[] {xx, xy, xz, xy, yy, yz, xz, yz, zz};
            SymmetricEigenSolver eigenSolver = new SymmetricEigenSolver(3, 4096);
            int iterations = eigenSolver.Solve(A, SymmetricEigenSolver.SortType.Decreasing);
            ResultValid = (iterations > 0) && (iterations < int.MaxValue);
            double[] N = eigenSolver.GetEigenvector(2);
            Normal = new Vector3((float) N[0], (float) N[1], (float) N[2]);
        }
    }
}
