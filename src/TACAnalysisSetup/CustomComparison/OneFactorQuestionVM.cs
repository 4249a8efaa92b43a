/*
 * Builds and validates a fill-in-the-blank question that compares two levels of one factor column.
 * The question can be limited to a group of levels and can be pairwise across a named column. The
 * constructor creates the selection controls, and each one calls back
 * OnFactorLevelSelectionChanged, so the question is verified again on every change. Initialize
 * then lays out the sentence in Parts, which the base class renders as the view. The base
 * AddQuestion verifies first and calls CreateComparison only when every blank is filled and no
 * error remains.
 */
using System.Collections.Generic;
using System.Linq;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.CustomComparison
{
    public class OneFactorQuestionVM : QuestionBaseVM
    {
        /// <summary>
        /// Name of the column for the pairwise wording; null or empty selects the plain wording in
        /// Initialize.
        /// </summary>
        private readonly string _pairwiseColumn;

        public FactorLevelSelectionVM GroupSelection { get; private set; }

        public FactorLevelSelectionVM Selection1 { get; private set; }

        public FactorLevelSelectionVM Selection2 { get; private set; }

        public OneFactorQuestionVM(CustomComparisonVM mainVM, TACLibrary.TACAttributeTable attributeTable, List<FactorColumnVM> columns, string pairwiseColumn, bool hasGroup)
            : base(attributeTable, mainVM)
        {
            if (hasGroup)
            {
                // The group selector exists only when hasGroup is set, and it is built with the
                // extra true argument. Elsewhere, a null GroupSelection means the question has no
                // group clause.
                GroupSelection = new FactorLevelSelectionVM(columns, OnFactorLevelSelectionChanged, true);
            }

            Selection1 = new FactorLevelSelectionVM(columns, OnFactorLevelSelectionChanged);
            Selection2 = new FactorLevelSelectionVM(columns, OnFactorLevelSelectionChanged);


            _pairwiseColumn = pairwiseColumn;
        }

        /// <summary>
        /// Appends to Parts, so it must run before the base View is first read, because that view
        /// is built once from Parts. With a pairwise column named Time, the sentence ends with '
        /// across the "Time" groups?'.
        /// </summary>
        public override void Initialize()
        {
            if (string.IsNullOrEmpty(_pairwiseColumn))
            {
                if (GroupSelection == null)
                {
                    Parts.Add(new SentencePartVM("What is the differential expression between "));
                }
                else
                {
                    Parts.Add(new SentencePartVM("Within the group "));
                    Parts.Add(GroupSelection);
                    Parts.Add(new SentencePartVM(", what is the differential expression between "));
                }
                Parts.Add(Selection1);
                Parts.Add(new SentencePartVM(" and "));
                Parts.Add(Selection2);
                Parts.Add(new SentencePartVM(" ?"));
            }
            else
            {
                if (GroupSelection == null)
                {
                    Parts.Add(new SentencePartVM("What is the pairwise differential expression between "));
                }
                else
                {
                    Parts.Add(new SentencePartVM("Within the group "));
                    Parts.Add(GroupSelection);
                    Parts.Add(new SentencePartVM(", what is the pairwise differential expression between "));
                }
                Parts.Add(Selection1);
                Parts.Add(new SentencePartVM(" and "));
                Parts.Add(Selection2);
                Parts.Add(new SentencePartVM(string.Format(" across the \"{0}\" groups?", _pairwiseColumn)));
            }
        }

        #region Verify

        private void OnFactorLevelSelectionChanged(FactorLevelSelectionVM vm)
        {
            Verify();
        }

        protected override string OnVerify(out bool isEmpty)
        {
            if (GroupSelection != null) 
            {
                // Errors from an earlier check are cleared first, so a selection that is no longer
                // at fault stops showing one.
                GroupSelection.Error = null;
            }
            Selection1.Error = null;
            Selection2.Error = null;

            // Only the first selected level of each selection is compared, whereas every selected
            // group level is used.
            var selection1 = Selection1.SelectedLevels.FirstOrDefault();
            var selection2 = Selection2.SelectedLevels.FirstOrDefault();

            // Any unfilled blank marks the question empty and returns no error; AddQuestion then
            // asks the user to fill the blanks.
            if ((GroupSelection != null && GroupSelection.SelectedLevels.Count == 0) || 
                selection1 == null || 
                selection2 == null)
            {
                isEmpty = true;
                return null;
            }

            isEmpty = false;

            if (selection1.Factor != selection2.Factor)
            {
                var err = string.Format("Cannot compare two different columns ({0} and {1}).", selection1.Factor.Name, selection2.Factor.Name);
                Selection1.Error = err;
                Selection2.Error = err;
                return err;
            }

            // The factors are already known to match, so equal levels mean a level would be
            // compared with itself.
            if (selection1.Level == selection2.Level)
            {
                var err = string.Format("Cannot compare to itself ({0}).", selection1.Level);
                Selection1.Error = err;
                Selection2.Error = err;
                return err;
            }

            if (GroupSelection != null)
            {
                // Checking selection1 alone is enough, because selection2 has already been shown
                // to share its factor. A group level from that factor marks all three controls,
                // and the check stops at the first match.
                foreach (var l in GroupSelection.SelectedLevels)
                {
                    if (l.Factor == selection1.Factor)
                    {
                        var err = string.Format("The column \"{0}\" is used as a group, thus cannot be used for comparison.", l.Factor.Name);
                        GroupSelection.Error = err;
                        Selection1.Error = err;
                        Selection2.Error = err;
                        return err;
                    }
                }
            }

            return null;
        }

        #endregion

        public override int Number
        {
            get
            {
                if (GroupSelection != null)
                {
                    return 2;
                }
                return 1;
            }
        }

        public override void Clear()
        {
            if (GroupSelection != null)
            {
                GroupSelection.Clear();
            }

            Selection1.Clear();
            Selection2.Clear();
        }

        /// <summary>
        /// First() is used with no fallback because AddQuestion calls this only after Verify
        /// reported the question non-empty and free of errors. Groups holds every selected group
        /// level, or null when there is no group selector.
        /// </summary>
        protected override ComparisonDataVM CreateComparison()
        {
            return new ComparisonDataVM()
            {
                Groups = GroupSelection == null ? null : GroupSelection.SelectedLevels.Select(l => l.FactorLevel).ToArray(),
                Selection1 = Selection1.SelectedLevels.First().FactorLevel,
                Selection2 = Selection2.SelectedLevels.First().FactorLevel
            };
        }
    }
}
