using IL.MatrixCalc;

namespace IL.SQ
{
    /// <summary>
    /// is aggregation Input and Feedback for one step
    /// </summary>
    public class InputAndFeedback
    {
        /// <summary>
        /// is a dimension "input" to be applied at one step before apply feedback
        /// c
        /// </summary>
        public Vector Input { get; }
        /// <summary>
        /// is a dimension "state"**"input" to apply "input value" with respect to current state
        /// L
        /// </summary>
        public Matrix Feedback { get; }

        /// <summary>
        /// Input is c and Feedback is L; the direct run applies m = c - L*x.
        /// </summary>
        public InputAndFeedback(Vector input, Matrix feedback)
        {
            Input = input;
            Feedback = feedback;
        }
    }
}
