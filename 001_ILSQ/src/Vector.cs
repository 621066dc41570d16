namespace IL.MatrixCalc
{
    /// <summary>
    /// Column of doubles: an n x 1 Matrix, so that every Matrix operator applies to it.
    /// </summary>
    public class Vector :
            Matrix
    {
        /// <summary>
        /// Element i
        /// </summary>
        public double this[int i]
        {
            get { return this[i, 0]; }
            set { this[i, 0] = value; }
        }

        #region Constructor

        /// <summary>
        /// Zero-filled vector of dimension n.
        /// </summary>
        public Vector(int n) :
                base(n, 1)
        {
        }

        /// <summary>
        /// Vector of dimension n with every element equal to value.
        /// </summary>
        public Vector(int n, double value) :
                this(n)
        {
            for (int i = 0; i < n; i++)
                this[i] = value;
        }

        #endregion
    }
}
