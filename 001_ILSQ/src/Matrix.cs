using System;

namespace IL.MatrixCalc
{
    /// <summary>
    /// Rectangular matrix of doubles, zero-filled on creation; element [i, j] is row i, column j.
    /// </summary>
    public class Matrix
    {
        // Matrix Data  ***********************************************************************************
        private readonly double[,] data;    // elements [Dimension1][Dimension2]
        private const double EPSILON = 1e-10;           // tolerance of equality
        private const double SERIES_EPSILON = 1e-15;    // last term that still counts in a series
        private const int SERIES_MAX_TERMS = 100;       // cap on the number of series terms
        private const double PIVOT_EPSILON = 1e-15;     // relative size of a pivot taken as zero

        /// <summary>
        /// Number of rows
        /// </summary>
        public int Dimension1 { get { return data.GetLength(0); } }
        /// <summary>
        /// Number of columns
        /// </summary>
        public int Dimension2 { get { return data.GetLength(1); } }

        /// <summary>
        /// Element at row i and column j
        /// </summary>
        public double this[int i, int j]
        {
            get { return data[i, j]; }
            set { data[i, j] = value; }
        }

        #region Constructor

        /// <summary>
        /// Zero-filled matrix of the given numbers of rows and columns.
        /// </summary>
        public Matrix(int rows, int columns)
        {
            this.data = new double[rows, columns];
        }

        /// <summary>
        /// Unit (identity) matrix of size n x n.
        /// </summary>
        public static Matrix UnitMatrix(int n)
        {
            Matrix res = new Matrix(n, n);
            for (int i = 0; i < n; i++)
                res[i, i] = 1.0;
            return res;
        }

        #endregion

        #region Transformations

        /// <summary>
        /// Transposed matrix
        /// </summary>
        public Matrix T
        {
            get
            {
                Matrix res = new Matrix(Dimension2, Dimension1);
                for (int i = 0; i < Dimension1; i++)
                    for (int j = 0; j < Dimension2; j++)
                        res[j, i] = this[i, j];
                return res;
            }
        }

        /// <summary>
        /// Inverse of a square matrix by Gauss-Jordan elimination with partial pivoting;
        /// a singular matrix throws.
        /// </summary>
        public Matrix Inv
        {
            get
            {
                int n = Dimension1;
                if (n != Dimension2)
                    throw new InvalidOperationException($"Matrix {n}x{Dimension2} is not square and has no inverse");
                Matrix a = this * 1.0;      // working copy
                Matrix res = UnitMatrix(n);
                double scale = 0.0;
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        scale = Math.Max(scale, Math.Abs(a[i, j]));
                for (int col = 0; col < n; col++)
                {
                    int pivot = col;
                    for (int i = col + 1; i < n; i++)
                        if (Math.Abs(a[i, col]) > Math.Abs(a[pivot, col])) pivot = i;
                    if (Math.Abs(a[pivot, col]) <= PIVOT_EPSILON * scale)
                        throw new InvalidOperationException("Matrix is singular and has no inverse");
                    a.SwapRows(col, pivot);
                    res.SwapRows(col, pivot);
                    double d = a[col, col];
                    for (int j = 0; j < n; j++)
                    {
                        a[col, j] /= d;
                        res[col, j] /= d;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        double f = a[i, col];
                        if (i == col || f == 0.0) continue;
                        for (int j = 0; j < n; j++)
                        {
                            a[i, j] -= f * a[col, j];
                            res[i, j] -= f * res[col, j];
                        }
                    }
                }
                return res;
            }
        }

        private void SwapRows(int i1, int i2)
        {
            for (int j = 0; j < Dimension2; j++)
            {
                double t = this[i1, j];
                this[i1, j] = this[i2, j];
                this[i2, j] = t;
            }
        }

        /// <summary>
        /// n x 1 matrix as a Vector
        /// </summary>
        public Vector ToVector
        {
            get
            {
                if (Dimension2 != 1)
                    throw new InvalidOperationException($"Matrix {Dimension1}x{Dimension2} is not a column");
                Vector res = new Vector(Dimension1);
                for (int i = 0; i < Dimension1; i++)
                    res[i] = this[i, 0];
                return res;
            }
        }

