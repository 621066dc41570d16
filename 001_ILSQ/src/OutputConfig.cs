namespace IL.SQ
{
    public class OutputConfig
    {
        public OutputType outputType;
        public string format;
        /// <summary>
        /// Default -1 matches the Time column lookup.
        /// </summary>
        public int index = -1;    // using for State (x0/x1....) and for Control (m0/m1....) only
        public double scaleFactor = 1.0;
        public string title = "Time";
    }
}
