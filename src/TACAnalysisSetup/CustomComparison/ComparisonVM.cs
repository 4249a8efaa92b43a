/*
 * ComparisonVM holds an editable copy of an existing Contrast's name, description and two group
 * names, and rebuilds a Contrast from the level selections in a ComparisonDataVM. GetContrast
 * calls the static CreateContrast and then lays the edited texts over the result. CreateContrast
 * builds a one-factor contrast when Selection3 and Selection4 are both null. Otherwise it builds
 * two sub-contrasts, comparing the Selection1 and Selection2 levels at Selection3 and then at
 * Selection4, and combines them into an interaction contrast. Any levels in Groups become a
 * subgroup passed to every contrast built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACResources.ViewModels;
using System.Windows.Controls;
using TACResources;
using TACLibrary.Analysis;
using TACLibrary;

namespace TACAnalysisSetup.CustomComparison
{
    /// <summary>
    /// Level selections for one comparison. Groups restricts the samples to a subgroup.
    /// Selection1's factor names the compared factor, and Selection2 supplies only its second
    /// level. Selection3 and Selection4 are levels of a second factor, used only for interactions.
    /// </summary>
    public class ComparisonDataVM
    {
        public FactorLevelVM[] Groups     { set; get; }
        public FactorLevelVM   Selection1 { set; get; }
        public FactorLevelVM   Selection2 { set; get; }
        public FactorLevelVM   Selection3 { set; get; }
        public FactorLevelVM   Selection4 { set; get; }
    }

    public class ComparisonVM : BaseVM
    {
        /// <summary>
        /// Kept for GroupPairs and the sample counts, and to detect edits in GetContrast.
        /// </summary>
        private readonly Contrast       _originalContrast;
        private readonly ComparisonDataVM _comparisonData;
        private          string         _contrastName;
        private          string         _description;
        private          string         _group1;
        private          string         _group2;

        public string ContrastName 
        {
            get { return _contrastName; }
            set { SetField(ref _contrastName, value, "ContrastName"); }
        }

        public string Description 
        {
            get { return _description; }
            set { SetField(ref _description, value, "Description"); }
        }

        public string Group1 
        {
            get { return _group1; }
            set { SetField(ref _group1, value, "Group1"); }
        }

        public string Group2 
        { 
            get { return _group2; }
            set { SetField(ref _group2, value, "Group2"); }
        }

        public List<FactorLevelPair[]>[] GroupPairs
        {
            get { return _originalContrast.GroupPairs; }
        }

        public GenericCommand<ComparisonVM> RemoveCommand { get; private set; }

        public int SampleCount1
        {
            get { return _originalContrast.GetGroup1SampleCount(); }
        }

        public int SampleCount2
        {
            get { return _originalContrast.GetGroup2SampleCount(); }
        }

        /// <summary>
        /// GroupNames of the given contrast must hold at least two entries, because indices 0 and 1
        /// are read here and again in GetContrast.
        /// </summary>
        public ComparisonVM(Contrast contrast, ComparisonDataVM comparisonData, GenericCommand<ComparisonVM> removeCommand)
        {
            _originalContrast = contrast;
            _comparisonData = comparisonData;
            _contrastName = _originalContrast.ContrastName;
            _description = _originalContrast.Desc;
            _group1 = _originalContrast.GroupNames[0];
            _group2 = _originalContrast.GroupNames[1];
            RemoveCommand = removeCommand;
        }

        /// <summary>
        /// The returned contrast is always built fresh from the current selections, so the original
        /// is never modified.
        /// </summary>
        public Contrast GetContrast(DesignMatrix designMatrix, ContrastMatrix contrastMatrix, FactorLevelPairDictionary factorLevelPairDict, TACAttributeTable attributeTable)
        {
            //  When two groups values are not changed
            bool useOriginalValues = Group1 == _originalContrast.GroupNames[0] && Group2 == _originalContrast.GroupNames[1] &&
                                     ContrastName == _originalContrast.ContrastName && Description == _originalContrast.Desc;

            // CreateContrast can return null in the interaction path, and the property assignments
            // below would then fail on it.
            Contrast contrast = CreateContrast(_comparisonData, contrastMatrix, designMatrix, factorLevelPairDict, attributeTable);
            contrast.GroupNames = new[] { Group1, Group2 };
            contrast.ContrastName = ContrastName;
            // The inverse name and inverse description are carried over only when all four texts
            // are unchanged. For example, renaming Group1 from "A" to "B" sets both to null.
            contrast.InverseName = useOriginalValues ? _originalContrast.InverseName : null;
            contrast.Desc = Description;
            contrast.InverseDesc = useOriginalValues ? _originalContrast.InverseDesc : null;
            return contrast;
        }

        /// <summary>
        /// Static so that it can build a contrast from selections alone, without an existing
        /// ComparisonVM.
        /// </summary>
        public static Contrast CreateContrast(ComparisonDataVM comparison, ContrastMatrix contrastMatrix, DesignMatrix designMatrix,
            FactorLevelPairDictionary factorLevelPairDict, TACAttributeTable attributeTable)
        {
            AnalysisSubgroup subgroup = null;

            // When Groups is null or empty, subgroup stays null and the contrast covers all
            // samples.
            if (comparison.Groups != null && comparison.Groups.Length > 0)
            {
                FactorLevelPair[] subFactorLevels = comparison.Groups.Select(g => factorLevelPairDict.GetFactorLevelPair(g.Factor.Name, g.Level)).ToArray();
                // The subgroup name joins its level names, so levels "Male" and "Adult" give "Male
                // and Adult".
                subgroup = new AnalysisSubgroup(String.Join(" and ", subFactorLevels.Select( f => f.Level)), subFactorLevels);
            }

            //  t-test
            if (comparison.Selection3 == null && comparison.Selection4 == null)
                return ContrastMatrixHelper.CreateOneFactorContrast(contrastMatrix, designMatrix, comparison.Selection1.Factor.Name, comparison.Selection1.Level, comparison.Selection2.Level, factorLevelPairDict, subgroup);

            //  Interaction
            TACAttributeColumn attributeColumn1 = attributeTable.Columns.First(c => c.ColumnName == comparison.Selection1.Factor.Name);
            // To reach this point both Selection3 and Selection4 must be set, because the
            // one-factor branch above returns only when both are null. First throws if the
            // attribute table has no column named after the factor.
            TACAttributeColumn attributeColumn2 = attributeTable.Columns.First(c => c.ColumnName == comparison.Selection3.Factor.Name);

            // Sub-contrast comparing the Selection1 and Selection2 levels at the Selection3 level.
            // A null result aborts the whole comparison.
            Contrast srcContrast = ContrastMatrixHelper.CreateSubContrast(contrastMatrix, designMatrix, factorLevelPairDict,
                comparison.Selection1.Level, comparison.Selection2.Level, comparison.Selection3.Level, attributeColumn1, attributeColumn2, subgroup);
            if (srcContrast == null)
                return null;
            Contrast desContrast = ContrastMatrixHelper.CreateSubContrast(contrastMatrix, designMatrix, factorLevelPairDict,
                comparison.Selection1.Level, comparison.Selection2.Level, comparison.Selection4.Level, attributeColumn1, attributeColumn2, subgroup);
            if (desContrast == null)
                return null;
            // Marking both sub-contrasts as internal distinguishes them from the interaction
            // contrast that is built from them.
            srcContrast.InternalSubContrast = true;
            desContrast.InternalSubContrast = true;

            return ContrastMatrixHelper.CreateInteractionContrast(contrastMatrix, designMatrix, factorLevelPairDict,
                comparison.Selection1.Level, comparison.Selection2.Level, comparison.Selection3.Level, comparison.Selection4.Level,
                srcContrast, desContrast, comparison.Selection1.Factor.Name, comparison.Selection3.Factor.Name, subgroup);
        }
    }
}
