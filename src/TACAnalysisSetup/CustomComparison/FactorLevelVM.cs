/*
 * Pairs a level name with its factor column; FullName joins the two, so factor "Dose" and level
 * "High" give "Dose: High".
 */
using System;

namespace TACAnalysisSetup.CustomComparison
{
    public class FactorLevelVM : TACResources.ViewModels.BaseVM
    {
        public FactorLevelVM(FactorColumnVM factor, String levelName)
        {
            Factor = factor;
            Level = levelName;
        }

        public FactorColumnVM Factor { get; private set; }
        public string Level { get; private set; }

        public string FullName { get { return Factor.Name + ": " + Level; } }
    }
}
