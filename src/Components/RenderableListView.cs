/*
 * List view that builds each row from TViewCell and fills it through delegates. SetupViewCell runs
 * once for each created cell, and RenderViewCell runs whenever a cell's binding context becomes a
 * TObject. RenderAll re-renders every cell created so far, on demand. Taps reach ItemTapped with
 * the item cast to TObject, and the selection is cleared unless CanSelect is true.
 */
using System;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace EvsaLio.Components
{
    public class RenderableListView<TObject, TViewCell> : TrackedListView where TViewCell : ViewCell, new()
        where TObject : class
    {
        public bool CanSelect;

        public Action<TViewCell> SetupViewCell;
        public Action<TObject, TViewCell> RenderViewCell;
        /// <summary>
        /// Hides the base event. It receives null when the tapped item is not a TObject.
        /// </summary>
        public new Action<TObject> ItemTapped;

        public RenderableListView(
            ListViewCachingStrategy cachingStrategy = ListViewCachingStrategy.RecycleElement)
            : base(cachingStrategy)
        {
            HasUnevenRows = true;
            SeparatorVisibility = SeparatorVisibility.None;

            // The list calls this factory whenever it needs a new cell. With RecycleElement, cells
            // are reused and rebound, and rebinding fires the binding context handler.
            ItemTemplate = new DataTemplate(CreateNewViewCell);

            base.ItemTapped += HandleItemTapped;
        }

        private ViewCell CreateNewViewCell()
        {
            var newViewCell = new TViewCell();
            newViewCell.BindingContextChanged += HandleViewCellBindingContextChanged;
            // Each cell is recorded here so RenderAll can reach every cell made so far.
            _viewCells.Add(newViewCell);

            SetupViewCell?.Invoke(newViewCell);

            return newViewCell;
        }

        private void HandleItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection before the callback keeps tapped rows from staying
            // highlighted when selection is off.
            if (!CanSelect) SelectedItem = null;
            
            ItemTapped?.Invoke(e.Item as TObject);
        }

        private void HandleViewCellBindingContextChanged(object sender, EventArgs e)
        {
            if (RenderViewCell == null) return;

            var viewCell = (TViewCell) sender;
            var obj = viewCell.BindingContext as TObject;
            // Cells bound to null or to another type are left as they are.
            if (obj == null) return;

            RenderViewCell(obj, viewCell);
            // Rows have uneven heights, so after rendering the cell asks the list to measure it
            // again.
            viewCell.ForceUpdateSize();
        }

        /// <summary>
        /// Re-renders from each cell's current binding context, for use when item data changed
        /// without the binding context changing.
        /// </summary>
        public void RenderAll()
        {
            foreach (var viewCell in _viewCells)
            {
                var renderableViewCell = viewCell as TViewCell;
                var obj = renderableViewCell?.BindingContext as TObject;
                if (obj == null) continue;

                RenderViewCell(obj, renderableViewCell);
                renderableViewCell.ForceUpdateSize();
            }
        }
    }
}
