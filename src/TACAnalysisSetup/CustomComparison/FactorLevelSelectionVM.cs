/*
 * Wraps factor columns and their levels in selectable view models and keeps one shared set of
 * selected levels for a question part. Each level's IsSelected setter calls back into
 * OnSelectionChanged. That method updates SelectedLevels, notifies the owner through the
 * constructor's callback and refreshes both labels. In single-selection mode, selecting a level
 * deselects the previous one, so the set holds at most one level across all columns. In
 * multi-selection mode the set follows each level's flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TACResources;

namespace TACAnalysisSetup.CustomComparison
{
    public class FactorLevelSelectionVM : QuestionPartVM
    {
        private readonly Action<FactorLevelSelectionVM> _selectionChanged;
        private string _error;
        private readonly bool _multiSelection;

        public List<SelectableFactorColumnVM> Columns { get; private set; }
        public string Error { get { return _error; } set { SetField(ref _error, value); } }
        public ICommand ClearCommand { get; private set; }
        public FactorLevelSelectionVM(List<FactorColumnVM> columns, Action<FactorLevelSelectionVM> selectionChanged, bool multiSelection = false)
        {
            _multiSelection = multiSelection;
            _selectionChanged = selectionChanged;
            // Every level of every column gets the same OnSelectionChanged handler, so selection
            // is tracked across columns, not per column.
            Columns = columns.Select(c => new SelectableFactorColumnVM(c, OnSelectionChanged)).ToList();
            SelectedLevels = new HashSet<SelectableFactorLevelVM>();
            ClearCommand = new GenericCommand(Clear);
        }
        
        public System.Collections.Generic.HashSet<SelectableFactorLevelVM> SelectedLevels { get; private set; }
        public string Label1 { get
            {
                // Zero selected gives null, one gives its full name, and three give "3 Groups
                // Selected".
                if (SelectedLevels.Count <= 0)
                    return null;
                else if (SelectedLevels.Count == 1)
                    return SelectedLevels.First().FullName;
                else
                    return string.Format("{0} Groups Selected", SelectedLevels.Count);
            } }

        public string Label2
        {
            get
            {
                // Unlike Label1, several selections list every full name, one per line.
                if (SelectedLevels.Count <= 0)
                    return null;
                else if (SelectedLevels.Count == 1)
                    return SelectedLevels.First().FullName;
                else
                    return string.Join("\n", SelectedLevels.Select(s => s.FullName));
            }
        }

        private void OnSelectionChanged(SelectableFactorLevelVM s)
        {
            if(_multiSelection)
            {
                if (s.IsSelected)
                    SelectedLevels.Add(s);
                else
                    SelectedLevels.Remove(s);
            }
            else
            {
                //Remove old selections
                var oldSelection = SelectedLevels.FirstOrDefault();
                if(oldSelection != null)
                {
                    // Setting the flag re-enters this method for the old level. That nested call
                    // removes the level and runs the owner callback and label refresh once with
                    // nothing selected, so the Remove below finds nothing. Deselecting the current
                    // level also lands here, with the old selection being s itself.
                    oldSelection.IsSelected = false;
                    SelectedLevels.Remove(oldSelection);
                }

                //Add new if current one is selected
                if (s.IsSelected)
                    SelectedLevels.Add(s);
            }
            
            // The owner is told only after the set has been updated, so it sees the new selection.
            _selectionChanged(this);
            OnPropertyChanged(nameof(Label1), nameof(Label2));
        }

        public override QuestionPartType Type => QuestionPartType.FactorLevelSelection;

        public void Clear()
        {
            // The copy is needed because each deselection calls back into OnSelectionChanged,
            // which removes that level from SelectedLevels while the set would otherwise be
            // enumerated.
            foreach(var selected in SelectedLevels.ToArray())
            {
                selected.IsSelected = false;
            }
        }
    }

    public class SelectableFactorColumnVM
    {
        public List<SelectableFactorLevelVM> Levels { get; private set; }
        public FactorColumnVM Column { get; private set; }
        public string Name => Column.Name;
        
        public SelectableFactorColumnVM(FactorColumnVM column, Action<SelectableFactorLevelVM> selectionChanged)
        {
            Column = column;
            // Each level is wrapped with the handler passed in, so its selection changes reach
            // whoever created this column.
            Levels = column.Levels.Select(l => new SelectableFactorLevelVM(selectionChanged, l)).ToList();
        }
    }

    public class SelectableFactorLevelVM : TACResources.ViewModels.BaseVM
    {
        private bool _isSelected;
        private readonly Action<SelectableFactorLevelVM> _selectionChanged;
        public bool IsSelected { get { return _isSelected; }  set
            {
                // This guard keeps repeated sets from raising events or calling back, which ends
                // the re-entrant deselect in single-selection mode.
                if (_isSelected == value)
                    return;

                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));

                _selectionChanged(this);
            }
        }
        public FactorLevelVM FactorLevel { get; private set; }

        public string Level => FactorLevel.Level;
        public string FullName => FactorLevel.FullName;
        public FactorColumnVM Factor => FactorLevel.Factor;
        public SelectableFactorLevelVM(Action<SelectableFactorLevelVM> selectionChanged, FactorLevelVM factorLevel)
        {
            _selectionChanged = selectionChanged;
            FactorLevel = factorLevel;
        }
    }
}
