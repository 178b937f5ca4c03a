namespace VectorView.Core
{
    /// <summary>Progress of a running computation: written by the worker, read by the UI thread.</summary>
    public sealed class ProgressState
    {
        private volatile string _stage;
        private long _fraction;   // bits of a double, so reads and writes are atomic

        /// <summary>Name of the current step.</summary>
        public string Stage { get => _stage; set => _stage = value; }

        /// <summary>Progress within the current step, 0..1.</summary>
        public double Fraction
        {
            get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _fraction));
            set => Interlocked.Exchange(ref _fraction, BitConverter.DoubleToInt64Bits(value));
        }
    }
}
