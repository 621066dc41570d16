/*
 * Checks Matrix discretisation against a hand-worked case and the tolerance rules of Matrix
 * equality.
 */
using System.Collections.Generic;
using System.Linq;
using IL.MatrixCalc;
using Xunit;

namespace Tests
{
    public class MatrixTests
    {
        [Fact]
        public void DiscretisesDoubleIntegrator()
        {
            Matrix A = new Matrix(2, 2) { [0, 1] = 1.0 };
            Matrix B = new Matrix(2, 1) { [1, 0] = 1.0 };
            // A squared is zero, so the series stops after i = 1: F = I + A dt and H = B dt + A B
            // dt^2 / 2, where A B = [1; 0] gives 0.005.
            Matrix.ObtainDiscreteMatrices(A, B, 0.1, out Matrix F, out Matrix H);
            Assert.True(F == new Matrix(2, 2) { [0, 0] = 1.0, [0, 1] = 0.1, [1, 1] = 1.0 });
            Assert.True(H == new Matrix(2, 1) { [0, 0] = 0.005, [1, 0] = 0.1 });
        }

        [Fact]
        public void EqualityUsesDimensionsAndTolerance()
        {
            Matrix a = new Matrix(2, 2) { [0, 0] = 1.0, [1, 1] = 2.0 };
            Assert.False(a == new Matrix(2, 3) { [0, 0] = 1.0, [1, 1] = 2.0 });
            Assert.False(a == new Matrix(2, 2) { [0, 0] = 1.0, [1, 1] = 2.0 + 1e-6 });
            Assert.True(a == new Matrix(2, 2) { [0, 0] = 1.0, [1, 1] = 2.0 + 1e-13 });
            Vector v = new Vector(2, 1.0);
            // Distinct keeps one, since GetHashCode uses dimensions only and Equals allows
            // differences below 1e-10.
            Assert.Single(new List<Vector> { v, new Vector(2, 1.0 + 1e-13) }.Distinct());
        }
    }
}
