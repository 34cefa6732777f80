using System.Collections.Generic;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    /// <summary>
    /// A ListView with an additional `ViewCells` property that exposes the ViewCells
    /// tracked by a subclass.
    ///
    /// The default caching strategy is RecycleElement.
    /// </summary>
    public class TrackedListView : ListView
    {
        public IEnumerable<ViewCell> ViewCells => _viewCells;

        protected readonly List<ViewCell> _viewCells = new List<ViewCell>();

        protected TrackedListView(ListViewCachingStrategy cachingStrategy = ListViewCachingStrategy.RecycleElement)
            : base(cachingStrategy) { }
    }
}
