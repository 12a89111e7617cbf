using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Sets the seed of the random number generator
    /// </summary>
    [BuiltInOp("srand")]
    public class PSSRand : PSOp
    {
        /// <summary>
        /// Created lazily from Seed and dropped whenever the seed changes.
        /// </summary>
        static Random _rand;
        public static Random Rand
        {
            get
            {
                // if we don't have one, create a new one with the seed
                if (_rand == null)
                    _rand = new Random(Seed);
                return _rand;
            }
        }

        /// <summary>
        /// -1 marks an unset seed, so after srand of -1 the next read takes TickCount instead.
        /// </summary>
        static int _nSeed = -1;
        public static int Seed
        {
            get
            {
                if (_nSeed == -1)
                {
                    // Once taken, the tick count stays as the seed for later reads.
                    _nSeed = Environment.TickCount;
                }
                return _nSeed;
            }
            set
            {
                _nSeed = value;
                _rand = null; // force recreation of random generator
            }
        }
        public override void Exec(PSContext context)
        {
            Seed = context.PopI();
        }
    }
}
