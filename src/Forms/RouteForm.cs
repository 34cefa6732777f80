/*
 * Shows the route choices for the current user's shipping companies in a top bar. Picking a route
 * loads its stops into a list sorted by sortOrder. Tapping a stop highlights it and shows a bottom
 * bar whose two sides raise PerformAction with "drivingTo" or "at". When a load fails, an overlay
 * over the list offers to repeat it. _isUpdatingLists keeps programmatic changes to the route
 * choices from triggering a stop fetch, and every replacement of the stop list clears the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvsaLio.Components;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Forms
{
    /// <summary>
    /// The driver's route screen: pick a route of the user's shipping companies, then one of its stops,
    /// then drive to it or arrive at it.
    /// </summary>
    public sealed class RouteForm : Form, IStyleable
    {
        /// <summary>
        /// Carries the selected stop, the whole current stop list and the action string to the
        /// PerformAction handler.
        /// </summary>
        public class PerformActionEventArgs : EventArgs
        {
            public RunnerRouteStop_mobile RunnerRouteStopMobile;
            public List<RunnerRouteStop_mobile> RunnerRouteStopMobiles;
            public string RunnerStopDriverAction;
        }

        private readonly RouteFormActionBar _topActionBar;
        private readonly HorizontalTwoLabelActionBar _bottomActionBar;
        private readonly RenderableListView<RunnerRouteStop_mobile, RouteFormViewCell> _listView;
        private readonly TryAgainOverlay _tryAgainOverlay;
        /// <summary>
        /// Compared by reference in HandleRenderViewCell to decide which cell is highlighted.
        /// </summary>
        private RunnerRouteStop_mobile _selectedStop;
        /// <summary>
        /// Set around programmatic changes to the top bar's choices so
        /// HandleTopActionBarSelectionChanged returns at once instead of fetching stops.
        /// </summary>
        private bool _isUpdatingLists;

        public EventHandler<PerformActionEventArgs> PerformAction;

        /// <summary>
        /// Replaced, not mutated, by SetStops, so PerformAction hands out the list that was current
        /// when the action was raised.
        /// </summary>
        public List<RunnerRouteStop_mobile> RunnerRouteStops { get; private set; } = new List<RunnerRouteStop_mobile>();

        public RouteForm()
        {
            _topActionBar = new RouteFormActionBar { SelectionChanged = HandleTopActionBarSelectionChanged };
            _bottomActionBar = new HorizontalTwoLabelActionBar
            {
                IsVisible = false,
                LeftTapped = (sender, args) => RaisePerformAction("drivingTo"),
                RightTapped = (sender, args) => RaisePerformAction("at"),
            };
            _tryAgainOverlay = new TryAgainOverlay { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, IsVisible = false };

            _listView = new RenderableListView<RunnerRouteStop_mobile, RouteFormViewCell>(ListViewCachingStrategy.RetainElement)
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RenderViewCell = HandleRenderViewCell,
                ItemTapped = SelectStop,
                ItemsSource = RunnerRouteStops,
            };

            var list = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star)
            };
            // Both children share cell 0,0, so the try-again overlay lies over the list when it is
            // visible.
            list.Children.Add(_listView, 0, 0);
            list.Children.Add(_tryAgainOverlay, 0, 0);

            Content = new StackLayout
            {
                Spacing = 0,
                Children = { _topActionBar, list, _bottomActionBar }
            };

            Styles.RegisterStylable(this);
        }

        public override async System.Threading.Tasks.Task Show(object data = null)
        {
            // Routes load only when no choices exist, which means the first Show or the first Show
            // after Reset. A later Show keeps the current route and stop.
            if (_topActionBar.Choices?.Count > 0)
                return;

            App.LoadingOverlay.Show("Fetching Routes");
            try
            {
                await UpdateRouteList(null);
                _tryAgainOverlay.Hide();
            }
            catch (Exception e)
            {
                // The retry calls Show again. Choices are still empty after a failed load, so the
                // retry reloads.
                _tryAgainOverlay.Show("Failed To Load Routes", e.Message, async () => { await Show(); });
            }
            finally
            {
                App.LoadingOverlay.Hide();
            }
        }

        /// <summary>
        /// Restores a known route and stop. UpdateRouteList marks routeId as selected while the
        /// flag blocks the selection handler, so stops are fetched here explicitly. Throws when the
        /// route is not among the choices or the stop is not in its list; errors go to the caller
        /// instead of the overlay.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateListsAndSetCurrentRouteAndStop(string routeId, string stopId)
        {
            await UpdateRouteList(routeId);
            if (_topActionBar.SelectedChoice == null)
                throw new Exception("Your current route no longer exists.");

            await UpdateStopList(routeId);
            var stop = RunnerRouteStops.Find(i => i._id == stopId);
            if (stop == null)
                throw new Exception("Your current stop no longer exists.");

            SelectStop(stop);
        }

        /// <summary>
        /// Clears the choices with the flag set so no stop fetch starts, then empties the stops and
        /// the selection. The next Show reloads routes.
        /// </summary>
        public void Reset()
        {
            _tryAgainOverlay.Hide();
            _isUpdatingLists = true;
            _topActionBar.Clear();
            _isUpdatingLists = false;
            SetStops(new List<RunnerRouteStop_mobile>());
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            _listView.RenderAll();
        }

        private async void HandleTopActionBarSelectionChanged(object sender, EventArgs e)
        {
            if (_isUpdatingLists)
                return;

            // A cleared selection gives null, which empties the stops without a request.
            var routeId = _topActionBar.SelectedChoice?.Data as string;
            if (routeId == null)
            {
                SetStops(new List<RunnerRouteStop_mobile>());
                return;
            }

            App.LoadingOverlay.Show("Fetching Stops");
            try
            {
                await UpdateStopList(routeId);
                _tryAgainOverlay.Hide();
            }
            catch (Exception ex)
            {
                // The retry re-reads whatever route is selected when the retry is tapped.
                _tryAgainOverlay.Show("Failed To Load Stops", ex.Message, () => HandleTopActionBarSelectionChanged(this, new EventArgs()));
            }
            finally
            {
                App.LoadingOverlay.Hide();
            }
        }

        private void HandleRenderViewCell(RunnerRouteStop_mobile stop, RouteFormViewCell cell)
        {
            cell.Content.SiteNameLabel.Text = stop.siteName;
            cell.Content.TimesLabel.Text = $"expected arrival {Formatters.FormatTimeString(stop.arriveTime, true)}, departure {Formatters.FormatTimeString(stop.departTime, true)}";
            // Only the selected stop's cell gets the theme's secondary colour. SelectStop
            // re-renders every cell so the highlight moves.
            cell.Content.BackgroundColor = stop == _selectedStop ? Styles.CurrentTheme.SecondaryColor : Color.Transparent;
        }

        private void RaisePerformAction(string runnerStopDriverAction)
        {
            // Does nothing when no stop is selected; the bottom bar is hidden in that case anyway.
            if (_selectedStop == null)
                return;

            PerformAction?.Invoke(this, new PerformActionEventArgs
            {
                RunnerRouteStopMobile = _selectedStop,
                RunnerRouteStopMobiles = RunnerRouteStops,
                RunnerStopDriverAction = runnerStopDriverAction,
            });
        }

        private void SelectStop(RunnerRouteStop_mobile stop)
        {
            _selectedStop = stop;
            // A null stop clears the selection and hides the bottom bar.
            _bottomActionBar.IsVisible = stop != null;
            if (stop != null)
                _bottomActionBar.UpdateLabels($"Drive To {stop.siteName}", $"Arrive At {stop.siteName}");
            _listView.RenderAll();
        }

        private void SetStops(List<RunnerRouteStop_mobile> stops)
        {
            // Stores a new list ordered ascending by sortOrder; stops must not be null, because
            // OrderBy rejects a null source.
            RunnerRouteStops = stops.OrderBy(i => i.sortOrder).ToList();
            _listView.ItemsSource = RunnerRouteStops;
            SelectStop(null);
        }

        private async System.Threading.Tasks.Task UpdateRouteList(string selectedRouteId)
        {
            // Throws with the server's message on a failed reply. Each route is grouped under the
            // name of its route map, taken from the loaded references, or under "" when no map
            // matches. Only a route whose _id equals selectedRouteId is marked selected, so
            // passing null selects none. The stops are always emptied afterwards.
            var response = await Api.GetRunnerRouteReferencesByShippingCompanyIDs(App.CurrentRunnerUserClient.shippingCompanyIDs);
            if (!response.ok)
                throw new Exception(response.message);

            var runnerRouteMapReferences = References.GetList<RunnerRouteMapReference>();
            _isUpdatingLists = true;
            _topActionBar.Choices = response.references.Select(route => new ChoiceListDialogChoice
            {
                Data = route._id,
                Text = route.name,
                GroupName = runnerRouteMapReferences.Find(r => r._id == route.runnerRouteMap_id)?.name ?? "",
                Selected = route._id == selectedRouteId,
            }).ToList();
            _isUpdatingLists = false;
            SetStops(new List<RunnerRouteStop_mobile>());
        }

        private async System.Threading.Tasks.Task UpdateStopList(string routeId)
        {
            var response = await Api.GetRunnerRouteStopsByRunnerRouteID(routeId);
            if (!response.ok)
                throw new Exception(response.message);

            SetStops(response.runnerRouteStops);
        }
    }

    public class RouteFormViewCell : ViewCell
    {
        /// <summary>
        /// Exposed so the render callback can set the labels and background directly.
        /// </summary>
        public readonly RouteFormViewCellContent Content;

        public RouteFormViewCell()
        {
            View = Content = new RouteFormViewCellContent();
        }
    }

    public class RouteFormViewCellContent : ContentView, IStyleable
    {
        public readonly Label SiteNameLabel;
        public readonly Label TimesLabel;
        private readonly Separator _separator;

        public RouteFormViewCellContent()
        {
            SiteNameLabel = new Label { Margin = new Thickness(10, 10, 10, 0), FontAttributes = FontAttributes.Bold };
            TimesLabel = new Label { Margin = new Thickness(10, 0, 10, 10) };
            _separator = new Separator { Opacity = 0.1 };

            Content = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                Spacing = 0,
                Children = { SiteNameLabel, TimesLabel, _separator }
            };

            Styles.RegisterStylable(this);
            // Applies the current theme itself, because Styles.RegisterStylable only records the
            // view.
            RefreshStyles(Styles.CurrentTheme);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            SiteNameLabel.TextColor = theme.TextColor;
            TimesLabel.TextColor = theme.TextColor;
            SiteNameLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            TimesLabel.FontSize = Styles.SmallContentFontSize(typeof(Label));
            _separator.BackgroundColor = theme.TextColor;
        }
    }
}
