/*
 * Drives the hub-worker screen that lists a site's pending shipments for a selected route and
 * handles scans against them. The list is loaded from the API by the UpdateShipmentList methods
 * for a load or unload action, then split by SetShipmentHeaders: every header goes into the shared
 * App.CurrentRunnerShipmentHeaders, and only the unfinished ones go into the sorted list the view
 * shows. Barcode scans are first matched against that shared list and then looked up remotely.
 * Each outcome is passed outward through one of the public handler fields, and the caller reports
 * results back through AddOrRemoveRunnerShipmentHeader. The optional action bars (EZTransfer,
 * EZUnload, preload, overload) recompute their visibility from the same lists after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvsaLio.Components;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using EvsaLio.Interfaces;
using static EvsaLio.Styles;
using IndicatorView = EvsaLio.Components.IndicatorView;
using Xamarin.Forms;

namespace EvsaLio.Forms {
    public sealed class SiteForm : Form, IStyleable {

        /// <summary>
        /// Payload for the handlers that act on one shipment; the stop and visit may be left null
        /// depending on which scan branch raised it.
        /// </summary>
        public class SiteFormEventArgs : EventArgs {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStop RunnerShipmentStop;
            public RunnerShipmentStopVisit RunnerShipmentStopVisit;
            public string RunnerStopHubWorkerAction;
        }

        /// <summary>
        /// Payload for EditShipmentHeader, carrying the route and site the scan was made against so
        /// the receiver does not recompute them.
        /// </summary>
        public class EditShipmentHeaderEventArgs : EventArgs {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStopVisit RunnerShipmentStopVisit;
            public string RunnerRouteId;
            public string RunnerStopHubWorkerAction;
            public string SiteId;
        }

        /// <summary>
        /// Payload for FastForwardShipment; RunnerShipmentScanStatus holds one of the two status
        /// strings chosen at the end of ProcessCrossBarcodeScan.
        /// </summary>
        public class FastForwardShipmentEventArgs : EventArgs {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStop RunnerShipmentStop;
            public string RunnerStopHubWorkerAction;
            public string RunnerShipmentScanStatus;
        }

        /// <summary>
        /// Raised when the remote lookup returns no shipment for the scanned tracking number.
        /// </summary>
        public class MissingShipmentScannedEventArgs : EventArgs {
            public string TrackingNumber;
            public string RunnerStopHubWorkerAction;
            public string RunnerRouteId;
            public string SiteId;
        }

        /// <summary>
        /// Raised when the shipment exists but has no stop matching the selected route, current
        /// site and current action.
        /// </summary>
        public class NonApplicableShipmentScannedEventArgs : EventArgs {
            public RunnerShipment RunnerShipment;
            public string RunnerStopHubWorkerAction;
            public string RunnerRouteId;
            public string SiteId;
        }

        /// <summary>
        /// Raised when the lookup fails with an error that is not a network error; ErrorMessage is
        /// the API's message.
        /// </summary>
        public class ScanLookupFailedEventArgs : EventArgs {
            public string Barcode;
            public string ErrorMessage;
            public string RunnerStopHubWorkerAction;
            public string RunnerRouteId;
            public string SiteId;
        }

        /// <summary>
        /// Normal is the default; Overload and Preload change how a scan of a loadable shipment is
        /// routed in ProcessCrossBarcodeScan and show their banner bars.
        /// </summary>
        public enum ScanMode {
            Normal,
            Overload,
            Preload,
        }

        /// <summary>
        /// Only the headers that are not done, sorted by tracking number with ordinal comparison;
        /// this list is the list view's ItemsSource and the basis of every count on the action
        /// bars.
        /// </summary>
        private List<RunnerShipmentHeader> _runnerShipmentHeaders;

        /// <summary>
        /// The single in-flight wait for high-priority requests, shared so that repeated taps reuse
        /// it instead of starting another; it is nulled on completion or cancel.
        /// </summary>
        private RequestQueueWaiter _waitUntilPriorityEmptyWaiter;

        private readonly SiteFormActionBar _actionBar;
        private readonly VerticalTwoLabelActionBar _bottomActionBar;
        private readonly EZTransferActionBar _ezTransferActionBar;
        private readonly EZUnloadActionBar _ezUnloadActionBar;
        private readonly LabelAndInfoActionBar _overloadScanningActionBar;
        private readonly RenderableListView<RunnerShipmentHeader, SiteFormViewCell> _listView;
        private readonly LabelAndInfoActionBar _preloadScanningActionBar;
        private readonly LabelAndInfoActionBar _preloadedShipmentsActionBar;
        private readonly TryAgainOverlay _tryAgainOverlay;

        /// <summary>
        /// Outgoing handlers are public delegate fields that the owning code assigns; each is
        /// invoked with ?. so an unassigned one is simply skipped.
        /// </summary>
        public EventHandler<SiteFormEventArgs> AddNotesAndPhotosToPreviousShipment;
        public EventHandler Depart;
        public EventHandler<SiteFormEventArgs> EditDuplicateShipment;
        public EventHandler<SiteFormEventArgs> MarkShipmentAsDone;
        public EventHandler<SiteFormEventArgs> MarkLoadedShipmentAsOverloaded;
        public EventHandler<SiteFormEventArgs> MarkLoadedShipmentAsPreloaded;
        public EventHandler<SiteFormEventArgs> ShowShipmentStopVisit;
        public EventHandler<EditShipmentHeaderEventArgs> EditShipmentHeader;
        public EventHandler<FastForwardShipmentEventArgs> FastForwardShipment;
        public EventHandler<MissingShipmentScannedEventArgs> MissingShipmentScanned;
        public EventHandler<NonApplicableShipmentScannedEventArgs> NonApplicableShipmentScanned;
        public EventHandler<ScanLookupFailedEventArgs> ScanLookupFailed;

        private ScanMode _currentScanMode;
        /// <summary>
        /// Setting the mode also toggles the two banner bars, so only the bar for the active mode
        /// is shown, and rechecks the preloaded bar, which is shown only in Normal mode.
        /// </summary>
        public ScanMode CurrentScanMode {
            get => _currentScanMode;
            set {
                _currentScanMode = value;
                _overloadScanningActionBar.IsVisible = value == ScanMode.Overload;
                _preloadScanningActionBar.IsVisible = value == ScanMode.Preload;
                UpdatePreloadedShipmentsActionBar();
            }
        }

        /// <summary>
        /// Null when no route is selected or the selected choice's Data is not a string.
        /// </summary>
        public string CurrentRunnerRouteId => _actionBar.SelectedChoice?.Data as string;

        /// <summary>
        /// Holds "load" or "unload"; UpdateShipmentListInternal changes it only after a successful
        /// fetch, so a failed toggle leaves the form in its previous action.
        /// </summary>
        public string CurrentRunnerStopHubWorkerAction { get; set; } = "unload";

        public bool IsLoadingShipments => CurrentRunnerStopHubWorkerAction == "load";

        public bool IsUnloadingShipments => CurrentRunnerStopHubWorkerAction == "unload";

        public SiteForm() {
            // RetainElement caching combined with HandleRenderViewCell means rendering must fully
            // rewrite every cell field, which is why the indicators are cleared first.
            _listView = new RenderableListView<RunnerShipmentHeader, SiteFormViewCell>(ListViewCachingStrategy.RetainElement) {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RenderViewCell = HandleRenderViewCell,
                ItemTapped = HandleItemTapped,
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command(HandleRefreshListView),
            };

            _tryAgainOverlay = new TryAgainOverlay {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            // A single-cell grid lets the try-again overlay sit on top of the list in the same
            // space instead of pushing it down.
            var grid = new Grid {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions = ViewUtils.ColumnDefinitions(
                    GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(
                    GridLength.Star),
            };

            grid.Children.Add(_listView, 0, 0);
            grid.Children.Add(_tryAgainOverlay, 0, 0);

            // Bars stack top to bottom in this order; the optional ones start hidden and are
            // switched on by the Update*Visibility and UpdatePreloadedShipmentsActionBar methods.
            var stackLayout = new StackLayout {
                Spacing = 0,
                Children = {
                    (_actionBar = new SiteFormActionBar {
                        SelectionChanged = HandleTopActionBarSelectionChanged,
                        ActionLabelTapped = HandleTopActionBarActionLabelTapped,
                        RefreshLabelTapped = HandleTopActionBarRefreshLabelTapped
                    }),
                    (_overloadScanningActionBar = new LabelAndInfoActionBar {
                        IsVisible = false,
                        Text = "Performing Overload Scanning",
                        InfoText = "Scanned shipments will be marked overloaded.",
                        BackgroundColor = new ColorProvider(theme => theme.OverloadScanningActionBar),
                    }),
                    (_preloadScanningActionBar = new LabelAndInfoActionBar {
                        IsVisible = false,
                        Text = "Preloading Mode Active",
                        InfoText = "Scanned shipments will be marked preloaded.",
                        BackgroundColor = new ColorProvider(theme => theme.PreloadScanningActionBar),
                    }),
                    (_preloadedShipmentsActionBar = new LabelAndInfoActionBar {
                        IsVisible = false,
                        BackgroundColor = new ColorProvider(theme => theme.PreloadedShipmentsActionBar),
                        Tapped = HandlePreloadedShipmentsActionBarTapped,
                    }),
                    (_ezTransferActionBar = new EZTransferActionBar { IsVisible = false, Tapped = HandleEZTransferActionBarTapped }),
                    (_ezUnloadActionBar = new EZUnloadActionBar { IsVisible = false, Tapped = HandleEZUnloadActionBarTapped }),
                    grid,
                    (_bottomActionBar = new VerticalTwoLabelActionBar { HeightRequest = 50, Tapped = HandleBottomActionBarTapped }),
                },
            };

            Content = stackLayout;

            // Must run after _listView is created, because it assigns ItemsSource; it also empties
            // the shared App.CurrentRunnerShipmentHeaders.
            SetShipmentHeaders(new List<RunnerShipmentHeader>());

            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Applies the result of a visit recorded elsewhere to both the incoming header and any
        /// header with the same _id already in the list. Done visits remove the listed header and
        /// unfinished ones add the incoming header when it was missing. A done visit for an
        /// unlisted header and an unfinished visit for a listed one leave membership unchanged. The
        /// work is marshalled to the main thread because it touches the list view and bars.
        /// </summary>
        public void AddOrRemoveRunnerShipmentHeader(RunnerShipmentHeader runnerShipmentHeader, RunnerShipmentStopVisit runnerShipmentStopVisit) {
            Device.BeginInvokeOnMainThread(() => {
                // remember this pending stop in case its something that hasn't been refreshed yet and the user taps it
                runnerShipmentHeader.pendingRunnerShipmentStop_id = runnerShipmentStopVisit.runnerShipmentStop_id;
                runnerShipmentHeader.pendingRunnerShipmentStopStatus = runnerShipmentStopVisit.status;
                runnerShipmentHeader.pendingRunnerShipmentStopIsDamaged = runnerShipmentStopVisit.isDamaged;
                runnerShipmentHeader.pendingRunnerShipmentStopDayNumber = runnerShipmentStopVisit.dayNumber;
                // Matching is by _id, so the incoming object and the listed one can be different
                // instances of the same shipment; both are updated so that either one is current
                // whichever is tapped next.
                var existingShipmentHeader = _runnerShipmentHeaders.Find(i => i._id == runnerShipmentHeader._id);
                if (existingShipmentHeader != null) {
                    existingShipmentHeader.pendingRunnerShipmentStop_id = runnerShipmentStopVisit.runnerShipmentStop_id;
                    existingShipmentHeader.pendingRunnerShipmentStopStatus = runnerShipmentStopVisit.status;
                    existingShipmentHeader.pendingRunnerShipmentStopIsDamaged = runnerShipmentStopVisit.isDamaged;
                    existingShipmentHeader.pendingRunnerShipmentStopDayNumber = runnerShipmentStopVisit.dayNumber;
                }
                // update the touched visit
                var isNotesOnly = runnerShipmentStopVisit.isNotesOnly;
                // A notes-only visit records pending stop data but must not replace the visit that
                // decides whether the shipment is touched or done.
                if (!isNotesOnly) {
                    runnerShipmentHeader.currentRunnerShipmentStopVisit = runnerShipmentStopVisit;
                }
                if (!isNotesOnly && existingShipmentHeader != null) {
                    existingShipmentHeader.currentRunnerShipmentStopVisit = runnerShipmentStopVisit;
                }
                // remove the shipment header if it is done, or add it back otherwise
                if (runnerShipmentStopVisit.IsDone && existingShipmentHeader != null) {
                    _runnerShipmentHeaders.Remove(existingShipmentHeader);
                }
                if (!runnerShipmentStopVisit.IsDone && existingShipmentHeader == null) {
                    _runnerShipmentHeaders.Add(runnerShipmentHeader);
                }
                // Re-sorts because an added header is appended at the end.
                _runnerShipmentHeaders.Sort((a, b) => string.Compare(a.trackingNumber, b.trackingNumber, StringComparison.Ordinal));
                // Assigning a different list first makes the following assignment a real change of
                // source, so the view rebuilds from the mutated list instead of seeing the same
                // reference again.
                _listView.ItemsSource = new List<RunnerShipmentHeader>();
                _listView.ItemsSource = _runnerShipmentHeaders;
                // Counts and bar visibility are derived from _runnerShipmentHeaders and must be
                // recomputed after it changes.
                UpdateTopActionBarLabels();
                UpdateEZTransferBarVisibility();
                UpdateEZUnloadBarVisibility();
            });
        }

        /// <summary>
        /// Raised only from the bottom bar, which Show makes visible only for drivers.
        /// </summary>
        private void HandleBottomActionBarTapped(object sender, EventArgs eventArgs) {
            Depart?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Transfers every listed header that has an EZTransfer load stop, moving it from its
        /// pending stop to that stop. The counts in the confirm text and the result come from the
        /// same item list, e.g. 5 items with 3 ids returned gives "3 of 5 shipments were
        /// EZTransferred".
        /// </summary>
        private async void HandleEZTransferActionBarTapped(object o, EventArgs e) {
            var performEZTransferItems = _runnerShipmentHeaders
                .Where(i => !Maindefs.isIDNull(i.runnerShipmentStopForEzTransferLoad_id))
                .Select(i => new PerformEZTransferItem() {
                    runnerShipment_id = i._id,
                    fromRunnerShipmentStop_id = i.pendingRunnerShipmentStop_id,
                    toRunnerShipmentStop_id = i.runnerShipmentStopForEzTransferLoad_id,
                }).ToList();
            int shipmentCount = performEZTransferItems.Count;
            var message = $"Are you sure you'd like to EZTransfer {shipmentCount} shipment{(shipmentCount == 1 ? "" : "s")}?";
            bool confirmed = await App.DisplayAlert("Confirm EZTransfer", message, "YES", "NO");
            if (!confirmed) {
                return;
            }
            App.LoadingOverlay.Show("Transferring Shipments");
            // The overlay is hidden right after the call returns, before the result is checked, so
            // both the error and success alerts appear without it.
            var response = await Api.PerformEZTransfer(performEZTransferItems);
            App.LoadingOverlay.Hide();
            if (!response.ok) {
                await App.DisplayAlert("Error", response.message, "OK");
                return;
            }
            message = response.successfullyTransferredRunnerShipment_ids.Count == performEZTransferItems.Count
                ? "All shipments were EZTransferred."
                : $"{response.successfullyTransferredRunnerShipment_ids.Count} of {performEZTransferItems.Count} shipments were EZTransferred. Please try EZTransferring again to transfer the rest. If this problem persists, please contact your manager.";
            await App.DisplayAlert("EZTransfer Result", message, "OK");
            // Reloads from the server with the current action so transferred shipments drop out of
            // the list.
            await UpdateShipmentList(CurrentRunnerStopHubWorkerAction);
        }

        /// <summary>
        /// Builds one "completion" visit with status "completedEZUnload" for each listed header
        /// whose ending site is the current site. The current site comes from the driver's current
        /// route stop, or from the user's own site for non-drivers, as in
        /// UpdateEZUnloadBarVisibility, so the confirm count matches the bar label.
        /// </summary>
        private async void HandleEZUnloadActionBarTapped(object o, EventArgs e) {
            var runnerRouteId = _actionBar.SelectedChoice?.Data as string;
            var isDriver = App.CurrentRunnerUserClient.IsDriver;
            var siteId = isDriver ? App.CurrentRunnerRouteStopMobile.site_id : App.CurrentRunnerUserClient.site_id;
            // Timeout passed to the upsert call, built from the value 5 in the second time-part
            // slot.
            var timeoutDelay = Utils.TimePartsToMilliseconds(null, 5, null, null);
            // One timestamp is shared by all visits and used for both actual and manual time.
            var now = Utils.NowMilliseconds();
            var runnerShipmentStopVisits = _runnerShipmentHeaders
                .Where(i => i.endingSite_id == siteId)
                .Select(i => new RunnerShipmentStopVisit() {
                    runnerRoute_id = runnerRouteId,
                    runnerShipment_id = i._id,
                    runnerShipmentStop_id = i.pendingRunnerShipmentStop_id,
                    runnerUser_id = App.CurrentRunnerUserClient._id,
                    kind = "completion",
                    site_id = siteId,
                    actualTimestamp = now,
                    manualTimestamp = now,
                    status = "completedEZUnload",
                    performedBy = App.CurrentRunnerUserClient.FirstInitialLastName,
                    TrackingNumber = i.trackingNumber,
                    dayNumber = i.pendingRunnerShipmentStopDayNumber,
                }).ToList();
            int shipmentCount = runnerShipmentStopVisits.Count;
            var message = $"Are you sure you'd like to EZUnload {shipmentCount} shipment{(shipmentCount == 1 ? "" : "s")}?";
            bool confirmed = await App.DisplayAlert("Confirm EZUnload", message, "YES", "NO");
            if (!confirmed) {
                return;
            }
            App.LoadingOverlay.Show("Unloading Shipments");
            var response = await Api.UpsertRunnerShipmentStopVisits(runnerShipmentStopVisits, timeoutDelay);
            App.LoadingOverlay.Hide();
            if (!response.ok) {
                await App.DisplayAlert("Error", response.message, "OK");
                return;
            }
            message = response.successfulUpsertCount == runnerShipmentStopVisits.Count
                ? "All shipments were EZUnloaded."
                : $"{response.successfulUpsertCount} of {runnerShipmentStopVisits.Count} shipments were EZUnloaded. Please try EZUnloading again to unload the rest. If this problem persists, please contact your manager.";
            // When the server reports the unload still running, this message replaces the success
            // or partial-count text.
            if (response.isRunning) {
                message = "EzUnload is still working. Please Try again shortly.";   
            }
            await App.DisplayAlert("EZUnload Result", message, "OK");
            await UpdateShipmentList(CurrentRunnerStopHubWorkerAction);
        }

        /// <summary>
        /// Taps are ignored while a pull-to-refresh is in progress, since the tapped header may be
        /// about to be replaced.
        /// </summary>
        private void HandleItemTapped(RunnerShipmentHeader runnerShipmentHeader) {
            if (_listView.IsRefreshing) {
                return;
            }
            ShowShipmentStopVisit?.Invoke(this, new SiteFormEventArgs { RunnerShipmentHeader = runnerShipmentHeader, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction });
        }

        /// <summary>
        /// Reads from App.CurrentRunnerShipmentHeaders rather than the visible list, because done
        /// headers, such as completed preloads, are kept there but filtered out of the view. Only
        /// the stop ids of the selected headers' current visits are sent.
        /// </summary>
        private async void HandlePreloadedShipmentsActionBarTapped(object o, EventArgs e) {
            var runnerShipmentStopVisits = App.CurrentRunnerShipmentHeaders
                .Where(i => i.IsPreload)
                .Select(i => i.currentRunnerShipmentStopVisit)
                .ToList();
            int shipmentCount = runnerShipmentStopVisits.Count();
            var message = $"Are you sure you'd like to load {shipmentCount} preloaded shipment{(shipmentCount == 1 ? "" : "s")}?";
            bool confirmed = await App.DisplayAlert("Confirm Load Preloads", message, "YES", "NO");
            if (!confirmed) {
                return;
            }
            App.LoadingOverlay.Show("Loading Preloads");
            var response = await Api.LoadFromPreloads(runnerShipmentStopVisits.Select(i => i.runnerShipmentStop_id).ToList());
            App.LoadingOverlay.Hide();
            if (!response.ok) {
                await App.DisplayAlert("Error", response.message, "OK");
                return;
            }
            await UpdateShipmentList(CurrentRunnerStopHubWorkerAction);
        }

        /// <summary>
        /// Pull-to-refresh entry point: the list view has already turned its spinner on, so a
        /// failed or cancelled wait must turn it off here. The reload then passes false so the
        /// spinner, not the loading overlay, shows progress and is cleared in UpdateShipmentList's
        /// finally block.
        /// </summary>
        private async void HandleRefreshListView(object sender) {
            try {
                await WaitForHighPriorityRequests();
            } catch (Exception) {
                _listView.IsRefreshing = false;
                return;
            }
            await UpdateShipmentList(CurrentRunnerStopHubWorkerAction, false);
        }

        /// <summary>
        /// Fills one row: the indicators are rebuilt in the order Damaged, Overload, Missing, and
        /// each site id is resolved to a name through the SiteReference list, falling back to
        /// "Invalid Site" when no reference matches.
        /// </summary>
        private void HandleRenderViewCell(RunnerShipmentHeader runnerShipmentHeader, SiteFormViewCell cell) {
            var indicators = cell.Content.IndicatorLayout.Indicators;
            // Cleared first so that a cell rendered again does not keep indicators from an earlier
            // render.
            indicators.Clear();
            if (runnerShipmentHeader.IsDamaged) {
                indicators.Add(new IndicatorView {
                    Color = Color.Red,
                    Text = "Damaged",
                    HorizontalOptions = LayoutOptions.End,
                });
            }
            if (runnerShipmentHeader.IsOverload) {
                indicators.Add(new IndicatorView {
                    Color = Color.Orange,
                    Text = "Overload",
                    HorizontalOptions = LayoutOptions.End,
                });
            }
            if (runnerShipmentHeader.IsMissing) {
                indicators.Add(new IndicatorView {
                    Color = Color.Red,
                    Text = "Missing",
                    HorizontalOptions = LayoutOptions.End,
                });
            }
            cell.Content.PartLabel.Text = runnerShipmentHeader.partYear + " " + runnerShipmentHeader.partModel + " - " + runnerShipmentHeader.productName;
            cell.Content.TrackingNumberLabel.Text = runnerShipmentHeader.trackingNumber;
            var siteReferences = References.GetList<SiteReference>();
            cell.Content.StartingSiteLabel.Text = siteReferences.Find(site => site._id == runnerShipmentHeader.startingSite_id)?.name ?? "Invalid Site";
            cell.Content.EndingSiteLabel.Text = siteReferences.Find(site => site._id == runnerShipmentHeader.endingSite_id)?.name ?? "Invalid Site";
            cell.Content.FinalHubSiteLabel.Text = siteReferences.Find(site => site._id == runnerShipmentHeader.finalHubSite_id)?.name ?? "Invalid Site";
        }

        /// <summary>
        /// Toggles between "unload" and "load"; the action passed is the opposite of the current
        /// one, and the form only switches once the fetch for it succeeds.
        /// </summary>
        private async void HandleTopActionBarActionLabelTapped(object sender, EventArgs eventArgs) {
            if (_listView.IsRefreshing) {
                return;
            }
            var targetRunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction == "unload" ? "load" : "unload";
            try {
                // Pending high-priority requests are drained first so the fetched list reflects
                // them; an exception, such as from a cancelled wait, abandons the toggle.
                await WaitForHighPriorityRequests();
            } catch (Exception) {
                return;
            }
            await UpdateShipmentList(targetRunnerStopHubWorkerAction);
        }

        private async void HandleTopActionBarRefreshLabelTapped(object sender, EventArgs eventArgs) {
            if (_listView.IsRefreshing) {
                return;
            }
            try {
                await WaitForHighPriorityRequests();
            } catch (Exception) {
                return;
            }
            await UpdateShipmentList(CurrentRunnerStopHubWorkerAction);
        }

        /// <summary>
        /// Unlike the label taps, a route change reloads at once without waiting for pending
        /// requests.
        /// </summary>
        private async void HandleTopActionBarSelectionChanged(object sender, EventArgs e) {
            await UpdateShipmentList(CurrentRunnerStopHubWorkerAction);
        }

        /// <summary>
        /// Nulls the shared waiter after cancelling so the next WaitForHighPriorityRequests starts
        /// a fresh wait.
        /// </summary>
        private void HandleWaitForHighPriorityRequestsOverlayCancel() {
            _waitUntilPriorityEmptyWaiter?.Cancel();
            _waitUntilPriorityEmptyWaiter = null;
        }

        /// <summary>
        /// Routes a scanned barcode to exactly one outcome handler. Local headers are checked first
        /// in a fixed order, and only a barcode with no local match triggers the network lookup.
        /// Each outcome plays its own sound before the handler runs. A route must be selected
        /// first, because the remote branches match stops by route id.
        /// </summary>
        public async void ProcessCrossBarcodeScan(string barcode) {
            // Closes any dialog left open by the previous scan before handling this one.
            Dialog.CancelCurrentDialog();
            var runnerRouteId = _actionBar.SelectedChoice?.Data as string;
            if (string.IsNullOrEmpty(runnerRouteId)) {
                await App.DisplayAlert("Route Not Selected", "You must select a route before you can scan shipments.", "OK");
                return;
            }
            var isDriver = App.CurrentRunnerUserClient.IsDriver;
            var siteId = isDriver ? App.CurrentRunnerRouteStopMobile.site_id : App.CurrentRunnerUserClient.site_id;
            // before making a network request, check the current shipment headers
            var localRunnerShipmentHeader = App.CurrentRunnerShipmentHeaders.Find(i => i.trackingNumber == barcode);
            var localRunnerShipmentStopVisit = localRunnerShipmentHeader?.currentRunnerShipmentStopVisit;
            // A notes-only current visit takes precedence over every other local check, even in
            // preload mode.
            if (localRunnerShipmentHeader != null && localRunnerShipmentStopVisit != null && localRunnerShipmentStopVisit.isNotesOnly) {
                App.AudioPlayers.Duplicate.Play();
                AddNotesAndPhotosToPreviousShipment?.Invoke(this, new SiteFormEventArgs {
                    RunnerShipmentHeader = localRunnerShipmentHeader,
                    RunnerShipmentStopVisit = App.CloneRunnerShipmentStopVisit(localRunnerShipmentStopVisit),
                    RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction,
                });
                return;
            }
            // Preload applies to a local header whose visit is missing or untouched while loading
            // in Preload mode; the visit is passed as is and may be null. This check must come
            // before the untouched check below, which would otherwise mark the shipment done.
            if ((localRunnerShipmentStopVisit == null || !localRunnerShipmentStopVisit.IsTouched) && localRunnerShipmentHeader != null && IsLoadingShipments && CurrentScanMode == ScanMode.Preload) {
                App.AudioPlayers.Scanned.Play();
                MarkLoadedShipmentAsPreloaded?.Invoke(this, new SiteFormEventArgs {
                    RunnerShipmentHeader = localRunnerShipmentHeader,
                    RunnerShipmentStopVisit = localRunnerShipmentStopVisit,
                    RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction,
                });
                return;
            }
            // Visits handed to handlers in this and the other local branches are cloned through
            // App.CloneRunnerShipmentStopVisit before being passed on.
            if (localRunnerShipmentHeader != null && localRunnerShipmentStopVisit != null && !localRunnerShipmentStopVisit.IsTouched) {
                App.AudioPlayers.Scanned.Play();
                MarkShipmentAsDone?.Invoke(this, new SiteFormEventArgs {
                    RunnerShipmentHeader = localRunnerShipmentHeader,
                    RunnerShipmentStopVisit = App.CloneRunnerShipmentStopVisit(localRunnerShipmentStopVisit),
                    RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction,
                });
                return;
            }
            // A done visit is a duplicate scan and opens the header editor with the route and site
            // of this scan.
            if (localRunnerShipmentHeader != null && localRunnerShipmentStopVisit != null && localRunnerShipmentStopVisit.IsDone) {
                App.AudioPlayers.Duplicate.Play();
                EditShipmentHeader?.Invoke(this, new EditShipmentHeaderEventArgs {
                    RunnerShipmentHeader = localRunnerShipmentHeader,
                    RunnerShipmentStopVisit = App.CloneRunnerShipmentStopVisit(localRunnerShipmentHeader.currentRunnerShipmentStopVisit),
                    RunnerRouteId = runnerRouteId,
                    RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction,
                    SiteId = siteId,
                });
                return;
            }
            // Reached when the local visit is null outside preload, or touched but not done; the
            // handler gets no visit.
            if (localRunnerShipmentHeader != null) {
                App.AudioPlayers.Scanned.Play();
                MarkShipmentAsDone?.Invoke(this, new SiteFormEventArgs { RunnerShipmentHeader = localRunnerShipmentHeader, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction });
                return;
            }
            App.LoadingOverlay.Show("Looking for shipment \"" + barcode + "\"");
            var response = await Api.GetRunnerShipmentByTrackingNumber(barcode);
            App.LoadingOverlay.Hide();
            // Network errors deliberately fall through to the checks below instead of reporting a
            // lookup failure.
            if (!response.ok && !response.IsNetworkError) {
                App.AudioPlayers.Error.Play();
                ScanLookupFailed?.Invoke(this, new ScanLookupFailedEventArgs {
                    Barcode = barcode,
                    ErrorMessage = response.message,
                    RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction,
                    RunnerRouteId = runnerRouteId,
                    SiteId = siteId
                });
                return;
            }
            // network error or shipment doesn't exist
            var runnerShipment = response.runnerShipment;
            if (runnerShipment == null) {
                App.AudioPlayers.UnknownPart.Play();
                MissingShipmentScanned?.Invoke(this, new MissingShipmentScannedEventArgs { TrackingNumber = barcode, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction, RunnerRouteId = runnerRouteId, SiteId = siteId });
                return;
            }
            // shipment does exist
            var runnerShipmentHeader = response.runnerShipment.ShallowConvert<RunnerShipment, RunnerShipmentHeader>();
            // A stop applies only if route, site and action all match the current form state, e.g.
            // an "unload" stop at this site for another route does not match.
            var runnerShipmentStop = runnerShipment.stops.Find(i => i.runnerRoute_id == runnerRouteId && i.site_id == siteId && i.action == CurrentRunnerStopHubWorkerAction);
            // for some reason the shipment does not belong to this site or runner or isn't loadable
            if (runnerShipmentStop == null) {
                App.AudioPlayers.ShipmentNotOnRoute.Play();
                NonApplicableShipmentScanned?.Invoke(this, new NonApplicableShipmentScannedEventArgs { RunnerShipment = runnerShipment, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction, RunnerRouteId = runnerRouteId, SiteId = siteId });
                return;
            }
            // Only the visit flagged current for the matched stop is used; it may be null when the
            // stop has no current visit.
            var runnerShipmentStopVisit = runnerShipment.visits.Find(i => i.isCurrent && i.runnerShipmentStop_id == runnerShipmentStop._id);
            runnerShipmentHeader.currentRunnerShipmentStopVisit = runnerShipmentStopVisit;
            // add the header if it isn't tracked yet
            if (App.CurrentRunnerShipmentHeaders.All(i => i._id != runnerShipmentHeader._id)) {
                App.CurrentRunnerShipmentHeaders.Add(runnerShipmentHeader);
            }
            // Remote outcomes are checked in order: preload while loading in Preload mode,
            // overload for a "load" stop with a visit in Overload mode, edit when a visit already
            // exists, notes when the stop is done, otherwise fast-forward.
            if (IsLoadingShipments && CurrentScanMode == ScanMode.Preload) {
                App.AudioPlayers.Scanned.Play();
                MarkLoadedShipmentAsPreloaded?.Invoke(this, new SiteFormEventArgs { RunnerShipmentHeader = runnerShipmentHeader, RunnerShipmentStop = runnerShipmentStop, RunnerShipmentStopVisit = runnerShipmentStopVisit, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction });
            } else if (runnerShipmentStopVisit != null && runnerShipmentStop.action == "load" && CurrentScanMode == ScanMode.Overload) {
                App.AudioPlayers.Scanned.Play();
                // The pending stop is set here because the overload handler receives a freshly
                // converted header that never went through AddOrRemoveRunnerShipmentHeader.
                runnerShipmentHeader.pendingRunnerShipmentStop_id = runnerShipmentStop._id;
                MarkLoadedShipmentAsOverloaded?.Invoke(this, new SiteFormEventArgs { RunnerShipmentHeader = runnerShipmentHeader, RunnerShipmentStop = runnerShipmentStop, RunnerShipmentStopVisit = runnerShipmentStopVisit, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction });
            } else if (runnerShipmentStopVisit != null) {
                App.AudioPlayers.Duplicate.Play();
                EditDuplicateShipment?.Invoke(this, new SiteFormEventArgs { RunnerShipmentHeader = runnerShipmentHeader, RunnerShipmentStop = runnerShipmentStop, RunnerShipmentStopVisit = runnerShipmentStopVisit, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction });
            } else if (runnerShipmentStop.IsDone) {
                App.AudioPlayers.Duplicate.Play();
                AddNotesAndPhotosToPreviousShipment?.Invoke(this, new SiteFormEventArgs { RunnerShipmentHeader = runnerShipmentHeader, RunnerShipmentStop = runnerShipmentStop, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction });
            } else {
                // Looks at the stop whose sortOrder is one higher. If it is at the same site the
                // status is SCAN_STATUS_BEYOND_STOP, otherwise SCAN_STATUS_FAST_FORWARD; e.g. stop
                // 2 at site A followed by stop 3 at site A gives BEYOND_STOP.
                var nextRunnerShipmentStop = runnerShipment.stops.Find(i => i.sortOrder == runnerShipmentStop.sortOrder + 1);
                App.AudioPlayers.Scanned.Play();
                FastForwardShipment?.Invoke(this, new FastForwardShipmentEventArgs { RunnerShipmentHeader = runnerShipmentHeader, RunnerShipmentStop = runnerShipmentStop, RunnerStopHubWorkerAction = CurrentRunnerStopHubWorkerAction, RunnerShipmentScanStatus = nextRunnerShipmentStop != null && nextRunnerShipmentStop.site_id == runnerShipmentStop.site_id ? "SCAN_STATUS_BEYOND_STOP" : "SCAN_STATUS_FAST_FORWARD" });
            }
        }

        public void RefreshStyles(Theme theme) {
        }

        /// <summary>
        /// Returns the form to its starting state: no routes, empty lists (including the shared App
        /// list), and the unload action; the scan mode is left as it was.
        /// </summary>
        public void Reset() {
            _tryAgainOverlay.Hide();
            _actionBar.Clear();
            SetShipmentHeaders(new List<RunnerShipmentHeader>());
            CurrentRunnerStopHubWorkerAction = "unload";
        }

        /// <summary>
        /// Replaces the shared App.CurrentRunnerShipmentHeaders contents with every given header,
        /// while the view gets a new filtered list of only unfinished headers. The list view
        /// therefore never shows done headers, but scans and the preload bar can still find them.
        /// </summary>
        private void SetShipmentHeaders(List<RunnerShipmentHeader> runnerShipmentHeaders) {
            App.CurrentRunnerShipmentHeaders.Clear();
            App.CurrentRunnerShipmentHeaders.AddRange(runnerShipmentHeaders);
            _runnerShipmentHeaders = runnerShipmentHeaders
                .Where(i => !i.IsDone)
                .ToList();
            _runnerShipmentHeaders.Sort((a, b) => string.Compare(a.trackingNumber, b.trackingNumber, StringComparison.Ordinal));
            _listView.ItemsSource = _runnerShipmentHeaders;
            UpdatePreloadedShipmentsActionBar();
        }

        /// <summary>
        /// Refreshes the preload bar, then configures the bottom bar, which only drivers see; for
        /// non-drivers it returns before reading any route stop data.
        /// </summary>
        public override async System.Threading.Tasks.Task Show(object data = null) {
            UpdatePreloadedShipmentsActionBar();
            var shouldShowBottomActionBar = App.CurrentRunnerUserClient.IsDriver;
            _bottomActionBar.IsVisible = shouldShowBottomActionBar;
            if (!shouldShowBottomActionBar) {
                return;
            }
            var nextStop = Maindefs.GetNextRunnerRouteStopMobile(App.CurrentRunnerRouteStopMobiles, App.CurrentRunnerRouteStopMobile);
            // The last stop is detected by reference equality with the final element, so the
            // current stop must be the same instance held in the stop list.
            var isLastStop = App.CurrentRunnerRouteStopMobile == App.CurrentRunnerRouteStopMobiles.Last();
            var nextRoute = nextStop == null ? null : References.GetItem<RunnerRouteReference>(r => r._id == nextStop.runnerRoute_id);
            _bottomActionBar.UpdateLabels(
                isLastStop
                    ? "Complete Route"
                    : $"Depart For {nextStop?.siteName ?? "Invalid Site"} on {nextRoute?.name ?? "Invalid Route"}",
                isLastStop
                    ? ""
                    : $"(expected departure {Formatters.FormatTimeString(App.CurrentRunnerRouteStopMobile.departTime, isTrackingReferenceData: true, condensed: false)})");
        }

        /// <summary>
        /// Visible only while unloading with at least one header that has an EZTransfer load stop.
        /// The destination name comes from the first such header, so the label assumes they share
        /// one destination route. The label text is updated even while the bar is hidden.
        /// </summary>
        private void UpdateEZTransferBarVisibility() {
            var runnerRouteId = _actionBar.SelectedChoice?.Data as string;
            var fromRouteName = References.GetItem<RunnerRouteReference>(i => i._id == runnerRouteId)?.name;
            var toRouteName = _runnerShipmentHeaders.Find(i => !Maindefs.isIDNull(i.runnerShipmentStopForEzTransferLoad_id))?.runnerShipmentStopForEzTransferLoadRouteName;
            var count = _runnerShipmentHeaders.Count(i => !Maindefs.isIDNull(i.runnerShipmentStopForEzTransferLoad_id));
            _ezTransferActionBar.IsVisible = CurrentRunnerStopHubWorkerAction == "unload" && count > 0;
            _ezTransferActionBar.Label.Text = $"EZTransfer {count} shipment{(count == 1 ? "" : "s")} from {fromRouteName} to {toRouteName}";
        }

        /// <summary>
        /// Visible only when the current site exists in references with both evsaLioEnabled and
        /// ezUnloadEnabled set, a route is selected, the action is unload, and at least one listed
        /// header ends at this site.
        /// </summary>
        private void UpdateEZUnloadBarVisibility() {
            var runnerRouteId = _actionBar.SelectedChoice?.Data as string;
            var isDriver = App.CurrentRunnerUserClient.IsDriver;
            var siteId = isDriver ? App.CurrentRunnerRouteStopMobile.site_id : App.CurrentRunnerUserClient.site_id;
            var count = _runnerShipmentHeaders.Count(i => i.endingSite_id == siteId);
            var site = References.GetItem<SiteReference>(i => i._id == siteId);
            _ezUnloadActionBar.IsVisible = site != null && site.evsaLioEnabled && site.ezUnloadEnabled && runnerRouteId != null && CurrentRunnerStopHubWorkerAction == "unload" && count > 0;
            _ezUnloadActionBar.Label.Text = $"EZUnload {count} shipment{(count == 1 ? "" : "s")}";
        }

        /// <summary>
        /// Counts done preload headers in the shared list, since the visible list never holds done
        /// ones; the bar is hidden outside Normal mode even when the count is positive.
        /// </summary>
        private void UpdatePreloadedShipmentsActionBar() {
            var count = App.CurrentRunnerShipmentHeaders.Where(i => i.IsPreload && i.IsDone).Count();
            _preloadedShipmentsActionBar.IsVisible = CurrentScanMode == ScanMode.Normal && count > 0;
            _preloadedShipmentsActionBar.Text = $"Tap to load {count} preloaded shipment{(count == 1 ? "" : "s")}";
        }

        /// <summary>
        /// Full load: routes, then shipments for the current action, under one loading overlay
        /// whose text changes between steps. Either failure hides the overlay and shows the
        /// try-again overlay, whose retry reruns both steps from the start.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateLists() {
            // update the list
            App.LoadingOverlay.Show("Fetching Routes");
            try {
                await UpdateRouteListInternal();
            } catch (Exception e) {
                App.LoadingOverlay.Hide();
                _tryAgainOverlay.Show("Failed To Load Routes", e.Message, async () => { await UpdateLists(); });
                return;
            }
            App.LoadingOverlay.Update("Fetching Shipments");
            try {
                await UpdateShipmentListInternal(CurrentRunnerStopHubWorkerAction);
            } catch (Exception e) {
                App.LoadingOverlay.Hide();
                _tryAgainOverlay.Show("Failed To Load Shipments", e.Message, async () => { await UpdateLists(); });
                return;
            }
            _tryAgainOverlay.Hide();
            App.LoadingOverlay.Hide();
        }

        /// <summary>
        /// Rebuilds the route choices for the current site. Existing choices and labels are cleared
        /// first, so a failed request leaves the bar empty rather than showing stale routes. Errors
        /// are thrown so UpdateLists can show the try-again overlay.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateRouteListInternal() {
            _actionBar.Choices = new List<ChoiceListDialogChoice>();
            _actionBar.PrimaryActionLabel.Text = "";
            _actionBar.SecondaryActionLabel.Text = "";
            // equivalent to whether or not the user is logged into a runner
            var isDriver = App.CurrentRunnerUserClient.IsDriver;
            var siteId = isDriver ? App.CurrentRunnerRouteStopMobile.site_id : App.CurrentRunnerUserClient.site_id;
            var response = await Api.GetRunnerRouteReferencesThatTouchSite(siteId);
            if (!response.ok) {
                throw new Exception(response.message);
            }
            var options = new List<ChoiceListDialogChoice>();
            var runnerRouteMapReferences = References.GetList<RunnerRouteMapReference>();
            var userShipmentCompanyIDs = App.CurrentRunnerUserClient.shippingCompanyIDs;
            foreach (var runnerRouteReference in response.references) {
                // A route is offered only if it shares at least one shipping company id with the
                // user; a user with no company ids gets no routes.
                if (!runnerRouteReference.shippingCompanyIDs.Exists(id => userShipmentCompanyIDs.Contains(id))) {
                    continue;
                }
                var groupName = runnerRouteMapReferences.Find(r => r._id == runnerRouteReference.runnerRouteMap_id)?.name ?? "";
                options.Add(new ChoiceListDialogChoice {
                    Data = runnerRouteReference._id,
                    Text = runnerRouteReference.name,
                    GroupName = groupName,
                    Selected = isDriver && runnerRouteReference._id == App.CurrentRunnerRouteStopMobile.runnerRoute_id,
                });
            }
            _actionBar.Choices = options;
        }

        /// <summary>
        /// Public reload for a given action. The flag picks the progress indicator: the loading
        /// overlay, or the list's own refresh spinner for pull-to-refresh. The finally block always
        /// clears whichever was used, and the retry callback repeats the call with the same action
        /// and indicator choice.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateShipmentList(string targetRunnerStopHubWorkerAction, bool useLoadingOverlay = true) {
            try {
                if (useLoadingOverlay) {
                    App.LoadingOverlay.Show("Fetching Shipments");
                } else {
                    _listView.IsRefreshing = true;
                }
                await UpdateShipmentListInternal(targetRunnerStopHubWorkerAction);
                _tryAgainOverlay.Hide();
            } catch (Exception e) {
                _tryAgainOverlay.Show("Failed To Load Shipments", e.Message, async () => { await UpdateShipmentList(targetRunnerStopHubWorkerAction, useLoadingOverlay); });
            } finally {
                if (useLoadingOverlay) {
                    App.LoadingOverlay.Hide();
                } else {
                    _listView.IsRefreshing = false;
                }
            }
        }

        /// <summary>
        /// Does nothing when no route is selected, leaving the current list untouched. On an API
        /// error the bars are recomputed from the existing list before the exception is thrown to
        /// the caller.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateShipmentListInternal(string targetRunnerStopHubWorkerAction) {
            var runnerRouteId = _actionBar.SelectedChoice?.Data as string;
            if (string.IsNullOrEmpty(runnerRouteId)) {
                return;
            }
            var siteId = App.CurrentRunnerUserClient.IsDriver ? App.CurrentRunnerRouteStopMobile.site_id : App.CurrentRunnerUserClient.site_id;
            var response = await Api.GetPendingRunnerShipmentHeaders(
                targetRunnerStopHubWorkerAction,
                siteId,
                runnerRouteId
            );
            // handle API error
            if (!response.ok) {
                UpdateTopActionBarLabels();
                UpdateEZTransferBarVisibility();
                UpdateEZUnloadBarVisibility();
                throw new Exception(response.message);
            }
            // Switching actions empties the shared list before it is replaced, so headers from the
            // other action are not matched by scans.
            if (CurrentRunnerStopHubWorkerAction != targetRunnerStopHubWorkerAction) {
                App.CurrentRunnerShipmentHeaders.Clear();
            }
            SetShipmentHeaders(response.runnerShipmentHeaders);
            // The action is committed only after the new headers are set, so the counts and bars
            // computed below use the fetched list and the new action together.
            CurrentRunnerStopHubWorkerAction = targetRunnerStopHubWorkerAction;
            // Overload and Preload modes only apply while loading, so switching to unload forces
            // Normal, which also hides their banners.
            if (CurrentRunnerStopHubWorkerAction == "unload") {
                CurrentScanMode = ScanMode.Normal;
            }
            UpdateTopActionBarLabels();
            UpdateEZTransferBarVisibility();
            UpdateEZUnloadBarVisibility();
        }

        /// <summary>
        /// Primary text counts visible headers, e.g. "Loading 1 Shipment" or "Unloading 4
        /// Shipments"; secondary text names the other action, which a tap on the bar switches to.
        /// </summary>
        private void UpdateTopActionBarLabels() {
            var isLoad = CurrentRunnerStopHubWorkerAction == "load";
            var count = _runnerShipmentHeaders.Count;
            _actionBar.PrimaryActionLabel.Text = (isLoad ? "Loading " : "Unloading ") + count + (count == 1 ? " Shipment" : " Shipments");
            _actionBar.SecondaryActionLabel.Text = "Tap to view " + (isLoad ? "unloadable" : "loadable") + " shipments";
        }

        /// <summary>
        /// Returns a task that finishes when no high-priority requests remain queued; concurrent
        /// callers share the same in-flight waiter. While requests remain, the callback shows a
        /// cancelable dialog with the count, and once none remain it clears the waiter and hides
        /// the dialog. If the callback clears the waiter before WaitUntilPriorityEmpty returns, the
        /// assignment below re-stores the finished waiter, and its task is returned.
        /// </summary>
        private System.Threading.Tasks.Task WaitForHighPriorityRequests() {
            if (_waitUntilPriorityEmptyWaiter != null) {
                return _waitUntilPriorityEmptyWaiter.Task;
            }
            _waitUntilPriorityEmptyWaiter = RequestQueueWaiter.WaitUntilPriorityEmpty(RequestPriority.High, waiter => {
                var count = Api.RequestQueue.GetCountWithPriority(RequestPriority.High);
                if (count > 0) {
                    App.DisplayCancelableLoadingDialog($"Waiting for {count} pending request{(count == 1 ? "" : "s")}.", HandleWaitForHighPriorityRequestsOverlayCancel);
                    return;
                }
                _waitUntilPriorityEmptyWaiter = null;
                App.HideCancelableLoadingDialog();
            });
            return _waitUntilPriorityEmptyWaiter?.Task ?? System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
