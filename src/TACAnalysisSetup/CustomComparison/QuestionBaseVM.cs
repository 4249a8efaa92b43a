/*
 * Base for the custom comparison questions. Subclasses fill Parts with sentence text and selection
 * controls in Initialize, and supply verification, clearing and the comparison data. View renders
 * Parts once into a wrapping TextBlock. AddCommand runs AddQuestion, which verifies the question
 * and turns the selected levels into a design matrix and a contrast. It rejects impossible or
 * duplicate comparisons with a message and otherwise hands the comparison to the main
 * CustomComparisonVM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TACLibrary.Analysis;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.CustomComparison
{
    public abstract class QuestionBaseVM : DisposableVM
    {
        private string _error;
        private readonly TACLibrary.TACAttributeTable _attributeTable;

        private readonly CustomComparisonVM _mainVM;

        public abstract void Initialize();

        public ICommand AddCommand { get; private set; }
        
        public QuestionBaseVM(TACLibrary.TACAttributeTable attributeTable, CustomComparisonVM mainVM)
        {
            _attributeTable = attributeTable;
            _mainVM = mainVM;
            AddCommand = new GenericCommand(AddQuestion);
            Parts = new List<QuestionPartVM>();
        }

        public List<QuestionPartVM> Parts { get; private set; }

        public abstract int Number { get; }

        /// <summary>
        /// Starts true, so a question counts as empty until Verify has run with its blanks filled.
        /// </summary>
        bool _isEmpty = true;

        public bool IsEmpty
        {
            get { return _isEmpty; }
            protected set
            {
                SetField(ref _isEmpty, value, "IsEmpty");
            }
        }


        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public string Error
        {
            get { return _error; }
            protected set
            {
                SetField(ref _error, value, "Error");
            }
        }


        protected abstract string OnVerify(out bool isEmpty);

        /// <summary>
        /// Error and IsEmpty are updated together from a single OnVerify call; the subclasses call
        /// this whenever a selection changes.
        /// </summary>
        public virtual void Verify()
        {
            bool isEmpty;
            Error = OnVerify(out isEmpty);
            IsEmpty = isEmpty;
        }

        public abstract void Clear();


        private void AddQuestion()
        {
            // Verify runs again here, so the decision uses the current selections rather than the
            // state left by the last change notification.
            Verify();

            string error = null;

            // An empty question carries no error text, so it gets its own message; in either case
            // the method stops before any comparison is built.
            if (IsEmpty)
            {
                error = "Please fill in the blank(s).";
            }
            else if (Error != null)
            {
                error = Error;
            }

            if (error != null)
            {
                TACResources.DialogService.Instance.ShowMessage(error);
                return;
            }

            var comparisonData = CreateComparison();

            // The set keeps each column once even when several selections come from one factor.
            // For example, selections a1 and a2 of factor A plus group level b1 of factor B give
            // the two columns A and B.
            var columns = new HashSet<TACLibrary.TACAttributeColumn>();

            if (comparisonData.Groups != null)
            {
                foreach (var g in comparisonData.Groups)
                {
                    // Columns are looked up in the attribute table by the factor's name.
                    columns.Add(_attributeTable.ColumnDict[g.Factor.Name]);
                }
            }

            if (comparisonData.Selection1 != null)
            {
                columns.Add(_attributeTable.ColumnDict[comparisonData.Selection1.Factor.Name]);
            }

            if (comparisonData.Selection2 != null)
            {
                columns.Add(_attributeTable.ColumnDict[comparisonData.Selection2.Factor.Name]);
            }

            if (comparisonData.Selection3 != null)
            {
                columns.Add(_attributeTable.ColumnDict[comparisonData.Selection3.Factor.Name]);
            }

            if (comparisonData.Selection4 != null)
            {
                columns.Add(_attributeTable.ColumnDict[comparisonData.Selection4.Factor.Name]);
            }

            var factorLevelDict = new TACLibrary.Analysis.FactorLevelPairDictionary();

            // The design matrix is built only from the columns this question uses, and the same
            // factorLevelDict instance is passed to both GenerateDesignMatrix and CreateContrast.
            var designMatrix = DesignMatrixHelper.GenerateDesignMatrix(_attributeTable, columns.ToArray(), factorLevelDict);

            var contrastMatrix = new ContrastMatrix(designMatrix);

            var contrast = ComparisonVM.CreateContrast(comparisonData, contrastMatrix, designMatrix,
                factorLevelDict, _attributeTable);

            // A null contrast means the comparison cannot be formed; the message tells the user to
            // check that each group has samples.
            if (contrast == null)
            {
                TACResources.DialogService.Instance.ShowMessage("This comparison is not possible. Please verify the existence of sample(s) in each group.");
                return;
            }

            // Comparisons are identified by ContrastName, so a question that yields an existing
            // name is refused rather than added twice.
            if (_mainVM.Comparisons.Any(c => c.ContrastName == contrast.ContrastName))
            {
                TACResources.DialogService.Instance.ShowMessage(string.Format("The comparison \"{0}\" already exists.", contrast.ContrastName));
                return;
            }

            _mainVM.AddComparison(comparisonData, contrast);
        }


        protected abstract ComparisonDataVM CreateComparison();

        private FrameworkElement _view;

        public FrameworkElement View
        {
            get
            {
                // The TextBlock is built on first access and then cached, so Parts must be
                // complete by then; later changes to Parts do not reach the view.
                if (_view == null)
                {
                    var tb = new TextBlock();
                    tb.VerticalAlignment = VerticalAlignment.Center;
                    tb.TextWrapping = TextWrapping.Wrap;
                    foreach (var p in Parts)
                    {
                        switch (p.Type)
                        {
                            case QuestionPartType.Sentence:
                                {
                                    var s = (SentencePartVM)p;
                                    tb.Inlines.Add(new Run(s.Text));
                                }
                                break;
                            case QuestionPartType.FactorLevelSelection:
                                {
                                    // Each selection part is hosted inline as a
                                    // FactorLevelSelectionView bound to the part itself and
                                    // centered on the text baseline.
                                    tb.Inlines.Add(new InlineUIContainer(new FactorLevelSelectionView() { DataContext = p }) { BaselineAlignment = BaselineAlignment.Center });
                                }
                                break;
                            default:
                                // Any part type other than the two handled here stops the view
                                // from being built.
                                throw new NotSupportedException(string.Format("The type {0} is not supported.", p.Type));
                        }
                    }
                    _view = tb;
                }
                return _view;
            }
        }
    }
}
