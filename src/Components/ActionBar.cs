/*
 * A themed header bar that lays out its sections in a single-row grid, with one column per
 * section, and rebuilds that grid whenever Sections changes.
 */
using System.Collections.ObjectModel;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public class ActionBar : ContentView, IStyleable
    {
        protected Grid _grid;

        public readonly ObservableCollection<FormHeaderSection> Sections = new ObservableCollection<FormHeaderSection>();

        public ActionBar()
        {
            Sections.CollectionChanged += (sender, args) => RebuildLayout();
            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Builds a new grid instead of updating the old one, so every add, remove or move replaces
        /// Content. Column widths come from each section's GridLength. A section whose View is null
        /// still takes its column, so the views after it keep their positions.
        /// </summary>
        protected virtual void RebuildLayout()
        {
            _grid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = ViewUtils.RowDefinitions(GridLength.Auto)
            };
            var columnDefinitions = new ColumnDefinitionCollection();
            foreach (var section in Sections)
                columnDefinitions.Add(new ColumnDefinition{
                    Width = section.GridLength
                });
            _grid.ColumnDefinitions = columnDefinitions;
            var columnIndex = 0;
            foreach (var section in Sections)
            {
                if (section.View != null)
                    _grid.Children.Add(section.View, columnIndex, 0);
                columnIndex++;
            }
            Content = _grid.FillAndExpand();
        }

        public virtual void RefreshStyles(Styles.Theme theme)
        {
            BackgroundColor = theme.PrimaryColor;
        }
    }
}
