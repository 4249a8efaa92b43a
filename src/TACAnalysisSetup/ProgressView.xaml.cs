/*
 * Code-behind for the progress view, plus a DataGrid that keeps the newest row in view as rows are
 * added, but only while the user is already at the bottom. Scrolling away turns following off and
 * scrolling back to the end turns it on again. Scroll events raised by its own ScrollIntoView, or
 * within one second after it, are ignored so a programmatic scroll is not read as a user one.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Controls;
using TACLibrary;
using TACResources;

namespace TACAnalysisSetup
{
    public partial class ProgressView : UserControl
    {
        public ProgressView()
        {
            InitializeComponent();
        }
    }

    public class MyDataGrid : DataGrid
    {
        private ScrollViewer _sv;
        private bool _autoScroll = true;
        private bool _ignoreScrollChangedEvent;

        private DateTime _lastAutoScrollTime = DateTime.MinValue;
        private TimeSpan _autoScrollGracePeriod = TimeSpan.FromMilliseconds(1000);

        private ScrollViewer GetScrollViewer()
        {
            // The ScrollViewer is looked up lazily and cached on the first successful find, so the
            // handler is attached only once.
            if (_sv == null)
            {
                _sv = ResourceUtils.FindVisualChild<ScrollViewer>(this);

                if (_sv != null)
                {
                    _sv.ScrollChanged += new ScrollChangedEventHandler(_sv_ScrollChanged);
                }
            }

            return _sv;
        }

        private void _sv_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_sv != null && !_ignoreScrollChangedEvent && DateTime.Now - _lastAutoScrollTime > _autoScrollGracePeriod)
            {
                // Content that fits without scrolling leaves the follow setting unchanged.
                if (_sv.ScrollableHeight > 0)
                {
                    _autoScroll = _sv.VerticalOffset == _sv.ScrollableHeight;
                }
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            // Only additions trigger following; removals and resets don't scroll.
            if (e.Action == NotifyCollectionChangedAction.Add && this.Items.Count > 0 && GetScrollViewer() != null)
            {
                if (_autoScroll)
                {
                    _lastAutoScrollTime = DateTime.Now;
                    _ignoreScrollChangedEvent = true;
                    this.ScrollIntoView(this.Items[this.Items.Count - 1]);
                    _ignoreScrollChangedEvent = false;
                }
            }
        }
    }
}
