using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.Analysis
{
    public class FactorLevelPair
    {
        internal FactorLevelPair(string factor, string level)
        {
            Factor = factor;
            Level = level;
        }

        public string Factor { get; private set; }

        public string Level { get; private set; }
    }

    /// <summary>Hands out one <see cref="FactorLevelPair"/> instance per factor and level.</summary>
    public class FactorLevelPairDictionary
    {
        private readonly Dictionary<(string, string), FactorLevelPair> _pairs = new Dictionary<(string, string), FactorLevelPair>();

        public FactorLevelPair GetFactorLevelPair(string factorName, string level)
        {
            if (!_pairs.TryGetValue((factorName, level), out var pair))
            {
                pair = new FactorLevelPair(factorName, level);
                _pairs[(factorName, level)] = pair;
            }
            return pair;
        }
    }

    /// <summary>
    /// The samples a comparison is restricted to: for each factor named in <see cref="Pairs"/>, a sample must have one of the levels given for it.
    /// </summary>
    public class AnalysisSubgroup
    {
        public AnalysisSubgroup(string name, FactorLevelPair[] pairs)
        {
            Name = name;
            Pairs = pairs;
        }

        public string Name { get; private set; }

        internal FactorLevelPair[] Pairs { get; private set; }

        /// <summary>Whether the level combination of a design column lies in this subgroup.</summary>
        internal bool Contains(FactorLevelPair[] combination)
        {
            return Pairs.GroupBy(p => p.Factor).All(g => combination.Any(c => c.Factor == g.Key && g.Any(p => p.Level == c.Level)));
        }
    }
}
