/*
 * Lets the user search shipments by partial tracking number, then turns a tapped result into an
 * edit or history request for listeners. Callers set a route, site and stop action through
 * SetValues. PerformSearch fills the list from the search API, and ProcessCrossBarcodeScan feeds a
 * scanned value into the same path. Tapping a row fetches the full shipment and matches one of its
 * stops against that context. Depending on the stop's visits and later stops, the tap raises
 * EditShipmentVisit with an existing visit, a notes-only visit or a completion visit, or offers
 * ViewShipmentHistory. Back and Reset both empty the list, but only Reset clears the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Components;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using EvsaLio.Interfaces;
using Xamarin.Forms;
using IndicatorView = EvsaLio.Components.IndicatorView;

namespace EvsaLio.Forms
{
    public sealed class ShipmentSearchForm : Form, IStyleable
    {
        /// <summary>
        /// Payload for EditShipmentVisit: the refreshed header, the stop matched to the current
        /// context, and either an existing current visit or a newly built one.
        /// </summary>
        public class EditShipmentVisitEventArgs : EventArgs
        {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStop RunnerShipmentStop;
            public RunnerShipmentStopVisit RunnerShipmentStopVisit;
        }
        
        /// <summary>
        /// Payload for ViewShipmentHistory, carrying the full shipment fetched when the row was
        /// tapped.
        /// </summary>
        public class ViewShipmentHistoryEventArgs : EventArgs
        {
            public RunnerShipment RunnerShipment;
        }
    
        /// <summary>
        /// Each search or reset replaces this list rather than changing it in place, and
        /// _listView.ItemsSource is reassigned to the new list each time.
        /// </summary>
        private List<RunnerShipmentHeader> _runnerShipmentHeaders;
        /// <summary>
        /// Together with the next two fields, this is set only by SetValues and compared against
        /// each stop's route, site and action when a row is tapped.
        /// </summary>
        private string _currentRunnerRouteId;
        private string _currentSiteId;
        private string _currentRunnerStopHubWorkerAction;

        private readonly RenderableListView<RunnerShipmentHeader, SiteFormViewCell> _listView;
        private readonly TryAgainOverlay _tryAgainOverlay;
        private readonly EntryActionBar _topActionBar;
        private readonly ActionBar _bottomActionBar;
        private readonly Label _bottomActionBarBackLabel;

        /// <summary>
        /// All three events are raised with ?.Invoke, so nothing happens when no handler is
        /// attached.
        /// </summary>
        public EventHandler Back;
        public EventHandler<EditShipmentVisitEventArgs> EditShipmentVisit;
        public EventHandler<ViewShipmentHistoryEventArgs> ViewShipmentHistory;
        
        #region Constructor
                
        public ShipmentSearchForm()
        {
            // Submitting the entry runs the same search that a barcode scan triggers.
            _topActionBar = new EntryActionBar
            {
                Entry =
                {
                    Placeholder = "Enter partial tracking number...",
                },
                Label =
                {
                    Text = "Search",
                },
                Submitted = async (sender, args) =>
                {
                    await PerformSearch();
                }
            };
            
            // The assignment inside ItemsSource makes the field and the view start out sharing one
            // empty list.
            _listView = new RenderableListView<RunnerShipmentHeader, SiteFormViewCell>()
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RenderViewCell = HandleRenderViewCell,
                ItemTapped = HandleItemTapped,
                ItemsSource = _runnerShipmentHeaders = new List<RunnerShipmentHeader>(),
            };

            // This overlay occupies the same grid cell (0, 0) as the list, so when shown it covers
            // the results. It stays hidden until a search fails.
            _tryAgainOverlay = new TryAgainOverlay()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
            };
            
            _bottomActionBar = new ActionBar
            {
                VerticalOptions = LayoutOptions.End, 
                Sections =
                {
                    new FormHeaderSection
                    {
                        GridLength = GridLength.Star,
                        View = new ContentView
                        {
                            Padding = new Thickness(10, 10, 40, 10), 
                            Content = _bottomActionBarBackLabel = new Label
                            {
                                Text = "Back",
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center,
                                FontAttributes = FontAttributes.Bold
                            },
                        },
                        Tapped = HandleBottomActionBarBackTapped
                    }, 
                }
            };
            
            Content = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    _topActionBar,
                    new Grid
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        ColumnDefinitions = ViewUtils.ColumnDefinitions(
                            GridLength.Star
                        ),
                        RowDefinitions = ViewUtils.RowDefinitions(
                            GridLength.Star
                        ),
                        Children =
                        {
                            {
                                _listView,
                                0, 0
                            },
                            {
                                _tryAgainOverlay,
                                0, 0
                            }
                        }
                    },
                    _bottomActionBar
                }
            };
                        
            // RefreshStyles holds the theme-dependent colours and font size for this registered
            // IStyleable.
            Styles.RegisterStylable(this);
        }
        
        #endregion Constructor

        /// <summary>
        /// Clears the results and the search text before raising Back. The route, site and action
        /// context and the try-again overlay are left as they are, unlike in Reset.
        /// </summary>
        private void HandleBottomActionBarBackTapped(object o, EventArgs eventArgs)
        {
            _runnerShipmentHeaders = new List<RunnerShipmentHeader>();
            _listView.ItemsSource = _runnerShipmentHeaders;
            _topActionBar.Entry.Text = "";
            
            Back?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Runs as async void from the list's tap callback. It fetches the full shipment and picks
        /// one of four outcomes: an API error alert, a "no longer exists" alert, a not-applicable
        /// alert, or an EditShipmentVisit event.
        /// </summary>
        private async void HandleItemTapped(RunnerShipmentHeader runnerShipmentHeader)
        {
            App.LoadingOverlay.Show($"Fetching shipment \"{runnerShipmentHeader.trackingNumber}\"");
            GetRunnerShipmentByTrackingNumberResponse getRunnerShipmentByTrackingNumberResponse = await Api.GetRunnerShipmentByTrackingNumber(runnerShipmentHeader.trackingNumber);
            App.LoadingOverlay.Hide();
            
            if (!getRunnerShipmentByTrackingNumberResponse.ok)
            {
                await App.DisplayAlert("Error", getRunnerShipmentByTrackingNumberResponse.message, "OK");
                return;
            }

            // A successful response with no shipment is treated as the shipment having been
            // removed since the search.
            RunnerShipment runnerShipment = getRunnerShipmentByTrackingNumberResponse.runnerShipment;

            if (runnerShipment == null)
            {
                await App.DisplayColoredAlert(
                    $"Shipment No Longer Exists - {runnerShipmentHeader.trackingNumber}", 
                    $"This shipment no longer exists.",
                    "OK", 
                    Color.Red,
                    Color.Black
                );
                
                return;
            }
            
            // Replaces the tapped search result with a header converted from the freshly fetched
            // shipment, so events carry current data rather than what the search returned.
            runnerShipmentHeader = Utils.ShallowConvert<RunnerShipment, RunnerShipmentHeader>(getRunnerShipmentByTrackingNumberResponse.runnerShipment);

            // Find returns the first stop whose route, site and action all equal the values set by
            // SetValues.
            RunnerShipmentStop stop = runnerShipment.stops.Find(i =>
                i.runnerRoute_id == _currentRunnerRouteId &&
                i.site_id == _currentSiteId &&
                i.action == _currentRunnerStopHubWorkerAction
            );

            // No matching stop means the shipment cannot be handled here. With the action "load"
            // the message says "loadable"; any other value, including null, gives "unloadable".
            // Unknown site or route ids fall back to "Invalid Site" and "Invalid Route".
            if (stop == null)
            {
                SiteReference site = References.GetItem<SiteReference>(i => i._id == _currentSiteId);
                RunnerRouteReference runnerRoute = References.GetItem<RunnerRouteReference>(i => i._id == _currentRunnerRouteId);

                bool actionIsLoad = _currentRunnerStopHubWorkerAction == "load";
                string nonApplicableMessage = $"This shipment isn't {(actionIsLoad ? "loadable" : "unloadable")} at {site?.name ?? "Invalid Site"} on {runnerRoute?.name ?? "Invalid Route"}.";

                var result = await App.DisplayColoredAlert(
                    $"Shipment Not Applicable - {runnerShipment.trackingNumber}", 
                    nonApplicableMessage, 
                    "OK", 
                    "View History",
                    Color.Red, 
                    Color.Black
                );

                // Only the second button, "View History", continues. OK or cancelling just closes
                // the alert.
                if (result.IsPositive || result.IsCanceled)
                {
                    return;
                }
                
                ViewShipmentHistory?.Invoke(this, new ViewShipmentHistoryEventArgs
                {
                    RunnerShipment = runnerShipment,
                });
                
                return;
            }

            // A current visit already tied to this stop is edited in place, after being restamped
            // with the signed-in user's id and name.
            RunnerShipmentStopVisit visit = runnerShipment.visits.Find(i => i.isCurrent && i.runnerShipmentStop_id == stop._id);

            if (visit != null)
            {
                visit.runnerUser_id = App.CurrentRunnerUserClient._id;
                visit.performedBy = App.CurrentRunnerUserClient.FirstInitialLastName;
                
                EditShipmentVisit?.Invoke(this, new EditShipmentVisitEventArgs
                {
                    RunnerShipmentHeader = runnerShipmentHeader,
                    RunnerShipmentStop = stop,
                    RunnerShipmentStopVisit = visit,
                });
            }

            else if (runnerShipment.stops.Any((i) =>
                     {
                         // Only stops after the matched one in sortOrder count toward this check.
                         if (i.sortOrder <= stop.sortOrder)
                             return false;

                         // Later stops still marked "notComplete" do not block a completion.
                         if (i.status == "notComplete")
                             return false;

                         // The stop immediately after this one at the same site is ignored. For
                         // example, with the matched stop at sortOrder 3 on site A, a completed
                         // stop 4 on site A is skipped, while a completed stop 5 anywhere makes
                         // the check true.
                         if (i.sortOrder == stop.sortOrder + 1 && i.site_id == stop.site_id)
                         {
                             return false;
                         }

                         return true;
                     }))
            {
                // A later stop has already progressed, so the new visit is notes-only with kind
                // "none" and carries no user id.
                EditShipmentVisit?.Invoke(this, new EditShipmentVisitEventArgs
                {
                    RunnerShipmentHeader = runnerShipmentHeader,
                    RunnerShipmentStop = stop,
                    RunnerShipmentStopVisit = new RunnerShipmentStopVisit() {
                        isNotesOnly = true,
                        kind = "none",
                        runnerRoute_id = _currentRunnerRouteId,
                        runnerShipment_id = runnerShipment._id,
                        runnerShipmentStop_id = stop._id,
                        site_id = _currentSiteId,
                        TrackingNumber = runnerShipmentHeader.trackingNumber,
                    },
                });
            }
            
            else
            {
                // Otherwise a fresh completion visit is built for this stop and stamped with the
                // current user's id.
                EditShipmentVisit?.Invoke(this, new EditShipmentVisitEventArgs
                {
                    RunnerShipmentHeader = runnerShipmentHeader,
                    RunnerShipmentStop = stop,
                    RunnerShipmentStopVisit = new RunnerShipmentStopVisit
                    {
                        runnerRoute_id = _currentRunnerRouteId,
                        runnerShipment_id = runnerShipment._id,
                        runnerShipmentStop_id = stop._id,
                        runnerUser_id = App.CurrentRunnerUserClient._id,
                        kind = "completion",
                        site_id = _currentSiteId,
                        TrackingNumber = runnerShipmentHeader.trackingNumber,
                    },
                });   
            }
        }

        /// <summary>
        /// Fills a list cell from one header. Indicators are cleared first so rendering a cell
        /// again does not stack badges from an earlier item.
        /// </summary>
        private void HandleRenderViewCell(RunnerShipmentHeader runnerShipmentHeader, SiteFormViewCell cell)
        {
            var indicators = cell.Content.IndicatorLayout.Indicators;
            indicators.Clear();
            
            if (runnerShipmentHeader.IsDamaged)
            {
                indicators.Add(new IndicatorView() { Color = Color.Red, Text = "Damaged" });
            }

            if (runnerShipmentHeader.IsOverload)
            {
                indicators.Add(new IndicatorView() { Color = Color.Orange, Text = "Overload" });
            }

            if (runnerShipmentHeader.IsMissing)
            {
                indicators.Add(new IndicatorView() { Color = Color.Red, Text = "Missing" });
            }

            // For example, partYear 2019, partModel "X" and productName "Hood" give "2019 X -
            // Hood".
            cell.Content.PartLabel.Text = runnerShipmentHeader.partYear + " " + runnerShipmentHeader.partModel + " - " + runnerShipmentHeader.productName;
            cell.Content.TrackingNumberLabel.Text = runnerShipmentHeader.trackingNumber;

            // The site list is read once per cell render. Ids with no matching site show "Invalid
            // Site".
            List<SiteReference> siteReferences = References.GetList<SiteReference>();

            cell.Content.StartingSiteLabel.Text = siteReferences.Find(site => site._id == runnerShipmentHeader.startingSite_id)?.name ?? "Invalid Site";
            cell.Content.EndingSiteLabel.Text = siteReferences.Find(site => site._id == runnerShipmentHeader.endingSite_id)?.name ?? "Invalid Site";
            cell.Content.FinalHubSiteLabel.Text = siteReferences.Find(site => site._id == runnerShipmentHeader.finalHubSite_id)?.name ?? "Invalid Site";
        }

        /// <summary>
        /// Sends the entry text unchanged to the search API. On failure it shows the try-again
        /// overlay, whose retry calls this method again and so reads the entry text as it stands at
        /// that moment.
        /// </summary>
        private async Task PerformSearch()
        {
            App.LoadingOverlay.Show("Searching Shipments");
            SearchRunnerShipmentsMobileResponse searchRunnerShipmentsMobileResponse = await Api.SearchRunnerShipmentsMobile(_topActionBar.Entry.Text);
            App.LoadingOverlay.Hide();

            if (!searchRunnerShipmentsMobileResponse.ok)
            {
                _tryAgainOverlay.Show(
                    "Failed To Search Shipments",
                    searchRunnerShipmentsMobileResponse.message,
                    async () => { await PerformSearch(); }
                );

                return;
            }

            // The overlay is hidden only after a successful response, so a failed retry leaves it
            // showing with the new message.
            _tryAgainOverlay.Hide();
            
            _runnerShipmentHeaders = searchRunnerShipmentsMobileResponse.runnerShipmentHeaders;
            
            // Ordinal comparison orders by character code, so "A10" sorts before "A9" and
            // uppercase letters before lowercase.
            _runnerShipmentHeaders.Sort((a, b) =>
                string.Compare(a.trackingNumber, b.trackingNumber, StringComparison.Ordinal)
            );
            
            _listView.ItemsSource = _runnerShipmentHeaders;
        }

        /// <summary>
        /// Acts like typing the scanned value and submitting it: the entry shows the barcode and a
        /// search runs.
        /// </summary>
        public async void ProcessCrossBarcodeScan(string barcode)
        {
            _topActionBar.Entry.Text = barcode;
            await PerformSearch();
        }

        /// <summary>
        /// Applies the theme's secondary colour to the bottom bar and its text colour and content
        /// font size to the Back label.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            _bottomActionBar.BackgroundColor = theme.SecondaryColor;
            
            _bottomActionBarBackLabel.TextColor = theme.TextColor;
            _bottomActionBarBackLabel.FontSize = Styles.ContentFontSize(typeof(Label));
        }

        /// <summary>
        /// Clears the context, hides the try-again overlay and empties the list, but leaves the
        /// search text in the entry.
        /// </summary>
        public void Reset()
        {
            SetValues(null, null, null);
            _tryAgainOverlay.Hide();
            _listView.ItemsSource = _runnerShipmentHeaders = new List<RunnerShipmentHeader>();
        }

        /// <summary>
        /// These values are only read when a row is tapped, so they must be set before a tap to
        /// match any stop.
        /// </summary>
        public void SetValues(string currentRunnerRouteId, string currentSiteId, string currentRunnerStopHubWorkerAction)
        {
            _currentRunnerRouteId = currentRunnerRouteId;
            _currentSiteId = currentSiteId;
            _currentRunnerStopHubWorkerAction = currentRunnerStopHubWorkerAction;
        }
        
        /// <summary>
        /// The body is empty, so showing the form leaves its list, entry text and context
        /// unchanged.
        /// </summary>
        public override async Task Show(object data = null)
        {
            
        }
    }
}