        /// <summary>
        /// Discretises dx/dt = A x + B m with a constant m over dt into x(k+1) = F x(k) + H m(k):
        /// F = sum (A dt)^i / i!, H = sum A^(i-1) B dt^i / i!, summed until the newest terms are
        /// below SERIES_EPSILON or SERIES_MAX_TERMS terms are taken.
        /// </summary>
        public static void ObtainDiscreteMatrices(Matrix A, Matrix B, double dt, out Matrix F, out Matrix H)
        {
            Matrix termF = UnitMatrix(A.Dimension1);    // (A dt)^i / i!, from i = 0
            Matrix termH = B * dt;                      // A^(i-1) B dt^i / i!, from i = 1
            F = termF;
            H = termH;
            for (int i = 1; i < SERIES_MAX_TERMS && !(termF.IsNegligible() && termH.IsNegligible()); i++)
            {
                termF = termF * A * (dt / i);
                termH = A * termH * (dt / (i + 1));
                F = F + termF;
                H = H + termH;
            }
        }

        private bool IsNegligible()
        {
            for (int i = 0; i < Dimension1; i++)
                for (int j = 0; j < Dimension2; j++)
                    if (Math.Abs(this[i, j]) >= SERIES_EPSILON) return false;
            return true;
        }

        #endregion

        #region Operators

        //*******************************************
        // Arithmetic Operators:
        //*******************************************
        public static Matrix operator *(Matrix a, Matrix b)
        {
            if (a.Dimension2 != b.Dimension1)
                throw new ArgumentException($"Cannot multiply {a.Dimension1}x{a.Dimension2} by {b.Dimension1}x{b.Dimension2}");
            Matrix res = new Matrix(a.Dimension1, b.Dimension2);
            for (int i = 0; i < a.Dimension1; i++)
                for (int j = 0; j < b.Dimension2; j++)
                {
                    double s = 0.0;
                    for (int k = 0; k < a.Dimension2; k++)
                        s += a[i, k] * b[k, j];
                    res[i, j] = s;
                }
            return res;
        }

        public static Matrix operator *(Matrix a, double d)
        {
            Matrix res = new Matrix(a.Dimension1, a.Dimension2);
            for (int i = 0; i < a.Dimension1; i++)
                for (int j = 0; j < a.Dimension2; j++)
                    res[i, j] = a[i, j] * d;
            return res;
        }

        public static Matrix operator +(Matrix a, Matrix b) { return Sum(a, b, 1.0); }
        public static Matrix operator -(Matrix a, Matrix b) { return Sum(a, b, -1.0); }

        /// <summary>
        /// a + sign * b
        /// </summary>
        private static Matrix Sum(Matrix a, Matrix b, double sign)
        {
            if (a.Dimension1 != b.Dimension1 || a.Dimension2 != b.Dimension2)
                throw new ArgumentException($"Cannot add {a.Dimension1}x{a.Dimension2} and {b.Dimension1}x{b.Dimension2}");
            Matrix res = new Matrix(a.Dimension1, a.Dimension2);
            for (int i = 0; i < a.Dimension1; i++)
                for (int j = 0; j < a.Dimension2; j++)
                    res[i, j] = a[i, j] + sign * b[i, j];
            return res;
        }

        /// <summary>
        /// The only element of a 1x1 matrix
        /// </summary>
        public static implicit operator double(Matrix a)
        {
            if (a.Dimension1 != 1 || a.Dimension2 != 1)
                throw new InvalidCastException($"Matrix {a.Dimension1}x{a.Dimension2} is not 1x1");
            return a[0, 0];
        }

        //*******************************************
        // Equality Operators:
        //*******************************************
        /// <summary>
        /// Same dimensions and elements that differ by less than EPSILON
        /// </summary>
        public static bool operator ==(Matrix a, Matrix b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null || a.Dimension1 != b.Dimension1 || a.Dimension2 != b.Dimension2) return false;
            for (int i = 0; i < a.Dimension1; i++)
                for (int j = 0; j < a.Dimension2; j++)
                    if (Math.Abs(a[i, j] - b[i, j]) >= EPSILON) return false;
            return true;
        }

        public static bool operator !=(Matrix a, Matrix b) { return !(a == b); }

        public override bool Equals(object obj) { return obj is Matrix m && this == m; }

        /// <summary>
        /// Depends on dimensions only, since equal matrices may differ within EPSILON.
        /// </summary>
        public override int GetHashCode() { return HashCode.Combine(Dimension1, Dimension2); }

        #endregion
    }
}
