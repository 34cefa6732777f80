/*
 * Runs the whole app inside one page. OnStart restores the server address and prepares media and
 * storage, then Init wires connectivity, location, scanner and request-queue events, builds the
 * overlays, dialogs and ContentGrid, creates the forms, restores the saved queue, and shows the
 * login form after a version check. Forms call back through delegates and events wired here, and
 * the handlers choose the next form through ShowForm. Static properties hold the logged-in user
 * and current route stop; login or route selection sets them, and depart, change of route or
 * logout clears them. Queued server requests get priorities, id patching and persistence here.
 */
using EvsaLio.Components;
using EvsaLio.Datatier;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using EvsaLio.Forms;
using EvsaLio.Interfaces;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Command = EvsaLio.Datatier.Command;

namespace EvsaLio
{
    /// <summary>
    /// Everything on this class is static apart from the constructor and lifecycle overrides; _app
    /// keeps the single instance so CreateTestPatternPhoto can reach its MainPage.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// The constructor only starts App Center, stores the instance and installs the page. Every
        /// view inside the page is created later by Init, once OnStart has run.
        /// </summary>
        public App()
        {
            Microsoft.AppCenter.AppCenter.Start("android=<android-app-secret>;" + "ios=<ios-app-secret>", typeof(Analytics), typeof(Crashes));

            _app = this;
            // _contentPage must be set here because Init, RebuildRootGrid, ShowForm, DebugPaintUi
            // and the Height and Width properties all read it.
            MainPage = _contentPage = new MainPage();
            // Page resizes keep the choice list's height fitted to the page. The handler's
            // null-conditional covers resizes that arrive before Init has created the dialog.
            _contentPage.SizeChanged += HandleContentPageSizeChanged;
        }

        /// <summary>
        /// This is an async void override, so the platform does not await it. Init starts only
        /// after the server address is restored, media is initialized and storage is vacuumed.
        /// </summary>
        protected override async void OnStart()
        {
			// When nothing is stored, this falls back to the Api's current ServerAddress, so that
			// value stays in effect until one is saved.
			Api.ServerAddress = await CrossStorage.Secure.GetObject("Api.ServerAddress", () => Api.ServerAddress);

			await CrossMedia.Current.Initialize();
            await CrossStorage.Vacuum();

            // Init is itself async void, so OnStart returns before the forms and the saved queue
            // have finished loading.
            Init();
        }

        /// <summary>
        /// Storage is flushed when the app goes to the background, so values written since the last
        /// flush are persisted. The platform does not wait for the awaited flush.
        /// </summary>
        protected override async void OnSleep()
        {
            base.OnSleep();
            await CrossStorage.Flush();
        }

        /// <summary>
        /// The developer flag is read from secure storage on every call and defaults to false. It
        /// gates the connection badge toggle, the simulate-scan button, the console and debug menu
        /// items, and the test-pattern photo.
        /// </summary>
        public static async Task<bool> IsDeveloperMode()
        {
            return await CrossStorage.Secure.GetObject("Preferences.IsDeveloperMode", () => false);
        }

        /// <summary>
        /// Login sets this and logout clears it. Many handlers dereference it without a null check,
        /// so they rely on a user being logged in when they run.
        /// </summary>
        public static RunnerUser_client CurrentRunnerUserClient { get; private set; }
        public static string CurrentLocaleCode { get; private set; }
        /// <summary>
        /// This is the stop the driver is at or driving to. Null means no active route, which stops
        /// track points from being submitted and hides Change Route from the menu.
        /// </summary>
        public static RunnerRouteStop_mobile CurrentRunnerRouteStopMobile { get; private set; }
        /// <summary>
        /// This holds all stops of the current route. It is replaced rather than cleared when a
        /// route is set or ends. UpdateForCurrentDriverAction treats its first element as the load
        /// stop.
        /// </summary>
        public static List<RunnerRouteStop_mobile> CurrentRunnerRouteStopMobiles { get; private set; } = new List<RunnerRouteStop_mobile>();
        /// <summary>
        /// These are the cached shipment headers of the site being worked. Depart and logout clear
        /// the list, opening a visit searches it by tracking number, and a completed photo delete
        /// edits it in place.
        /// </summary>
        public static readonly List<RunnerShipmentHeader> CurrentRunnerShipmentHeaders = new List<RunnerShipmentHeader>();
        public static Components.Console Console { get; private set; }
        /// <summary>
        /// The installed version string is assigned outside this class. CheckAppVersion parses it
        /// and reports FailedToCheck on the login form when parsing throws.
        /// </summary>
        public static string Version;
        public static ImageViewerOverlay ImageViewerOverlay { get; private set; }
        public static LoadingOverlay LoadingOverlay { get; private set; }
        /// <summary>
        /// This is the form ShowForm displayed last. The scan handler and the global menu both
        /// branch on its type.
        /// </summary>
        public static Form CurrentForm => _currentForm;
        /// <summary>
        /// This delegates to the site form, so it reflects scan-mode switches made from the global
        /// menu.
        /// </summary>
        public static SiteForm.ScanMode CurrentScanMode => _siteForm.CurrentScanMode;
        public static double Height => _contentPage.Height;
        public static double Width => _contentPage.Width;
        /// <summary>
        /// These platform services are assigned outside this class. They must be set before
        /// OnStart, because OnStart and Init use them at once.
        /// </summary>
        public static ICrossStorage CrossStorage;
        public static ICrossUtils CrossUtils;
        /// <summary>
        /// Init subscribes to the Connected, Disconnected and Scan events of this scanner wrapper,
        /// so it must be assigned before Init runs.
        /// </summary>
        public static CrossBarcode CrossBarcode;
        public static AudioPlayers AudioPlayers;

        static App _app;
        /// <summary>
        /// This is the form shown before the current one. ShowForm sets it on every real switch,
        /// and closing Preferences returns to it.
        /// </summary>
        static Form _previousForm;
        static Form _currentForm;
        static ContentPage _contentPage;

        static Grid _rootGrid;
        static ContentGrid _contentGrid;
        /// <summary>
        /// Each form created by the Init* methods is added here in creation order.
        /// </summary>
        static List<Form> _forms = new List<Form>();

        // Components (Non Forms)
        static AlertDialog _alertDialog;
        static CancelableLoadingDialog _cancelableLoadingDialog;
        static ChoiceListDialog _choiceListDialog;
        static ColoredAlertDialog _coloredAlertDialog;
        static EntryDialog _entryDialog;

        // Forms
        static DriverForm _driverForm;
        static LoginForm _loginForm;
        static RouteForm _routeForm;
        static PreferencesForm _preferencesForm;
        static SiteForm _siteForm;
        static ShipmentSearchForm _shipmentSearchForm;
        static ShipmentStopVisitForm _shipmentStopVisitForm;
        static ShipmentHistoryForm _shipmentHistoryForm;
        static IncidentForm _incidentForm;

        /// <summary>
        /// The dialog result is unwrapped: the returned choice list when the user accepted,
        /// otherwise null, so callers treat null as a cancel.
        /// </summary>
        public static async Task<List<ChoiceListDialogChoice>> DisplayChoiceListDialog(List<ChoiceListDialogChoice> choices, ChoiceListDialogShowOptions options)
        {
            var result = await _choiceListDialog.Show(options.TitleText, options.CancelText, options.AcceptText, choices, options);
            return result.IsPositive ? (List<ChoiceListDialogChoice>)result.Value : null;
        }

        /// <summary>
        /// The entered text is returned when the user accepts, and null when the dialog is
        /// dismissed. An empty entry comes back as an empty string, not null.
        /// </summary>
        public static async Task<string> DisplayEntryDialog(string title, string positive = "Accept", string negative = "Cancel", string defaultValue = "", Keyboard keyboard = null)
        {
            var result = await _entryDialog.Show(title, positive, negative, defaultValue, keyboard);
            return result.IsPositive ? result.Value.ToString() : null;
        }

        /// <summary>
        /// An action sheet is emulated with the single-select choice list. Every button becomes an
        /// unselected choice in a sorted, filterable list, and the title and cancel text are passed
        /// as the options.
        /// </summary>
        public static async Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var result = await DisplayChoiceListDialog(
                buttons.Select(button => new ChoiceListDialogChoice { Selected = false, Text = button }).ToList(),
                new ChoiceListDialogShowOptions(title, cancel, null)
                {
                    IsMultiSelect = false,
                    IsSorted = true,
                    ShowFilter = true,
                });

            // The result is null when the dialog was cancelled; otherwise it is the text of the
            // first choice in the returned list.
            return result?.FirstOrDefault()?.Text;
        }

        /// <summary>
        /// Passing null as the negative text leaves the alert with only its positive button.
        /// </summary>
        public static async Task DisplayAlert(string title, string message, string positive)
        {
            await _alertDialog.Show(title, message, positive, null);
        }

        /// <summary>
        /// Callers of this two-button overload either inspect IsPositive and IsCanceled, or cast
        /// the result to bool for a yes/no answer.
        /// </summary>
        public static async Task<Dialog.Result> DisplayAlert(string title, string message, string positive, string negative)
        {
            return await _alertDialog.Show(title, message, positive, negative);
        }

        /// <summary>
        /// This is not awaited. The dialog stays up until HideCancelableLoadingDialog is called,
        /// and cancelAction runs if the user cancels it.
        /// </summary>
        public static void DisplayCancelableLoadingDialog(string message, Action cancelAction)
        {
            _cancelableLoadingDialog.Show(message, cancelAction);
        }

        public static async Task DisplayColoredAlert(string title, string message, string positive, Color backgroundColor, Color textColor)
        {
            await _coloredAlertDialog.Show(title, message, positive, null, backgroundColor, textColor);
        }

        public static async Task<Dialog.Result> DisplayColoredAlert(string title, string message, string positive, string negative, Color backgroundColor, Color textColor)
        {
            return await _coloredAlertDialog.Show(title, message, positive, negative, backgroundColor, textColor);
        }

        public static void HideCancelableLoadingDialog()
        {
            _cancelableLoadingDialog.Hide();
        }

        /// <summary>
        /// Startup runs in dependency order: event subscriptions first, then the overlays and
        /// dialogs, the content grid, and the root grid that hosts them. The forms, the theme and
        /// the saved request queue follow, and the deferred version check and login form come last.
        /// Overlays and dialogs must exist before RebuildRootGrid. Forms must exist before any
        /// handler can call ShowForm.
        /// </summary>
        static async void Init()
        {
            // Connectivity changes only update the footer's connection badge.
            CrossConnectivity.Current.ConnectivityChanged += HandleConnectivityChanged;
            CrossGeolocator.Current.PositionChanged += HandleGeolocationTrackerPositionUpdate;
            // Positions are delivered no more often than every 10 seconds and only after a 10
            // metre move (the plugin's minimum time and distance). Each update becomes a track
            // point while a route stop is current.
            await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(10), 10);

            // Queue events drive the footer badge's busy, count and errored states, plus the
            // priority and completion rules in the handlers below.
            Api.IsProcessingQueueChanged += HandleApiIsProcessingQueueChanged;
            Api.ProcessQueueRequest += HandleApiProcessQueueRequest;
            Api.ProcessQueuedRequestCompleted += HandleApiProcessQueuedRequestCompleted;
            Api.ProcessQueueChanged += HandleApiProcessQueueChanged;
            Api.IsThrottlingRequestsChanged += HandleApiThrottlingRequestsChanged;

            AudioPlayers = new AudioPlayers();

            Console = new Components.Console() // Console
            {
                IsVisible = false,
            };
            // This developer console command logs the command of each queued request, in queue
            // order.
            Console.AddCommand("printqueue", args =>
            {
                Console.Log("--- PRINTING QUEUE -----------------");
                foreach (var request in Api.RequestQueue)
                {
                    Console.Log(request.command);
                }
            });

            ImageViewerOverlay = new ImageViewerOverlay() // ImageViewerOverlay
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,

                IsVisible = false,
            };

            LoadingOverlay = new LoadingOverlay() // LoadingOverlay
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,

                IsVisible = false,
            };

            // Each dialog is created once and reused for every call. RebuildRootGrid layers it
            // above the content.
            _alertDialog = new AlertDialog(); // AlertDialog
            _cancelableLoadingDialog = new CancelableLoadingDialog(); // CancelableLoadingDialog
            _choiceListDialog = new ChoiceListDialog(); // ChoiceListDialog
            _coloredAlertDialog = new ColoredAlertDialog(); // ColoredAlertDialog
            _entryDialog = new EntryDialog(); // EntryDialog

            _contentGrid = new ContentGrid(); // ContentGrid
            _contentGrid.HeaderBar.ShowGlobalMenu = HandleHeaderBarShowGlobalMenu;
            _contentGrid.CrossBarcodeActionBar.Tapped = HandleCrossBarcodeActionBarTapped;
            // The bar starts in the disconnected state. The Connected event hides it, and
            // Disconnected shows it again with the same text and colours.
            _contentGrid.CrossBarcodeActionBar.Show("Scanner not connected, tap to connect", Styles.CurrentTheme.CrossBarcodeScannerNotConnected, Color.White);
            // The badge starts from Api.IsConnected; HandleConnectivityChanged updates it
            // afterwards.
            _contentGrid.FooterBar.ConnectionBadge.IsConnected = Api.IsConnected;
            _contentGrid.FooterBar.ConnectionBadgeTapped = HandleFooterBarConnectionBadgeTapped;
            _contentGrid.FooterBar.RequestQueueBadgeTapped = HandleFooterBarRequestBadgeTapped;
            CrossBarcode.Connected += HandleCrossBarcodeConnected;
            CrossBarcode.Disconnected += HandleCrossBarcodeDisconnected;
            CrossBarcode.Scan += HandleAppCrossBarcodeScan;

            // In the root grid, row 0 stacks the content and every overlay and dialog in one cell.
            // Row 1 holds the console and sizes to fit it.
            _contentPage.Content = _rootGrid = new Grid
            {
                BackgroundColor = Color.Transparent,

                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions
                (
                    GridLength.Star, // root content area
                    GridLength.Auto  // console
                ),

                IsClippedToBounds = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // This first build puts the overlays in place before the forms load. It runs again
            // after the version check.
            RebuildRootGrid();

            InitForms();

            // The saved theme name is read from the preferences key, with the older key passed for
            // migration, and defaults to Light. ToggleTheme writes it back under the preferences
            // key.
            Styles.CurrentThemeName = await CrossStorage.Secure.GetObjectAndMigrate(
                "Preferences.ThemeName",
                "Styles.CurrentThemeName",
                "3",
                () => "Light");

            Styles.RefreshStyles();

            // The simulate-scan button shows only in developer mode. HandleSettingsFormClose
            // re-evaluates it after preferences may have changed.
            _contentGrid.FooterBar.SimulateScanIconButton.IsVisible = await IsDeveloperMode();

            // Unsynced requests saved by SaveRequestQueue are restored before anyone logs in, so
            // they are already queued when the session starts.
            await LoadRequestQueue();

            // The version check and the first form are deferred through Utils.SetTimeout, so Init
            // finishes first. The check's result appears on the login form, which is shown
            // afterwards.
            Utils.SetTimeout(1, async () =>
            {
                await CheckAppVersion();

                RebuildRootGrid();
                await ShowForm(_loginForm);
            });
        }

        /// <summary>
        /// Each form is created and its callbacks are wired to the handlers below. The order only
        /// changes the order of _forms.
        /// </summary>
        static void InitForms()
        {
            InitDriverForm();
            InitLoginForm();
            InitRouteForm();
            InitSettingsForm();
            InitShipmentSearchForm();
            InitShipmentStopVisitForm();
            InitShipmentHistoryForm();
            InitIncidentForm();
            InitSiteForm();
        }

        static void InitDriverForm()
        {
            _forms.Add(_driverForm = new DriverForm());
            _driverForm.Arrive = HandleDriverFormArrive;
        }

        static void InitLoginForm()
        {
            _forms.Add(_loginForm = new LoginForm());
            _loginForm.Login += HandleLoginFormLogin;
        }

        /// <summary>
        /// This builds the Depart Route menu choice for hub workers. Example: route "R1" on map
        /// "North" gives "Depart Route North - R1", and without a matching map it reads "Depart
        /// Route R1". It returns null when no user is logged in, the user is not a hub worker, or
        /// the site form's route id is not in the references; the menu then leaves the choice out.
        /// </summary>
        internal static ChoiceListDialogChoice GetDepartRouteChoice()
        {
            if (CurrentRunnerUserClient == null || !CurrentRunnerUserClient.IsHubWorker) return null;

            var route = References.GetItem<RunnerRouteReference>(r => r._id == _siteForm.CurrentRunnerRouteId);
            if (route == null) return null;

            var routeMap = References.GetItem<RunnerRouteMapReference>(r => r._id == route.runnerRouteMap_id);

            return new ChoiceListDialogChoice()
            {
                Text = $"Depart Route {(routeMap == null ? "" : routeMap.name + " - ")}{route?.name ?? "Invalid Route"}"
            };
        }

        /// <summary>
        /// This loads the reference lists used for names and lookups: site references for the
        /// user's shipping companies, incident reasons, routes and route maps. It reads
        /// CurrentRunnerUserClient, so it runs only after a successful login.
        /// </summary>
        static async Task InitReferences()
        {
            await References.LoadList<GetSiteReferencesForShippingCompaniesRequest, GetSiteReferencesForShippingCompaniesResponse, SiteReference>
            (
                res => res.siteReferences,
                new GetSiteReferencesForShippingCompaniesRequest { shippingCompanyIDs = CurrentRunnerUserClient.shippingCompanyIDs }
            );

            await References.LoadList<GetSiteReferencesForShippingCompaniesRequest, GetSiteReferencesForShippingCompaniesResponse, SiteReference>
            (
                res => res.siteReferences,
                new GetSiteReferencesForShippingCompaniesRequest { shippingCompanyIDs = CurrentRunnerUserClient.shippingCompanyIDs }
            );

            await References.LoadList<GetRunnerIncidentReasonReferencesRequest, GetRunnerIncidentReasonReferencesResponse, RunnerIncidentReasonReference>
            (
                res => res.references,
                null
            );

            await References.LoadList<GetRunnerRouteReferencesRequest, GetRunnerRouteReferencesResponse, RunnerRouteReference>
            (
                res => res.references,
                null
            );

            await References.LoadList<GetRunnerRouteMapReferencesRequest, GetRunnerRouteMapReferencesResponse, RunnerRouteMapReference>
            (
                res => res.references,
                null
            );
        }

        static void InitRouteForm()
        {
            _forms.Add(_routeForm = new RouteForm());
            _routeForm.PerformAction += HandleRouteFormPerformAction;
        }

        static void InitSettingsForm()
        {
            _forms.Add(_preferencesForm = new PreferencesForm());
            _preferencesForm.Close = HandleSettingsFormClose;
        }

        static void InitShipmentSearchForm()
        {
            _forms.Add(_shipmentSearchForm = new ShipmentSearchForm());
            _shipmentSearchForm.Back = HandleShipmentSearchFormBack;
            _shipmentSearchForm.EditShipmentVisit = HandleShipmentSearchFormEditShipmentVisit;
            _shipmentSearchForm.ViewShipmentHistory = HandleShipmentSearchFormViewShipmentHistory;
        }

        static void InitShipmentStopVisitForm()
        {
            _forms.Add(_shipmentStopVisitForm = new ShipmentStopVisitForm());
            _shipmentStopVisitForm.Cancel = HandleShipmentStopVisitFormCancel;
            _shipmentStopVisitForm.Save = HandleShipmentStopVisitFormSave;
            _shipmentStopVisitForm.ViewShipmentHistory = HandleShipmentStopVisitFormViewHistory;
            _shipmentStopVisitForm.ReportIncident = HandleShipmentStopVisitFormReportIncident;
        }

        static void InitShipmentHistoryForm()
        {
            _forms.Add(_shipmentHistoryForm = new ShipmentHistoryForm());
            _shipmentHistoryForm.Back = HandleShipmentHistoryFormBack;
        }

        static void InitIncidentForm()
        {
            _forms.Add(_incidentForm = new IncidentForm());
            _incidentForm.Cancel = HandleIncidentFormCancel;
            _incidentForm.Save = HandleIncidentFormSave;
        }

        /// <summary>
        /// The site form raises the most callbacks. Each handler below logs a scan, and some then
        /// open the stop visit or history form with the site form as the return form.
        /// </summary>
        static void InitSiteForm()
        {
            _forms.Add(_siteForm = new SiteForm());
            _siteForm.AddNotesAndPhotosToPreviousShipment = HandleSiteFormAddNotesAndPhotosToPreviousShipment;
            _siteForm.Depart = HandleSiteFormDepart;
            _siteForm.EditShipmentHeader = HandleSiteFormEditCachedShipmentHeader;
            _siteForm.EditDuplicateShipment = HandleSiteFormEditDuplicateShipment;
            _siteForm.FastForwardShipment = HandleSiteFormFastForwardShipment;
            _siteForm.MarkLoadedShipmentAsOverloaded = HandleSiteFormMarkLoadedShipmentAsOverloaded;
            _siteForm.MarkLoadedShipmentAsPreloaded = HandleSiteFormMarkLoadedShipmentAsPreloaded;
            _siteForm.MarkShipmentAsDone = HandleSiteFormMarkShipmentAsDone;
            _siteForm.MissingShipmentScanned = HandleSiteFormMissingShipmentScanned;
            _siteForm.NonApplicableShipmentScanned = HandleSiteFormNonApplicableShipmentScanned;
            _siteForm.ScanLookupFailed = HandleSiteFormScanLookupFailed;
            _siteForm.ShowShipmentStopVisit = HandleSiteFormShowShipmentStopVisit;
        }

        /// <summary>
        /// The badge is a view, so its state is set on the main thread whichever thread raised the
        /// event.
        /// </summary>
        static void HandleApiIsProcessingQueueChanged(bool isProcessingQueue)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _contentGrid.FooterBar.RequestQueueBadge.IsBusy = isProcessingQueue;
            });
        }

        /// <summary>
        /// This chooses the priority under which Api queues a request. The seven commands listed go
        /// in at High and return at once, track-point requests go in at Medium, and all others at
        /// Low. LoadRequestQueue uses the same mapping when it rebuilds a saved queue, so the two
        /// lists must change together.
        /// </summary>
        static async Task HandleApiProcessQueueRequest(Request requestToQueue, AsyncPriorityQueue<Request> queue)
        {
            switch (requestToQueue.Command)
            {
                case Command.deleteRunnerShipmentStopVisitPhotos:
                case Command.submitMobileErrors:
                case Command.submitRunnerShipmentScan:
                case Command.uploadRunnerShipmentStopVisitPhoto:
                case Command.uploadRunnerShipmentIncidentPhoto:
                case Command.upsertRunnerShipmentStopVisit:
                case Command.upsertRunnerShipmentStopVisits:
                    queue.Enqueue(requestToQueue, RequestPriority.High);
                    return;
            }

            // Track points get consolidated
            var req = requestToQueue as SubmitRunnerTrackPointsRequest;
            // Only track-point requests go through the consolidation check. When no queued
            // track-point request has the same runnerRoute_id, nothing matches and the request is
            // enqueued at Medium.
            if (req != null)
            {
                // The loop iterates a snapshot of the queue, so the live queue is not enumerated
                // while queued requests are modified.
                foreach (var existing in queue.ToList())
                {
                    if (!(existing is SubmitRunnerTrackPointsRequest existingReq) || (existingReq.runnerRoute_id != req.runnerRoute_id))
                        continue;

                    foreach (var point in req.runnerTrackPoints)
                    {
                        existingReq.runnerTrackPoints.Add(point);
                        return;
                    }
                }

                queue.Enqueue(requestToQueue, RequestPriority.Medium);
            }
            else
                queue.Enqueue(requestToQueue, RequestPriority.Low);
        }

        /// <summary>
        /// This runs on every queue change. It persists the queue first, then sets the footer
        /// badge's pending count on the main thread.
        /// </summary>
        static async Task HandleApiProcessQueueChanged()
        {
            await SaveRequestQueue();

            Device.BeginInvokeOnMainThread(() =>
            {
                _contentGrid.FooterBar.RequestQueueBadge.Count = Api.RequestQueue.Count;
            });
        }

        /// <summary>
        /// This decides the result reported to Api for a finished queued request. Network failures
        /// and failed submitMobileErrors requests return false. Every request type in the switch
        /// returns true even when the server rejected it; most cases first submit a mobile error
        /// for the rejection. Any other request returns response.ok.
        /// </summary>
        static async Task<bool> HandleApiProcessQueuedRequestCompleted(Response response, AsyncPriorityQueue<Request> queue)
        {
            if (!response.ok && response.IsNetworkError)
            {
                return false;
            }

            // A failed error report returns false here, before the switch, so it never triggers
            // another SubmitMobileError.
            if (!response.ok && response.Request.Command == Command.submitMobileErrors)
            {
                return false;
            }

            // This is null when no user is logged in. It is passed into each mobile error report.
            var sessionRunnerUser_id = CurrentRunnerUserClient?._id;

            switch (response.Request)
            {
                case DeleteRunnerShipmentStopVisitPhotosRequest req:
                    {
                        if (!response.ok)
                        {
                            await Api.SubmitMobileError(MobileError.FromResponse(response, sessionRunnerUser_id, req.RunnerRouteId));
                            return true;
                        }

                        // On success, the deleted photo ids are removed from the cached visit
                        // whose LocalId matches the request, so the site form's cached copy
                        // matches what was sent.
                        foreach (var header in CurrentRunnerShipmentHeaders)
                        {
                            var cachedVisit = header.currentRunnerShipmentStopVisit;
                            if (cachedVisit == null || cachedVisit.LocalId != req.LocalVisitId)
                                continue;

                            foreach (string photoFileId in req.photoFile_ids)
                            {
                                cachedVisit.photoFile_ids.Remove(photoFileId);
                            }
                        }

                        return true;
                    }

                case UploadRunnerShipmentStopVisitPhotoRequest req:
                    {
                        if (!response.ok)
                        {
                            await Api.SubmitMobileError(MobileError.FromResponse(response, sessionRunnerUser_id, req.RunnerRouteId));
                            return true;
                        }

                        // A queued delete can name a photo, by file name, that was still waiting
                        // to upload. When that upload finishes, the delete gets the returned
                        // file_id and drops the name. Example: a.jpg is queued for upload and then
                        // removed, so the delete holds a.jpg in QueuedFileNamesToResolve; once the
                        // upload returns id f1, the delete carries f1.
                        var res = (UploadRunnerShipmentStopVisitPhotoResponse)response;
                        foreach (var item in queue.ToList())
                        {
                            if (item == req || !(item is DeleteRunnerShipmentStopVisitPhotosRequest deleteRequest))
                                continue;

                            // The names are copied with ToList, so removing from
                            // QueuedFileNamesToResolve inside the loop does not break the
                            // enumeration.
                            foreach (var fileNameToResolve in deleteRequest.QueuedFileNamesToResolve.ToList())
                            {
                                if (req.runnerShipmentStopVisitData.FileName == fileNameToResolve)
                                {
                                    deleteRequest.photoFile_ids.Add(res.file_id);
                                    deleteRequest.QueuedFileNamesToResolve.Remove(fileNameToResolve);
                                }
                            }
                        }
                        
                        return true;
                    }

                // Incident photo uploads are always reported as complete, whatever the response.
                case UploadRunnerShipmentIncidentPhotoRequest _:
                    {
                        return true;
                    }

                case SubmitRunnerShipmentScanRequest req:
                    {
                        if (!response.ok)
                        {
                            await Api.SubmitMobileError(MobileError.FromResponse(response, sessionRunnerUser_id, req.runnerShipmentScan.runnerRoute_id));
                        }
                        return true;
                    }

                case SubmitRunnerTrackPointsRequest req:
                    {
                        if (!response.ok)
                        {
                            await Api.SubmitMobileError(MobileError.FromResponse(response, sessionRunnerUser_id, req.runnerRoute_id));
                        }
                        return true;
                    }

                case UpsertRunnerShipmentStopVisitRequest req:
                    {
                        if (!response.ok)
                        {
                            await Api.SubmitMobileError(MobileError.FromResponse(response, sessionRunnerUser_id, req.runnerShipmentStopVisit.runnerRoute_id));

                            // Photo uploads and deletes for the failed visit are moved behind
                            // another queued upsert of the same visit, or removed when none is
                            // queued.
                            DetachPhotoRequestsFromFailedUpsert(req, queue);
                            return true;
                        }

                        // After a successful upsert, later queued requests for the same visit
                        // receive the server ids. Upserts with the same tracking number get the
                        // visit _id, and photo uploads and deletes with the same LocalId get the
                        // visit _id and route id. HandleShipmentStopVisitFormSave queues photo
                        // requests with a null visit id, so they depend on this step.
                        var res = (UpsertRunnerShipmentStopVisitResponse)response;
                        foreach (var item in queue.ToList())
                        {
                            if (item is UpsertRunnerShipmentStopVisitRequest upsertRequest && upsertRequest.runnerShipmentStopVisit.TrackingNumber == req.runnerShipmentStopVisit.TrackingNumber && response.ok)
                                upsertRequest.runnerShipmentStopVisit._id = res.runnerShipmentStopVisit._id;
                            else if (response.ok && item is UploadRunnerShipmentStopVisitPhotoRequest uploadRequest && req.runnerShipmentStopVisit.LocalId == uploadRequest.LocalVisitId)
                            {
                                uploadRequest.runnerShipmentStopVisit_id = res.runnerShipmentStopVisit._id;
                                uploadRequest.RunnerRouteId = res.runnerShipmentStopVisit.runnerRoute_id;
                            }
                            else if (response.ok && item is DeleteRunnerShipmentStopVisitPhotosRequest deleteRequest && req.runnerShipmentStopVisit.LocalId == deleteRequest.LocalVisitId)
                            {
                                deleteRequest.runnerShipmentStopVisit_id = res.runnerShipmentStopVisit._id;
                                deleteRequest.RunnerRouteId = res.runnerShipmentStopVisit.runnerRoute_id;
                            }
                        }

                        return true;
                    }

                case UpsertRunnerShipmentStopVisitsRequest req:
                    {
                        if (!response.ok)
                        {
                            // The error report uses the first visit's route; an empty batch gives
                            // a null route id.
                            await Api.SubmitMobileError(MobileError.FromResponse(response, sessionRunnerUser_id, req.runnerShipmentStopVisits.FirstOrDefault()?.runnerRoute_id));
                        }
                        return true;
                    }

            }

            // Requests with no case above count as complete only when the server accepted them.
            return response.ok;
        }

        /// <summary>
        /// Throttling shows as an errored request badge, which clears when Api stops throttling.
        /// </summary>
        static void HandleApiThrottlingRequestsChanged(bool throttling)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _contentGrid.FooterBar.RequestQueueBadge.IsErrored = throttling;
            });
        }

        static void HandleConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            _contentGrid.FooterBar.ConnectionBadge.IsConnected = e.IsConnected;
        }

        static void HandleContentPageSizeChanged(object sender, EventArgs args)
        {
            _choiceListDialog?.UpdateListViewHeight();
        }

        static void HandleCrossBarcodeConnected(object sender, EventArgs e)
        {
            _contentGrid.CrossBarcodeActionBar.Hide();
        }

        static void HandleCrossBarcodeDisconnected(object sender, EventArgs e)
        {
            _contentGrid.CrossBarcodeActionBar.Show("Scanner not connected, tap to connect", Styles.CurrentTheme.CrossBarcodeScannerNotConnected, Color.White);
        }

        /// <summary>
        /// Hardware scans are routed by the current form. The site and shipment search forms
        /// process the barcode. The driver form plays an error sound and offers to arrive at the
        /// next site. Scans on any other form are ignored.
        /// </summary>
        static async void HandleAppCrossBarcodeScan(object sender, CrossBarcode.ScanEventArgs e)
        {
            switch (CurrentForm)
            {
                case SiteForm _:
                    _siteForm.ProcessCrossBarcodeScan(e.Barcode);
                    break;
                case DriverForm _:
                    AudioPlayers.Error.Play();

                    // ARRIVE is the negative button, so only that choice reaches ArriveAtNextSite;
                    // OK or dismissing the alert returns.
                    var result = await DisplayColoredAlert("Error", "You can only scan shipments while at a site. Tap \"ARRIVE\" to arrive at the next site.", "OK", "ARRIVE", Color.Orange, Color.Black);
                    if (result.IsCanceled || result.IsPositive)
                    {
                        return;
                    }

                    await ArriveAtNextSite();
                    break;
                case ShipmentSearchForm _:
                    _shipmentSearchForm.ProcessCrossBarcodeScan(e.Barcode);
                    break;
            }
        }

        static async void HandleCrossBarcodeActionBarTapped(object sender, EventArgs eventArgs)
        {
            await ConnectCrossBarcode();
        }

        static async void HandleDriverFormArrive(object sender, EventArgs eventArgs)
        {
            await ArriveAtNextSite();
        }

        /// <summary>
        /// This developer-only switch toggles a simulated disconnect on both the badge and Api.
        /// Outside developer mode, tapping the badge does nothing.
        /// </summary>
        static async void HandleFooterBarConnectionBadgeTapped(object sender, EventArgs e)
        {
            if (!await IsDeveloperMode()) return;

            var connectionBadge = _contentGrid.FooterBar.ConnectionBadge;
            connectionBadge.IsFakeDisconnected = !connectionBadge.IsFakeDisconnected;

            Api.IsFakeDisconnected = connectionBadge.IsFakeDisconnected;
        }

        /// <summary>
        /// This summarises the unsynced queue. Example: a count of 1 shows "You currently have 1
        /// unsynced change." with the singular second sentence. A count of 0 shows "All Changes
        /// Synced" with "No changes to sync.", and any stored queue error is then left out.
        /// </summary>
        static async void HandleFooterBarRequestBadgeTapped(object sender, EventArgs e)
        {
            var count = Api.RequestQueue.Count;
            var s = count == 1 ? "" : "s";

            var message =
                $"You currently have {count} unsynced change{s}.\n\n" +
                $"The change{s} will be synced once a WiFi or cell network connection has been established.";

            if (Api.FailedQueuedRequestErrorMessage != null)
            {
                message += $"\n\nERROR: {Api.FailedQueuedRequestErrorMessage}";
            }

            await DisplayAlert(count > 0 ? "Unsynced Changes" : "All Changes Synced",
                               count > 0 ? message : "No changes to sync.",
                               "OK");
        }

        /// <summary>
        /// Each position update becomes a track point for the current route stop. Updates are
        /// dropped while no stop is current, such as before a route is chosen or after it ends.
        /// </summary>
        static async void HandleGeolocationTrackerPositionUpdate(object sender, PositionEventArgs e)
        {
            if (CurrentRunnerRouteStopMobile == null) return;

            // Latitude and longitude are sent as strings from double.ToString; the other numeric
            // fields go through Fixed.Scale.
            await Api.SubmitRunnerTrackPoint(CurrentRunnerRouteStopMobile.runnerRoute_id, new RunnerTrackPoint
            {
                accuracy = Fixed.Scale(e.Position.Accuracy),
                altitude = Fixed.Scale(e.Position.Altitude),
                bearing = Fixed.Scale(e.Position.Heading),
                clientTimestamp = Utils.NowMilliseconds(),
                lat = e.Position.Latitude.ToString(),
                lng = e.Position.Longitude.ToString(),
                speed = Fixed.Scale(e.Position.Speed),
                runnerRouteStop_id = CurrentRunnerRouteStopMobile._id
            });
        }

        /// <summary>
        /// The header menu is built from the current state, shown, and then dispatched on the
        /// chosen item by reference equality with the choice objects created here. Scan-mode
        /// switches appear only on the site form; Overload and Preload appear only while it is
        /// loading shipments and not already in that mode. Developer items appear only in developer
        /// mode.
        /// </summary>
        static async void HandleHeaderBarShowGlobalMenu(object sender, EventArgs eventArgs)
        {
            var switchToNormalScanModeChoice = new ChoiceListDialogChoice("Switch to Normal Scanning");
            var switchToOverloadScanModeChoice = new ChoiceListDialogChoice("Switch to Overload Scanning");
            var switchToPreloadScanModeChoice = new ChoiceListDialogChoice("Switch to Preload Scanning");

            var searchShipmentsChoice = new ChoiceListDialogChoice("Search Shipments");

            ChoiceListDialogChoice departRouteChoice = GetDepartRouteChoice();

            var changeRouteChoice = new ChoiceListDialogChoice("Change Route");
            var viewMapChoice = new ChoiceListDialogChoice("View Map");
            var disconnectScannerChoice = new ChoiceListDialogChoice("Disconnect Scanner");
            var preferences = new ChoiceListDialogChoice("Preferences");
            var logoutChoice = new ChoiceListDialogChoice("Logout");
            var toggleConsoleChoice = new ChoiceListDialogChoice($"{(Console.IsVisible ? "Hide" : "Show")} Console");
            var debugPaintUiChoice = new ChoiceListDialogChoice("Debug Paint UI");
            var clearDebugPaintUiChoice = new ChoiceListDialogChoice("Clear Debug Paint UI");
            // Choices appear in the order they are added, since IsSorted is false below.
            var choices = new List<ChoiceListDialogChoice>();
            if (CurrentForm is SiteForm)
                choices.Add(searchShipmentsChoice);
            if (CurrentForm is SiteForm && _siteForm.CurrentScanMode != SiteForm.ScanMode.Normal)
                choices.Add(switchToNormalScanModeChoice);
            if (CurrentForm is SiteForm && _siteForm.IsLoadingShipments && _siteForm.CurrentScanMode != SiteForm.ScanMode.Overload)
                choices.Add(switchToOverloadScanModeChoice);
            if (CurrentForm is SiteForm && _siteForm.IsLoadingShipments && _siteForm.CurrentScanMode != SiteForm.ScanMode.Preload)
                choices.Add(switchToPreloadScanModeChoice);
            if (departRouteChoice != null)
                choices.Add(departRouteChoice);
            if (CurrentRunnerRouteStopMobile != null)
                choices.Add(changeRouteChoice);
            if (CrossBarcode.IsConnected)
                choices.Add(disconnectScannerChoice);
            choices.Add(preferences);
            if (CurrentRunnerUserClient != null)
                choices.Add(logoutChoice);
            if (await IsDeveloperMode())
            {
                choices.Add(toggleConsoleChoice);
                choices.Add(debugPaintUiChoice);
                choices.Add(clearDebugPaintUiChoice);
            }

            var result = await DisplayChoiceListDialog(choices, new ChoiceListDialogShowOptions
            {
                AcceptText = null,
                CancelText = "Cancel",
                IsMultiSelect = false,
                IsSorted = false,
                ShowFilter = false,
            });

            // A null result, or no selected item, means the menu was cancelled.
            var selected = result?.FirstOrDefault(i => i.Selected);
            if (selected == null)
                return;

            // departRouteChoice may be null, but selected is never null here, so that comparison
            // cannot match when the choice was left out.
            if (selected == switchToNormalScanModeChoice)
                _siteForm.CurrentScanMode = SiteForm.ScanMode.Normal;
            else if (selected == switchToOverloadScanModeChoice)
                _siteForm.CurrentScanMode = SiteForm.ScanMode.Overload;
            else if (selected == switchToPreloadScanModeChoice)
                _siteForm.CurrentScanMode = SiteForm.ScanMode.Preload;
            else if (selected == searchShipmentsChoice)
            {
                // Drivers search at their current stop's site; hub workers search at their own
                // assigned site.
                var siteId = CurrentRunnerUserClient.IsDriver ? CurrentRunnerRouteStopMobile.site_id : CurrentRunnerUserClient.site_id;
                _shipmentSearchForm.SetValues(_siteForm.CurrentRunnerRouteId, siteId, _siteForm.CurrentRunnerStopHubWorkerAction);

                await ShowForm(_shipmentSearchForm);
            }
            else if (selected == departRouteChoice)
            {
                var siteId = CurrentRunnerUserClient.site_id;
                var routeId = _siteForm.CurrentRunnerRouteId;

                // Hub-worker departure only calls Api.DepartSite. Unlike HandleSiteFormDepart, it
                // changes no route state or form, and it shows nothing but errors.
                LoadingOverlay.Show("Departing Route");
                var response = await Api.DepartSite(routeId, siteId);
                LoadingOverlay.Hide();

                if (!response.ok)
                {
                    await DisplayAlert("Error", response.message, "OK");
                }
            }
            else if (selected == changeRouteChoice)
                await ChangeRoute();
            else if (selected == disconnectScannerChoice)
            {
                // Forgetting the saved device name stops ShowForm from reconnecting on its own the
                // next time a scanning form appears.
                CrossBarcode.Disconnect();
                await CrossStorage.Secure.InvalidateObject<string>("App.ScannerDeviceName");
            }
            else if (selected == preferences)
                await ShowForm(_preferencesForm);
            else if (selected == logoutChoice)
                Logout(confirm: true);
            else if (selected == toggleConsoleChoice)
                Console.IsVisible = !Console.IsVisible;
            else if (selected == debugPaintUiChoice)
                DebugPaintUi();
            else if (selected == clearDebugPaintUiChoice)
                ClearDebugPaintUi();
        }

        /// <summary>
        /// Credentials are saved according to Remember Me, then Api.Login is called with the client
        /// timestamp, and clock-skew errors and other failures are handled. The session is stored,
        /// the saved queue is left to drain, references load, and the scanner connects on iOS. Hub
        /// workers then go to the site form. Drivers go to the route form or, when the server
        /// reports a current route or stop, get a resume prompt.
        /// </summary>
        static async void HandleLoginFormLogin(object sender, LoginForm.LoginEventArgs e)
        {
            LoadingOverlay.Show("Logging In");

            // An empty identifier is not stored, which leaves any identifier saved earlier in
            // place.
            if (e.Identifier != "")
                await CrossStorage.Secure.InsertObject<string>("LoginForm.Identifier", e.Identifier);

            await CrossStorage.Secure.InsertObject<bool>("LoginForm.RememberMe", e.RememberMe);
            if (e.RememberMe)
            {
                await CrossStorage.Secure.InsertObject<string>("LoginForm.Password", e.Password);
            }
            else
            {
                await CrossStorage.Secure.InvalidateObject<string>("LoginForm.Password");
            }

            var loginResponse = await Api.Login(e.Identifier, e.Password, Utils.NowMilliseconds());
            // The server rejected the device clock. The user is offered the platform's date and
            // time settings; the iOS text also spells out where the setting is.
            if (!loginResponse.ok && loginResponse.code == ErrorCode.clientTimestampOutOfSync)
            {
                LoadingOverlay.Hide();
                var settingsMessage = Device.RuntimePlatform == Device.Android
                    ? "Would you like to open the date and time settings to adjust this?"
                    : "Would you like to open settings to adjust this? " +
                      "You'll need to go to \"General > Date & Time\" " +
                      "then ensure either \"Set Automatically\" is turned on, or that the time is set correctly.";

                var openSettings = (bool)await DisplayAlert("Login Failed", $"{loginResponse.message}\n\n{settingsMessage}", "YES", "NO");
                if (openSettings)
                    CrossUtils.OpenDateAndTimeSettings();

                return;
            }

            if (!loginResponse.ok)
            {
                LoadingOverlay.Hide();
                await DisplayAlert("Login Failed", loginResponse.message, "OK");
                return;
            }

            // The fields are cleared only after a successful login, and only when Remember Me is
            // off.
            if (!e.RememberMe)
                _loginForm.ClearFields();

            // The session token and user are set before InitReferences, which reads the user's
            // shipping company ids.
            await CrossStorage.Secure.InsertObject<string>("Api.SessionToken", loginResponse.sessionToken);
            CurrentRunnerUserClient = loginResponse.runnerUserClient;
            CurrentLocaleCode = loginResponse.localeCode;

            var requestCount = Api.RequestQueue.Count;
            if (requestCount > 0)
                LoadingOverlay.Show($"Syncing Request Queue. Waiting for {requestCount} pending request{(requestCount == 1 ? "" : "s")}.");

            // This waits until Api.RequestQueue is empty, updating the overlay as the count falls
            // and hiding it at zero. A null waiter means there is nothing to wait for, and the
            // Task.FromResult fallback completes at once.
            await (RequestQueueWaiter.WaitUntilEmpty(waiter =>
            {
                requestCount = Api.RequestQueue.Count;
                if (requestCount <= 0)
                    LoadingOverlay.Hide();
                else
                    LoadingOverlay.Update($"Syncing Request Queue. Waiting for {requestCount} pending request{(requestCount == 1 ? "" : "s")}.");
            })?.Task ?? Task.FromResult(true));

            LoadingOverlay.Update("Loading References");
            await InitReferences();

            // Connect to the scanner
            if (Device.RuntimePlatform == Device.iOS)
                await ConnectCrossBarcode();

            // Hub workers skip route selection. The site form is filled and shown, and the header
            // shows the assigned site's name, or "Invalid Site" when it is missing from the
            // references.
            if (CurrentRunnerUserClient.IsHubWorker)
            {
                await _siteForm.UpdateLists();
                await ShowForm(_siteForm);
                _contentGrid.HeaderBar.SetSecondaryLabelText(References.GetItem<SiteReference>(site => site._id == CurrentRunnerUserClient.site_id)?.name ?? "Invalid Site");
                LoadingOverlay.Hide();
                return;
            }

            LoadingOverlay.Update("Fetching User Info");
            var getCurrentValuesResponse = await Api.GetRunnerRouteCurrentValuesForRunnerUser();
            LoadingOverlay.Hide();

            if (!getCurrentValuesResponse.ok)
            {
                await DisplayAlert("Error", getCurrentValuesResponse.message, "OK");
                return;
            }

            // When both ids are null, the driver has no route in progress, so the route form opens
            // for a fresh choice.
            if (Maindefs.isIDNull(getCurrentValuesResponse.currentRunnerRoute_id) && Maindefs.isIDNull(getCurrentValuesResponse.currentRunnerRouteStop_id))
            {
                await ShowForm(_routeForm);
            }
            else
            {
                // Example: action drivingTo at site Depot on route R1 asks 'Are you still driving
                // to "Depot" on route R1?'. Any other action asks 'Are you still at Depot on route
                // R1?'.
                string message = "Are you still ";
                message += getCurrentValuesResponse.currentRunnerStopDriverAction == "drivingTo"
                    ? $"driving to \"{getCurrentValuesResponse.currentRunnerRouteSiteName}\" on route {getCurrentValuesResponse.currentRunnerRouteName}?"
                    : $"at {getCurrentValuesResponse.currentRunnerRouteSiteName} on route {getCurrentValuesResponse.currentRunnerRouteName}?";

                message += "\n\n";
                message += "Saying no will clear you from this route.";

                var resume = (bool)await DisplayAlert("Resume Route", message, "YES", "NO");
                if (!resume)
                {
                    // Declining clears the server's current driver fields for that route before
                    // the route form is shown.
                    await ClearRouteCurrentValues(getCurrentValuesResponse.currentRunnerRoute_id);
                    await ShowForm(_routeForm);
                }
                else
                {
                    // Any failure while restoring the route and stop clears the route on the
                    // server and sends the driver back to route selection.
                    try
                    {
                        LoadingOverlay.Show("Resuming Route");
                        await _routeForm.UpdateListsAndSetCurrentRouteAndStop(getCurrentValuesResponse.currentRunnerRoute_id, getCurrentValuesResponse.currentRunnerRouteStop_id);
                    }
                    catch (Exception ex)
                    {
                        LoadingOverlay.Hide();
                        await DisplayAlert("Error", $"{ex.Message}\n\nYou will need to select your route and current stop again.", "OK");
                        await ClearRouteCurrentValues(getCurrentValuesResponse.currentRunnerRoute_id);
                        await ShowForm(_routeForm);
                        return;
                    }

                    // The stop is found by id among the stops the route form just loaded. This
                    // sets the current stop and stop list, then shows the site or driver form.
                    await UpdateForCurrentDriverAction
                    (
                         _routeForm.RunnerRouteStops.Find(stop => stop._id == getCurrentValuesResponse.currentRunnerRouteStop_id),
                         _routeForm.RunnerRouteStops,
                         getCurrentValuesResponse.currentRunnerStopDriverAction
                    );

                    LoadingOverlay.Hide();
                }
            }
        }

        /// <summary>
        /// The chosen stop and driver action are saved on the server first. Local state and the
        /// shown form change only when that succeeds.
        /// </summary>
        static async void HandleRouteFormPerformAction(object sender, RouteForm.PerformActionEventArgs e)
        {
            LoadingOverlay.Show("Updating Route");
            var response = await Api.UpdateRunnerRouteCurrentDriverFields(e.RunnerRouteStopMobile.runnerRoute_id, CurrentRunnerUserClient._id, e.RunnerStopDriverAction, e.RunnerRouteStopMobile._id);
            LoadingOverlay.Hide();

            if (!response.ok)
            {
                await DisplayAlert("Error", response.message, "OK");
            }
            else
            {
                await UpdateForCurrentDriverAction(e.RunnerRouteStopMobile, e.RunnerRouteStopMobiles, e.RunnerStopDriverAction);
            }
        }

        /// <summary>
        /// This returns to whichever form was shown before Preferences, after refreshing the
        /// developer-only scan button in case the setting changed.
        /// </summary>
        static async void HandleSettingsFormClose(object sender, EventArgs e)
        {
            _contentGrid.FooterBar.SimulateScanIconButton.IsVisible = await IsDeveloperMode();
            await ShowForm(_previousForm);
        }

        static async void HandleShipmentSearchFormBack(object sender, EventArgs e)
        {
            await ShowForm(_siteForm);
        }

        /// <summary>
        /// The visit is stamped with the current time and user before editing. Opened from search,
        /// it uses IsEditingForScan false and returns to the search form.
        /// </summary>
        static async void HandleShipmentSearchFormEditShipmentVisit(object sender, ShipmentSearchForm.EditShipmentVisitEventArgs e)
        {
            var now = Utils.NowMilliseconds();
            e.RunnerShipmentStopVisit.actualTimestamp = now;
            e.RunnerShipmentStopVisit.manualTimestamp = now;
            e.RunnerShipmentStopVisit.runnerUser_id = CurrentRunnerUserClient._id;
            e.RunnerShipmentStopVisit.performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = e.RunnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerShipmentStop.action,
                IsEditingForScan = false,
                ReturnForm = _shipmentSearchForm
            });

            await ShowForm(_shipmentStopVisitForm);
        }

        static async void HandleShipmentSearchFormViewShipmentHistory(object sender, ShipmentSearchForm.ViewShipmentHistoryEventArgs e)
        {
            await _shipmentHistoryForm.SetValues(e.RunnerShipment, _shipmentSearchForm);
            await ShowForm(_shipmentHistoryForm);
        }

        /// <summary>
        /// The visit is discarded, so the photo files taken for it and still waiting to upload are
        /// deleted before returning.
        /// </summary>
        static async void HandleShipmentStopVisitFormCancel(object sender, ShipmentStopVisitForm.SaveAndCancelEventArgs e)
        {
            LoadingOverlay.Show("Cleaning Up");
            foreach (string fileName in e.RunnerShipmentStopVisit.FileNamesToUpload)
            {
                await CrossStorage.DeleteFile(fileName);
            }
            await ShowForm(e.ReturnForm);
            LoadingOverlay.Hide();
        }

        static async void HandleIncidentFormCancel(object sender, IncidentForm.SaveAndCancelEventArgs e)
        {
            LoadingOverlay.Show("Cleaning Up");
            await ShowForm(e.ReturnForm);
            LoadingOverlay.Hide();
        }

        /// <summary>
        /// Saving queues, in order: the upsert, one upload per new photo, a delete of already
        /// uploaded photo ids, and a delete of photos still queued by file name. Each photo request
        /// carries the visit's LocalId and a null server id, which the upsert's completion handler
        /// fills in, so the upsert must be queued first. Api.Syncing stays off until all of them
        /// are queued and the queue is saved.
        /// </summary>
        static async void HandleShipmentStopVisitFormSave(object sender, ShipmentStopVisitForm.SaveAndCancelEventArgs e)
        {
            Api.Syncing = false;

            await Api.UpsertRunnerShipmentStopVisit(e.RunnerShipmentStopVisit);

            // The names are copied because each one is removed from FileNamesToUpload once it is
            // queued.
            var fileNamesToUpload = e.RunnerShipmentStopVisit.FileNamesToUpload.ToList();
            for (int i = 0, len = fileNamesToUpload.Count; i < len; ++i)
            {
                var pendingFileName = fileNamesToUpload[i];
                await Api.UploadRunnerShipmentStopVisitPhoto(null, pendingFileName, e.RunnerShipmentStopVisit.LocalId);
                e.RunnerShipmentStopVisit.FileNamesToUpload.Remove(pendingFileName);
            }

            var photoFileIDsToRemove = e.RunnerShipmentStopVisit.PhotoFileIDsToRemove;
            if (photoFileIDsToRemove.Count > 0)
            {
                // The last argument says whether the list holds server photo ids (false) or file
                // names still waiting to upload (true). The upload completion handler resolves the
                // file names.
                await Api.DeleteRunnerShipmentStopVisitPhotos(null, photoFileIDsToRemove.ToList(), e.RunnerShipmentStopVisit.LocalId, false);
                photoFileIDsToRemove.Clear();
            }

            var queuedFileNamesToRemove = e.RunnerShipmentStopVisit.QueuedFileNamesToRemove;
            if (queuedFileNamesToRemove.Count > 0)
            {
                await Api.DeleteRunnerShipmentStopVisitPhotos(null, queuedFileNamesToRemove.ToList(), e.RunnerShipmentStopVisit.LocalId, true);
                queuedFileNamesToRemove.Clear();
            }

            await SaveRequestQueue();

            // Notes-only visits do not change which shipments the site form lists.
            if (!e.RunnerShipmentStopVisit.isNotesOnly)
                _siteForm.AddOrRemoveRunnerShipmentHeader(e.RunnerShipmentHeader, e.RunnerShipmentStopVisit);

            Api.Syncing = true;
            await ShowForm(e.ReturnForm);
        }

        /// <summary>
        /// Incident photos are uploaded with the incident id from the submit response, so unlike
        /// visit photos they need no id patching later. Syncing is off until the incident and its
        /// photos are queued and saved.
        /// </summary>
        static async void HandleIncidentFormSave(object sender, IncidentForm.SaveAndCancelEventArgs e)
        {
            Api.Syncing = false;

            e.RunnerShipmentIncident.performedBy = CurrentRunnerUserClient.FirstInitialLastName;
            e.RunnerShipmentIncident.user_id = CurrentRunnerUserClient._id;

            var upsertResponse = await Api.SubmitRunnerShipmentIncident(e.RunnerShipmentIncident);

            // Upload photos
            var fileNamesToUpload = e.RunnerShipmentIncident.FileNamesToUpload.ToList();
            for (int i = 0, len = fileNamesToUpload.Count; i < len; ++i)
            {
                var pendingFileName = fileNamesToUpload[i];
                await Api.UploadRunnerShipmentIncidentPhoto(upsertResponse.runnerShipmentIncident._id, pendingFileName, e.RunnerShipmentIncident.LocalId);
                e.RunnerShipmentIncident.FileNamesToUpload.Remove(pendingFileName);
            }
            await SaveRequestQueue();

            Api.Syncing = true;
            await DisplayAlert("Incident Reported", "This incident has been reported", "OK");
            await ShowForm(e.ReturnForm);
        }

        /// <summary>
        /// The shipment is fetched live by tracking number. A successful response without a
        /// shipment is reported as one that no longer exists.
        /// </summary>
        static async void HandleShipmentStopVisitFormViewHistory(object sender, ShipmentStopVisitForm.ViewShipmentHistoryEventArgs e)
        {
            LoadingOverlay.Show($"Fetching Shipment \"{e.RunnerShipmentTrackingNumber}\"");
            var response = await Api.GetRunnerShipmentByTrackingNumber(e.RunnerShipmentTrackingNumber);

            LoadingOverlay.Hide();
            if (!response.ok)
            {
                await DisplayAlert("Error", response.message, "OK");
            }
            else
            {
                var shipment = response.runnerShipment;
                if (shipment == null)
                {
                    await DisplayColoredAlert($"Shipment No Longer Exists - {e.RunnerShipmentTrackingNumber}", "This shipment no longer exists.", "OK", Color.Red, Color.Black);
                }
                else
                {
                    await _shipmentHistoryForm.SetValues(shipment, _shipmentStopVisitForm);
                    await ShowForm(_shipmentHistoryForm);
                }
            }
        }

        /// <summary>
        /// This opens the incident form for the visit being edited. Saving or cancelling there
        /// returns to the stop visit form.
        /// </summary>
        static async void HandleShipmentStopVisitFormReportIncident(object sender, ShipmentStopVisitForm.ReportIncidentEventArgs e)
        {
            _incidentForm.Update(new IncidentForm.IncidentFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = e.RunnerShipmentStopVisit,
                ReturnForm = _shipmentStopVisitForm,
            });
            await ShowForm(_incidentForm);
        }

        static async void HandleShipmentHistoryFormBack(object sender, ShipmentHistoryForm.BackEventArgs e)
        {
            await ShowForm(e.ReturnForm);
        }

        /// <summary>
        /// A shipment already scanned further along its route is logged as a BEYOND_STOP scan; ADD
        /// NOTE then opens a notes-only visit. Route, stop and site come from the stop when
        /// present, otherwise from the visit. The day number defaults to 1 when neither has one.
        /// </summary>
        static async void HandleSiteFormAddNotesAndPhotosToPreviousShipment(object sender, SiteForm.SiteFormEventArgs e)
        {
            var routeId = e.RunnerShipmentStop?.runnerRoute_id ?? e.RunnerShipmentStopVisit?.runnerRoute_id;
            var stopId = e.RunnerShipmentStop?._id ?? e.RunnerShipmentStopVisit?.runnerShipmentStop_id;
            var siteId = e.RunnerShipmentStop?.site_id ?? e.RunnerShipmentStopVisit?.site_id;
            var dayNumber = e.RunnerShipmentStop?.dayNumber ?? e.RunnerShipmentStopVisit?.dayNumber ?? 1;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = Utils.NowMilliseconds(),
                performedBy = CurrentRunnerUserClient.FirstInitialLastName,
                runnerRoute_id = routeId,
                site_id = siteId,
                status = "SCAN_STATUS_BEYOND_STOP",
                trackingNumber = e.RunnerShipmentHeader.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var result = await DisplayColoredAlert($"Shipment Past Stop - {e.RunnerShipmentHeader.trackingNumber}", $"This shipment has already been scanned further along its route.", "OK", "ADD NOTE", Color.Orange, Color.Black);
            // OK or dismissing returns here; only the negative ADD NOTE button continues.
            if (result.IsCanceled || result.IsPositive)
                return;

            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            var now = Utils.NowMilliseconds();
            var runnerShipmentStopVisit = new RunnerShipmentStopVisit
            {
                isNotesOnly = true,
                kind = "none",
                performedBy = performedBy,
                runnerRoute_id = routeId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = stopId,
                actualTimestamp = now,
                manualTimestamp = now,
                runnerUser_id = CurrentRunnerUserClient._id,
                site_id = siteId,
                TrackingNumber = e.RunnerShipmentHeader.trackingNumber,
                dayNumber = dayNumber,
            };
            // The new visit becomes the header's current visit before the editor opens.
            e.RunnerShipmentHeader.currentRunnerShipmentStopVisit = runnerShipmentStopVisit;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = runnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = true,
                ReturnForm = _siteForm,
            });
            await ShowForm(_shipmentStopVisitForm);
        }

        /// <summary>
        /// This ends the stay at the current stop. It clears the cached headers, tells the server
        /// the site is departed, and sets the driver fields for the next stop. It may disconnect
        /// the scanner per preferences. Then it shows the driver form, or resets and shows the
        /// route form when no stop follows.
        /// </summary>
        static async void HandleSiteFormDepart(object sender, EventArgs eventArgs)
        {
            CurrentRunnerShipmentHeaders.Clear();

            // see if there is a stop after this was one and update runnerroute current fields accordingly
            var nextStop = Maindefs.GetNextRunnerRouteStopMobile(CurrentRunnerRouteStopMobiles, CurrentRunnerRouteStopMobile);

            var siteId = CurrentRunnerRouteStopMobile.site_id;
            await Api.DepartSite(
                CurrentRunnerRouteStopMobile.runnerRoute_id,
                siteId);

            // When nextStop is null, the fields become (route, null, "none", null); otherwise they
            // become (route, current user id, "drivingTo", next stop id).
            await Api.UpdateRunnerRouteCurrentDriverFields
            (
                CurrentRunnerRouteStopMobile.runnerRoute_id,
                nextStop == null ? null : CurrentRunnerUserClient._id,
                nextStop == null ? "none" : "drivingTo",
                nextStop?._id);

            bool disconnectScanner = await CrossStorage.Secure.GetObject("Preferences.DisconnectScannerAfterDepart", () => false);
            if (disconnectScanner)
                CrossBarcode.Disconnect();

            // The current stop moves to the next one, or to null, only after the server calls
            // above have read the old stop's route.
            CurrentRunnerRouteStopMobile = nextStop;

            // if it's the end of the route...
            if (nextStop == null)
                CurrentRunnerRouteStopMobiles = new List<RunnerRouteStop_mobile>();

            if (CurrentRunnerRouteStopMobile == null)
            {
                _contentGrid.HeaderBar.SetSecondaryLabelText(null);
                _routeForm.Reset();
                await ShowForm(_routeForm);
            }
            else
            {
                _contentGrid.HeaderBar.SetSecondaryLabelText($"Driving to {CurrentRunnerRouteStopMobile.siteName}");
                await ShowForm(_driverForm);
            }
        }

        /// <summary>
        /// This logs a DUPLICATE scan for a shipment already in the cached headers. Route and site
        /// come from the event args, and EDIT opens the existing visit for editing.
        /// </summary>
        static async void HandleSiteFormEditCachedShipmentHeader(object sender, SiteForm.EditShipmentHeaderEventArgs e)
        {
            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = Utils.NowMilliseconds(),
                performedBy = performedBy,
                runnerRoute_id = e.RunnerRouteId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                site_id = e.SiteId,
                status = "SCAN_STATUS_DUPLICATE",
                trackingNumber = e.RunnerShipmentHeader.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var result = await DisplayColoredAlert($"Duplicate Scan Found - {e.RunnerShipmentHeader.trackingNumber}", $"This shipment has already been scanned.", "OK", "EDIT", Color.Orange, Color.Black);
            if (result.IsCanceled || result.IsPositive)
                return;

            e.RunnerShipmentStopVisit.runnerUser_id = CurrentRunnerUserClient._id;
            e.RunnerShipmentStopVisit.performedBy = performedBy;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = e.RunnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = true,
                ReturnForm = _siteForm,
            });
            await ShowForm(_shipmentStopVisitForm);
        }

        /// <summary>
        /// This follows the same flow as the cached-header duplicate, but route and site come from
        /// the shipment stop in the event.
        /// </summary>
        static async void HandleSiteFormEditDuplicateShipment(object sender, SiteForm.SiteFormEventArgs e)
        {
            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = Utils.NowMilliseconds(),
                performedBy = performedBy,
                runnerRoute_id = e.RunnerShipmentStop.runnerRoute_id,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                site_id = e.RunnerShipmentStop.site_id,
                status = "SCAN_STATUS_DUPLICATE",
                trackingNumber = e.RunnerShipmentHeader.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var result = await DisplayColoredAlert($"Duplicate Scan Found - {e.RunnerShipmentHeader.trackingNumber}", $"This shipment has already been scanned.", "OK", "EDIT", Color.Orange, Color.Black);
            if (result.IsCanceled || result.IsPositive)
                return;

            e.RunnerShipmentStopVisit.runnerUser_id = CurrentRunnerUserClient._id;
            e.RunnerShipmentStopVisit.performedBy = performedBy;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = e.RunnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = true,
                ReturnForm = _siteForm,
            });
            await ShowForm(_shipmentStopVisitForm);
        }

        /// <summary>
        /// This marks a shipment done at a stop ahead of its pending one. The scan is logged
        /// against the event's stop. The completion visit uses the site form's route and the
        /// current site: the driver's stop site, or the hub worker's own site. Overload scan mode
        /// records the visit as overloaded.
        /// </summary>
        static async void HandleSiteFormFastForwardShipment(object sender, SiteForm.FastForwardShipmentEventArgs e)
        {
            var now = Utils.NowMilliseconds();

            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;
            var isDriver = CurrentRunnerUserClient.IsDriver;
            var siteId = isDriver ? CurrentRunnerRouteStopMobile.site_id : CurrentRunnerUserClient.site_id;
            var runnerRouteId = _siteForm.CurrentRunnerRouteId;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = now,
                performedBy = performedBy,
                runnerRoute_id = e.RunnerShipmentStop.runnerRoute_id,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                site_id = e.RunnerShipmentStop.site_id,
                status = e.RunnerShipmentScanStatus,
                trackingNumber = e.RunnerShipmentHeader.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var runnerShipmentStopVisit = new RunnerShipmentStopVisit
            {
                runnerRoute_id = runnerRouteId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = e.RunnerShipmentStop._id,
                runnerUser_id = CurrentRunnerUserClient._id,

                actualTimestamp = now,
                manualTimestamp = now,
                kind = "completion",
                site_id = siteId,
                status = _siteForm.CurrentScanMode == SiteForm.ScanMode.Overload ? "overloaded" : "completedScanMobile",
                performedBy = CurrentRunnerUserClient.FirstInitialLastName,
                TrackingNumber = e.RunnerShipmentHeader.trackingNumber
            };

            await Api.UpsertRunnerShipmentStopVisit(runnerShipmentStopVisit);
            _siteForm.AddOrRemoveRunnerShipmentHeader(e.RunnerShipmentHeader, runnerShipmentStopVisit);

            var wasOverloaded = runnerShipmentStopVisit.status == "overloaded";
            var isLoadAction = e.RunnerShipmentStop.action == "load";
            // Example: status overloaded reads "overloaded"; otherwise a stop action of load reads
            // "loaded", and any other action "unloaded".
            var result = await DisplayColoredAlert($"Shipment Scanned - {e.RunnerShipmentHeader.trackingNumber}", $"The shipment was marked as {(wasOverloaded ? "overloaded" : isLoadAction ? "loaded" : "unloaded")}.", "OK", "EDIT", Color.FromHex("4be04a"), Color.Black);
            if (result.IsCanceled || result.IsPositive)
                return;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = runnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = true,
                ReturnForm = _siteForm
            });
            await ShowForm(_shipmentStopVisitForm);
        }
        /// <summary>
        /// A loaded shipment's existing visit is turned to overloaded, and a GOOD scan is logged
        /// against the header's pending stop. The event must carry a visit, because it is modified
        /// directly.
        /// </summary>
        static async void HandleSiteFormMarkLoadedShipmentAsOverloaded(object sender, SiteForm.SiteFormEventArgs e)
        {
            var now = Utils.NowMilliseconds();
            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = now,
                performedBy = performedBy,
                runnerRoute_id = e.RunnerShipmentStop.runnerRoute_id,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = e.RunnerShipmentHeader.pendingRunnerShipmentStop_id,
                site_id = e.RunnerShipmentStop.site_id,
                status = "SCAN_STATUS_GOOD",
                trackingNumber = e.RunnerShipmentHeader.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var runnerShipmentStopVisit = e.RunnerShipmentStopVisit;

            runnerShipmentStopVisit.actualTimestamp = now;
            runnerShipmentStopVisit.manualTimestamp = now;
            runnerShipmentStopVisit.runnerUser_id = CurrentRunnerUserClient._id;
            runnerShipmentStopVisit.performedBy = CurrentRunnerUserClient.FirstInitialLastName;
            runnerShipmentStopVisit.status = "overloaded";

            await Api.UpsertRunnerShipmentStopVisit(runnerShipmentStopVisit);
            _siteForm.AddOrRemoveRunnerShipmentHeader(e.RunnerShipmentHeader, runnerShipmentStopVisit);

            var result = await DisplayColoredAlert($"Shipment Updated - {e.RunnerShipmentHeader.trackingNumber}", $"The loaded shipment was updated to be overloaded.", "OK", "EDIT", Color.FromHex("4be04a"), Color.Black);
            if (result.IsCanceled || result.IsPositive)
                return;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = runnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = true,
                ReturnForm = _siteForm
            });
            await ShowForm(_shipmentStopVisitForm);
        }

        /// <summary>
        /// The shipment is marked preloaded: a completedScanMobile visit with isPreload set. The
        /// stop id comes from the event's stop, or else from the header's pending stop. A new visit
        /// is built when the event has none.
        /// </summary>
        static async void HandleSiteFormMarkLoadedShipmentAsPreloaded(object sender, SiteForm.SiteFormEventArgs e)
        {
            var now = Utils.NowMilliseconds();

            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;
            var isDriver = CurrentRunnerUserClient.IsDriver;
            var siteId = isDriver ? CurrentRunnerRouteStopMobile.site_id : CurrentRunnerUserClient.site_id;
            var runnerRouteId = _siteForm.CurrentRunnerRouteId;
            var runnerShipmentStopId = e.RunnerShipmentStop?._id ?? e.RunnerShipmentHeader.pendingRunnerShipmentStop_id;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = now,
                performedBy = performedBy,
                runnerRoute_id = runnerRouteId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = runnerShipmentStopId,
                site_id = siteId,
                status = "SCAN_STATUS_GOOD",
                trackingNumber = e.RunnerShipmentHeader.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var runnerShipmentStopVisit = e.RunnerShipmentStopVisit ?? new RunnerShipmentStopVisit
            {
                runnerRoute_id = runnerRouteId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = runnerShipmentStopId,
                site_id = siteId,
                TrackingNumber = e.RunnerShipmentHeader.trackingNumber
            };

            runnerShipmentStopVisit.actualTimestamp = now;
            runnerShipmentStopVisit.manualTimestamp = now;
            runnerShipmentStopVisit.runnerUser_id = CurrentRunnerUserClient._id;
            runnerShipmentStopVisit.performedBy = CurrentRunnerUserClient.FirstInitialLastName;
            runnerShipmentStopVisit.status = "completedScanMobile";
            runnerShipmentStopVisit.isPreload = true;

            await Api.UpsertRunnerShipmentStopVisit(runnerShipmentStopVisit);
            _siteForm.AddOrRemoveRunnerShipmentHeader(e.RunnerShipmentHeader, runnerShipmentStopVisit);

            var result = await DisplayColoredAlert($"Shipment Updated - {e.RunnerShipmentHeader.trackingNumber}", $"The shipment has been marked preloaded.", "OK", "EDIT", Color.FromHex("4be04a"), Color.Black);
            if (result.IsCanceled || result.IsPositive)
                return;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = runnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = true,
                ReturnForm = _siteForm
            });
            await ShowForm(_shipmentStopVisitForm);
        }

        /// <summary>
        /// This is the normal completion of a scanned shipment. It logs a GOOD scan against the
        /// pending stop, reuses the event's visit or builds one, marks it a completion with a
        /// status set by scan mode, queues the upsert and updates the site form's lists.
        /// </summary>
        static async void HandleSiteFormMarkShipmentAsDone(object sender, SiteForm.SiteFormEventArgs e)
        {
            var now = Utils.NowMilliseconds();
            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;
            var isDriver = CurrentRunnerUserClient.IsDriver;
            var siteId = isDriver ? CurrentRunnerRouteStopMobile.site_id : CurrentRunnerUserClient.site_id;
            var runnerRouteId = _siteForm.CurrentRunnerRouteId;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = now,
                performedBy = performedBy,
                runnerRoute_id = runnerRouteId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = e.RunnerShipmentHeader.pendingRunnerShipmentStop_id,
                site_id = siteId,
                status = "SCAN_STATUS_GOOD",
                trackingNumber = e.RunnerShipmentHeader.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var runnerShipmentStopVisit = e.RunnerShipmentStopVisit ?? new RunnerShipmentStopVisit
            {
                runnerRoute_id = runnerRouteId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = e.RunnerShipmentHeader.pendingRunnerShipmentStop_id,
                site_id = siteId,
                TrackingNumber = e.RunnerShipmentHeader.trackingNumber
            };

            runnerShipmentStopVisit.actualTimestamp = now;
            runnerShipmentStopVisit.kind = "completion";
            runnerShipmentStopVisit.manualTimestamp = now;
            runnerShipmentStopVisit.runnerUser_id = CurrentRunnerUserClient._id;
            runnerShipmentStopVisit.performedBy = performedBy;
            // Example: Overload scan mode gives overloaded; Normal or Preload mode gives
            // completedScanMobile.
            runnerShipmentStopVisit.status = _siteForm.CurrentScanMode == SiteForm.ScanMode.Overload ? "overloaded" : "completedScanMobile";

            await Api.UpsertRunnerShipmentStopVisit(runnerShipmentStopVisit);
            _siteForm.AddOrRemoveRunnerShipmentHeader(e.RunnerShipmentHeader, runnerShipmentStopVisit);

            var wasOverloaded = runnerShipmentStopVisit.status == "overloaded";
            // Unlike the fast-forward handler, load versus unload here follows the hub-worker
            // action, not the stop's action.
            var isLoadAction = e.RunnerStopHubWorkerAction == "load";
            var result = await DisplayColoredAlert($"Shipment Scanned - {e.RunnerShipmentHeader.trackingNumber}", $"The shipment was marked as {(wasOverloaded ? "overloaded" : isLoadAction ? "loaded" : "unloaded")}.", "OK", "EDIT", Color.FromHex("4be04a"), Color.Black);
            if (result.IsCanceled || result.IsPositive)
                return;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = runnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = true,
                ReturnForm = _siteForm
            });

            await ShowForm(_shipmentStopVisitForm);
        }

        /// <summary>
        /// An unknown tracking number is logged and reported. No shipment id exists, so the scan
        /// carries only the tracking number.
        /// </summary>
        static async void HandleSiteFormMissingShipmentScanned(object sender, SiteForm.MissingShipmentScannedEventArgs e)
        {
            var now = Utils.NowMilliseconds();
            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = now,
                performedBy = performedBy,
                runnerRoute_id = e.RunnerRouteId,
                site_id = e.SiteId,
                status = "SCAN_STATUS_UNKNOWN_TRACKING_NUMBER",
                trackingNumber = e.TrackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            await DisplayColoredAlert($"Shipment Not Found - {e.TrackingNumber}", "Failed to find shipment with the scanned barcode.", "OK", Color.Red, Color.Black);
        }

        /// <summary>
        /// A WRONG_ROUTE scan is logged, and the site and route are named from the references, with
        /// Invalid placeholders when missing. View History, the negative button, opens the
        /// shipment's history.
        /// </summary>
        static async void HandleSiteFormNonApplicableShipmentScanned(object sender, SiteForm.NonApplicableShipmentScannedEventArgs e)
        {
            var site = References.GetItem<SiteReference>(i => i._id == e.SiteId);
            var route = References.GetItem<RunnerRouteReference>(i => i._id == e.RunnerRouteId);
            var isLoad = e.RunnerStopHubWorkerAction == "load";

            var now = Utils.NowMilliseconds();
            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = now,
                performedBy = performedBy,
                runnerRoute_id = e.RunnerRouteId,
                runnerShipment_id = e.RunnerShipment._id,
                site_id = e.SiteId,
                status = "SCAN_STATUS_WRONG_ROUTE",
                trackingNumber = e.RunnerShipment.trackingNumber,
                user_id = CurrentRunnerUserClient._id
            });

            var result = await DisplayColoredAlert($"Shipment not on route - {e.RunnerShipment.trackingNumber}", $"This shipment isn't {(isLoad ? "loadable" : "unloadable")} at {site?.name ?? "Invalid Site"} on {route?.name ?? "Invalid Route"}.", "OK", "View History", Color.Red, Color.Black);
            if (result.IsCanceled || result.IsPositive)
                return;

            await _shipmentHistoryForm.SetValues(e.RunnerShipment, _siteForm);
            await ShowForm(_shipmentHistoryForm);
        }

        /// <summary>
        /// Lookup errors are logged with the raw barcode in the trackingNumber field, and the error
        /// text is shown to the user.
        /// </summary>
        static async void HandleSiteFormScanLookupFailed(object sender, SiteForm.ScanLookupFailedEventArgs e)
        {
            var now = Utils.NowMilliseconds();
            var performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan
            {
                action = e.RunnerStopHubWorkerAction,
                clientTimestamp = now,
                performedBy = performedBy,
                runnerRoute_id = e.RunnerRouteId,
                site_id = e.SiteId,
                status = "SCAN_STATUS_ERROR",
                trackingNumber = e.Barcode,
                user_id = CurrentRunnerUserClient._id
            });

            await DisplayAlert("Error", $"Failed to lookup shipment with tracking number {e.Barcode}.\n\n{e.ErrorMessage}", "OK");
        }

        /// <summary>
        /// This opens a shipment's visit for manual editing. It uses the clone of the cached
        /// header's current visit, or a new completion visit for the pending stop and day when the
        /// clone is null. Editing works on the value from CloneRunnerShipmentStopVisit, not the
        /// cached object reference itself.
        /// </summary>
        static async void HandleSiteFormShowShipmentStopVisit(object sender, SiteForm.SiteFormEventArgs e)
        {
            var siteId = CurrentRunnerUserClient.IsDriver ? CurrentRunnerRouteStopMobile.site_id : CurrentRunnerUserClient.site_id;
            var runnerRouteId = _siteForm.CurrentRunnerRouteId;
            var header = CurrentRunnerShipmentHeaders.Find(i => i.trackingNumber == e.RunnerShipmentHeader.trackingNumber);
            var existingVisit = header?.currentRunnerShipmentStopVisit;

            var runnerShipmentStopVisit = CloneRunnerShipmentStopVisit(existingVisit) ?? new RunnerShipmentStopVisit
            {
                runnerRoute_id = runnerRouteId,
                runnerShipment_id = e.RunnerShipmentHeader._id,
                runnerShipmentStop_id = e.RunnerShipmentHeader.pendingRunnerShipmentStop_id,
                kind = "completion",
                site_id = siteId,
                TrackingNumber = e.RunnerShipmentHeader.trackingNumber,
                dayNumber = e.RunnerShipmentHeader.pendingRunnerShipmentStopDayNumber
            };

            runnerShipmentStopVisit.runnerUser_id = CurrentRunnerUserClient._id;
            runnerShipmentStopVisit.performedBy = CurrentRunnerUserClient.FirstInitialLastName;

            _shipmentStopVisitForm.Update(new ShipmentStopVisitForm.ShipmentStopVisitFormArgs
            {
                RunnerShipmentHeader = e.RunnerShipmentHeader,
                RunnerShipmentStopVisit = runnerShipmentStopVisit,
                RunnerStopHubWorkerAction = e.RunnerStopHubWorkerAction,
                IsEditingForScan = false,
                ReturnForm = _siteForm,
            });
            await ShowForm(_shipmentStopVisitForm);
        }

        /// <summary>
        /// The server is told the driver is at the current stop, and the site form is then shown in
        /// unload mode. On failure only an error is shown, and the current form stays.
        /// </summary>
        static async Task ArriveAtNextSite()
        {
            LoadingOverlay.Show("Updating Route");
            var response = await Api.UpdateRunnerRouteCurrentDriverFields(CurrentRunnerRouteStopMobile.runnerRoute_id, CurrentRunnerUserClient._id, "at", CurrentRunnerRouteStopMobile._id);
            LoadingOverlay.Hide();

            if (!response.ok)
            {
                await DisplayAlert("Error", response.message, "OK");
            }
            else
            {
                _contentGrid.HeaderBar.SetSecondaryLabelText($"At {CurrentRunnerRouteStopMobile.siteName}");
                // Arriving starts the site form in unload mode; UpdateForCurrentDriverAction is
                // where the first stop gets load.
                _siteForm.CurrentRunnerStopHubWorkerAction = "unload";

                await _siteForm.UpdateLists();
                await ShowForm(_siteForm);
            }
        }

        /// <summary>
        /// This thin wrapper over Utils.Clone is shared by the handlers that need an editable copy
        /// of a visit.
        /// </summary>
        public static RunnerShipmentStopVisit CloneRunnerShipmentStopVisit(RunnerShipmentStopVisit visit)
        {
            return Utils.Clone<RunnerShipmentStopVisit>(visit);
        }

        /// <summary>
        /// After confirmation, this waits for the queue to drain with a cancellable dialog, then
        /// clears the driver fields for the current route. It resets the forms and local route
        /// state and shows the route form. Any exception from the wait, including one raised by
        /// cancelling, aborts the change.
        /// </summary>
        public static async Task ChangeRoute()
        {
            var confirmed = (bool)await DisplayAlert("Confirm Change Route", "Are you sure you'd like to change route? Your current route will be cleared.", "YES", "NO");
            if (!confirmed)
            {
                return;
            }

            try
            {
                await (RequestQueueWaiter.WaitUntilEmpty(waiter =>
                {
                    var requestCount = Api.RequestQueue.Count;
                    if (requestCount > 0)
                    {
                        DisplayCancelableLoadingDialog($"Syncing Request Queue. Waiting for {requestCount} pending request{(requestCount == 1 ? "" : "s")}.", waiter.Cancel);
                    }
                })?.Task ?? Task.FromResult(true));
            }
            catch (Exception)
            {
                return;
            }

            // The dialog is hidden only after the wait has completed. The current stop's route is
            // then read before local route state is cleared. The menu offers Change Route only
            // while a stop is current.
            HideCancelableLoadingDialog();

            // Update current driver fields and current route
            await Api.UpdateRunnerRouteCurrentDriverFields(CurrentRunnerRouteStopMobile.runnerRoute_id, null, "none", null);

            ResetForms();
            _contentGrid.HeaderBar.SetSecondaryLabelText(null);

            CurrentRunnerRouteStopMobile = null;
            CurrentRunnerRouteStopMobiles = new List<RunnerRouteStop_mobile>();

            await ShowForm(_routeForm);
        }

        /// <summary>
        /// The installed Version is compared with the platform's required version from system
        /// settings, both parsed into longs by Utils.ParseVersion. A lower installed number marks
        /// the login form NeedsUpdate. A failed request or an unparsable version marks it
        /// FailedToCheck. Every path hides the loading overlay.
        /// </summary>
        public static async Task CheckAppVersion()
        {
            LoadingOverlay.Show("Checking for app updates");

            var response = await Api.GetSystemSettings();
            if (!response.ok)
            {
                _loginForm.UpdateVersionUI(LoginForm.VersionCheckState.FailedToCheck, "Failed to check for app updates. Please make sure you're online.");
                LoadingOverlay.Hide();
                return;
            }

            var latestVersion = Device.RuntimePlatform == Device.Android ? response.systemSettings.evsaLioAndroidVersion : response.systemSettings.evsaLioIOSVersion;

            long myVersion;
            long latestVersionNum;
            try { myVersion = Utils.ParseVersion(Version); }
            catch (Exception) { _loginForm.UpdateVersionUI(LoginForm.VersionCheckState.FailedToCheck, "Failed to parse version number."); LoadingOverlay.Hide(); return; }

            try { latestVersionNum = Utils.ParseVersion(latestVersion); }
            catch (Exception) { _loginForm.UpdateVersionUI(LoginForm.VersionCheckState.FailedToCheck, "Failed to parse latest version number."); LoadingOverlay.Hide(); return; }

            if (myVersion < latestVersionNum)
            {
                _loginForm.UpdateVersionUI(LoginForm.VersionCheckState.NeedsUpdate, "Required app version is " + latestVersion + "\n\nYou must update to continue.");
            }
            else
            {
                _loginForm.UpdateVersionUI(LoginForm.VersionCheckState.UpdateToDate, "");
            }

            LoadingOverlay.Hide();
        }

        /// <summary>
        /// The route's current driver fields are cleared on the server. An error is shown, but the
        /// caller carries on regardless.
        /// </summary>
        static async Task ClearRouteCurrentValues(string runnerRouteId)
        {
            LoadingOverlay.Show("Clearing Current Route");
            var response = await Api.UpdateRunnerRouteCurrentDriverFields(runnerRouteId, null, "none", null);
            LoadingOverlay.Hide();
            if (!response.ok)
            {
                await DisplayAlert("Error", response.message, "OK");
            }
        }

        /// <summary>
        /// This undoes DebugPaintUi by making every view transparent, then reapplies styles to
        /// restore the themed colours.
        /// </summary>
        public static void ClearDebugPaintUi()
        {
            ViewUtils.EachView(_contentPage, element => element.BackgroundColor = Color.Transparent);
            Styles.RefreshStyles();
        }

        /// <summary>
        /// This connects the barcode scanner; on iOS it calls Connect(null). Elsewhere it loops:
        /// connect to the saved device name, or let the user pick from the listed devices and save
        /// the choice. Bluetooth errors, and declining a retry, forget the saved name. Accepting a
        /// retry repeats the loop. The finally hides the overlay on each pass, and the next pass
        /// shows it again.
        /// </summary>
        static async Task ConnectCrossBarcode()
        {
            if (CrossBarcode.IsConnected)
            {
                return;
            }

            // iOS can't connect directly, sadly
            if (Device.RuntimePlatform == Device.iOS)
            {
                await CrossBarcode.Connect(null);
                return;
            }

            while (true)
            {
                LoadingOverlay.Show("Connecting to scanner");
                string deviceName = "";
                try
                {
                    deviceName = await CrossStorage.Secure.GetObject<string>("App.ScannerDeviceName", () => null);
                    if (deviceName != null)
                    {
                        await CrossBarcode.Connect(deviceName);
                        break;
                    }
                    else
                    {
                        var deviceNames = CrossBarcode.GetDeviceNames();
                        // With no devices found, the loop ends with a message and nothing is
                        // saved.
                        if (deviceNames.Count == 0)
                        {
                            await DisplayAlert("No Scanners", "Please connect a scanner and try again.", "OK");
                            break;
                        }

                        var deviceNameChoices = deviceNames.Select(dn => new ChoiceListDialogChoice { Text = dn }).ToList();
                        var result = await DisplayChoiceListDialog(deviceNameChoices, new ChoiceListDialogShowOptions
                        {
                            AcceptText = null,
                            CancelText = "Cancel",
                            IsMultiSelect = false,
                            IsSorted = false,
                            ShowFilter = false,
                            TitleText = "Select Scanner",
                        });

                        var selected = result?.FirstOrDefault(i => i.Selected);
                        if (selected == null)
                        {
                            break;
                        }

                        deviceName = selected.Text;
                        await CrossStorage.Secure.InsertObject<string>("App.ScannerDeviceName", deviceName);
                        await CrossBarcode.Connect(deviceName);
                        break;
                    }
                }
                catch (CrossBarcode.BluetoothAdapaterNotEnabled ex)
                {
                    await DisplayAlert("Scanner Connection Failed", $"{ex.Message}\n\nPlease enable bluetooth to make use of a scanner.", "OK");
                    await CrossStorage.Secure.InvalidateObject<string>("App.ScannerDeviceName");
                    break;
                }
                catch (CrossBarcode.BluetoothAdapaterNotFound ex)
                {
                    await DisplayAlert("Scanner Connection Failed", $"{ex.Message}\n\nA device with bluetooth is required to connect to a scanner.", "OK");
                    await CrossStorage.Secure.InvalidateObject<string>("App.ScannerDeviceName");
                    break;
                }
                catch (Exception ex)
                {
                    // deviceName is still an empty string when the failure came before any name
                    // was read.
                    var result = (bool)await DisplayAlert("Scanner Connection Failed", $"Failed to connect to '{deviceName}'.\n\n{ex.Message}\n\nWould you like to try connecting to this device again?", "YES", "NO");
                    if (result)
                    {
                        continue;
                    }

                    await CrossStorage.Secure.InvalidateObject<string>("App.ScannerDeviceName");
                    break;
                }
                finally
                {
                    LoadingOverlay.Hide();
                }
            }
        }

        /// <summary>
        /// This developer aid paints every view a random colour to show its layout bounds.
        /// </summary>
        public static void DebugPaintUi()
        {
            ViewUtils.EachView(_contentPage, element => element.BackgroundColor = Utils.RandomColor());
        }

        /// <summary>
        /// This restores the queue written by SaveRequestQueue, and an empty stored string means
        /// nothing was saved. It first tries the queue's own FromJson. If that throws, it rebuilds
        /// the queue from a JSON array whose items name their CLR type in __type, giving priorities
        /// as HandleApiProcessQueueRequest does. If that fails too, the raw JSON goes to Analytics,
        /// and requests enqueued before the failing item stay queued.
        /// </summary>
        static async Task LoadRequestQueue()
        {
            var requestQueueJson = await CrossStorage.LocalMachine.GetObject("Api.RequestQueue", () => "");
            if (requestQueueJson.Length == 0)
                return;

            Api.RequestQueue.Clear();

            try
            {
                Api.RequestQueue.FromJson(requestQueueJson);
                await HandleApiProcessQueueChanged();
                return;
            }
            catch (Exception) { }
                
            try
            {
                foreach (JToken token in JArray.Parse(requestQueueJson))
                {
                    var jobj = (JObject)token;
                    // A type name that cannot be resolved gives null, which IsAssignableFrom
                    // rejects, so such items also end in the analytics branch.
                    var type = Type.GetType(jobj.GetValue("__type").ToString());
                    if (!typeof(Request).IsAssignableFrom(type))
                        throw new JsonSerializationException("Queued item's type is not a Request.");
                    var request = (Request)JsonConvert.DeserializeObject(jobj.ToString(), type);

                    // Commands not listed, and the two listed cases that change nothing, keep Low
                    // priority.
                    int priority = RequestPriority.Low;

                    switch (request.Command)
                    {
                        case Command.deleteRunnerShipmentStopVisitPhotos:
                        case Command.submitMobileErrors:
                        case Command.submitRunnerShipmentScan:
                        case Command.uploadRunnerShipmentStopVisitPhoto:
                        case Command.uploadRunnerShipmentIncidentPhoto:
                        case Command.upsertRunnerShipmentStopVisit:
                        case Command.upsertRunnerShipmentStopVisits:
                            priority = RequestPriority.High;
                            break;

                        case Command.submitRunnerTrackPoints:
                            priority = RequestPriority.Medium;
                            break;

                        case Command.submitRunnerShipmentIncident:
                        case Command.updateRunnerRouteCurrentDriverFields:
                            break;
                    }

                    Api.RequestQueue.Enqueue(request, priority);
                }

                await HandleApiProcessQueueChanged();
            }
            catch (Exception)
            {
                Analytics.TrackEvent("FailedToLoadRequestQueue", new Dictionary<string, string> {
                    { "Json", requestQueueJson }
                });
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await the logout. It disconnects the scanner,
        /// clears the headers, session token, forms and session state, vacuums and flushes secure
        /// storage, then shows the login form. With confirm set to false, the prompt is skipped.
        /// </summary>
        public static async void Logout(bool confirm = true)
        {
            // The dialog result is read as a bool. NO makes it false and cancels the logout.
            if (confirm && (bool)await DisplayAlert("Confirm Logout", "Are you sure you'd like to log out?", "YES", "NO") == false)
            {
                return;
            }

            CrossBarcode.Disconnect();

            CurrentRunnerShipmentHeaders.Clear();
            Api.ClearSessionToken();
            ResetForms();
            _contentGrid.HeaderBar.SetSecondaryLabelText(null);

            CurrentRunnerUserClient = null;
            CurrentLocaleCode = null;
            CurrentRunnerRouteStopMobile = null;
            CurrentRunnerRouteStopMobiles = new List<RunnerRouteStop_mobile>();

            await CrossStorage.Secure.Vacuum();
            await CrossStorage.Secure.Flush();

            await ShowForm(_loginForm);
        }

        /// <summary>
        /// Children sharing row 0 are layered in the order added, later ones above earlier, so the
        /// content sits at the bottom and the coloured alert on top. The console takes row 1.
        /// Clearing first lets this run twice during startup without duplicating children.
        /// </summary>
        static void RebuildRootGrid()
        {
            _rootGrid.Children.Clear();
            _rootGrid.GridAddRow(0, _contentGrid);
            _rootGrid.GridAddRow(0, ImageViewerOverlay);
            _rootGrid.GridAddRow(0, LoadingOverlay);
            _rootGrid.GridAddRow(0, _choiceListDialog);
            _rootGrid.GridAddRow(0, _entryDialog);
            _rootGrid.GridAddRow(0, _alertDialog);
            _rootGrid.GridAddRow(0, _cancelableLoadingDialog);
            _rootGrid.GridAddRow(0, _coloredAlertDialog);
            _rootGrid.GridAddRow(1, Console);
        }

        /// <summary>
        /// This resets every form that holds route or shipment data; the login and preferences
        /// forms are left as they are.
        /// </summary>
        static void ResetForms()
        {
            _routeForm.Reset();
            _siteForm.Reset();
            _driverForm.Reset();
            _shipmentSearchForm.Reset();
            _shipmentStopVisitForm.Reset();
            _shipmentHistoryForm.Reset();
            _incidentForm.Reset();
        }

        /// <summary>
        /// The serialized queue is written under the same key LoadRequestQueue reads, and storage
        /// is then flushed.
        /// </summary>
        static async Task SaveRequestQueue()
        {
            await CrossStorage.LocalMachine.InsertObject<string>("Api.RequestQueue", Api.RequestQueue.ToJson());
            await CrossStorage.Flush();
        }

        /// <summary>
        /// Every form change goes through here, on the main thread. A null form throws, and showing
        /// the current form again does nothing. Otherwise it hides the previous form, adds the new
        /// one to the content grid if needed, calls Show with data, and fades the form in over 250
        /// ms. On the site, driver and search forms it reconnects the scanner when a device name is
        /// saved.
        /// </summary>
        static async Task ShowForm(Form form, object data = null)
        {
            await Utils.RunOnMainThread(async () =>
            {
                if (form == null)
                    throw new Exception("No form was passed");
                if (form == _currentForm)
                    return;

                // _previousForm is the form HandleSettingsFormClose returns to.
                _previousForm = _currentForm;
                _currentForm = form;

                if (_previousForm != null)
                {
                    _previousForm.Opacity = 0;
                    _previousForm.IsVisible = false;
                }

                _contentGrid.SetForm(_currentForm);

                _currentForm.Opacity = 0;
                _currentForm.IsVisible = true;

                await form.Show(data);
                await _currentForm.FadeTo(1, 250);

                if ((form is SiteForm || form is DriverForm || form is ShipmentSearchForm) && await CrossStorage.Secure.GetObject<string>("App.ScannerDeviceName", () => null) != null)
                    await ConnectCrossBarcode();
            });
        }

        /// <summary>
        /// This developer aid feeds a typed barcode through the same Scan handlers as the hardware
        /// scanner, normalised to exactly 10 characters. Example: "123" becomes "0000000123", and
        /// "123456789012" keeps its first ten characters, "1234567890". A dismissed entry does
        /// nothing.
        /// </summary>
        public static async Task SimulateScan()
        {
            var barcode = await DisplayEntryDialog("Simulate Scan", keyboard: Keyboard.Numeric);
            if (barcode == null) return;

            CrossBarcode.Scan?.Invoke(CrossBarcode, new CrossBarcode.ScanEventArgs { Barcode = barcode.PadLeft(10, '0').Substring(0, 10) });
        }

        /// <summary>
        /// TakePhoto calls this when no camera is available. Outside developer mode it shows a No
        /// Camera alert through MainPage and returns null. In developer mode it draws a 4000×4000
        /// JPEG of 32-pixel squares, 125 per side and 15,625 in all, in two colours. Each colour
        /// has a random hue with saturation and value 80, and the encoded bytes are returned.
        /// </summary>
        internal static async Task<byte[]> CreateTestPatternPhoto()
        {
            if (!await IsDeveloperMode())
            {
                await _app.MainPage.DisplayAlert("No Camera", "No Camera Available.", "OK");
                return null;
            }

            int rectangleSize = 32;
            float hueRange = 80;
            float saturationRange = 80;

            int side = 4000;
            var bitmap = new SKBitmap(side, side);
            var canvas = new SKCanvas(bitmap);

            var alternatePaintA = new SKPaint
            {
                Color = SKColor.FromHsv((float)Math.Floor(Utils.RandomDouble() * 360), hueRange, saturationRange)
            };
            var alternatePaintB = new SKPaint
            {
                Color = SKColor.FromHsv((float)Math.Floor(Utils.RandomDouble() * 360), hueRange, saturationRange)
            };

            for (int y = 0; y < side; y += rectangleSize)
            {
                for (int x = 0; x < side; x += rectangleSize)
                {
                    canvas.DrawRect(x, y, rectangleSize, rectangleSize, ((x + y % (rectangleSize * 2)) % (rectangleSize * 2)) == rectangleSize ? alternatePaintA : alternatePaintB);
                }
            }

            var image = SKImage.FromBitmap(bitmap);
            var data = image.Encode(SKEncodedImageFormat.Jpeg, 100);

            var photoArray = data.ToArray();

            // The Skia objects are disposed explicitly once ToArray has copied the encoded bytes
            // out.
            alternatePaintA.Dispose();
            alternatePaintB.Dispose();
            data.Dispose();
            image.Dispose();
            canvas.Dispose();
            bitmap.Dispose();

            return photoArray;
        }

        /// <summary>
        /// This returns JPEG bytes from the camera, or null when permission is denied, the capture
        /// fails or the user cancels. Permission is checked first and requested once if needed.
        /// Without a usable camera it falls back to CreateTestPatternPhoto. The capture is saved in
        /// Temp under a GUID name, read in full, has its rotation fixed by ImageUtils, and is then
        /// deleted from disk.
        /// </summary>
        public static async Task<byte[]> TakePhoto()
        {
            var cameraPermissionStatus = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>();
            if (cameraPermissionStatus != PermissionStatus.Granted)
            {
                cameraPermissionStatus = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
            }

            if (cameraPermissionStatus != PermissionStatus.Granted)
            {
                await DisplayAlert("Permission Denied", "Unable to take photos.", "OK");
                return null;
            }

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                return await CreateTestPatternPhoto();
            }

            string fileName = Guid.NewGuid().ToString();
            Plugin.Media.Abstractions.MediaFile file = null;
            try
            {
                file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    Directory = "Temp",
                    Name = fileName,
                });
            }
            catch (Exception ex)
            {
                await DisplayAlert("Failed To Take Photo", ex.Message, "OK");
            }

            // A null file covers both a cancelled capture and the exception shown above.
            if (file == null)
            {
                return null;
            }

            string path = file.Path;

            using (var stream = file.GetStream())
            {
                // The whole stream is read into one buffer sized from the stream's length.
                int length = Convert.ToInt32(stream.Length);
                byte[] result = new byte[length];
                await stream.ReadAsync(result, 0, length);

                result = ImageUtils.FixRotation(result);
                file.Dispose();
                App.CrossUtils.DeleteFile(path);

                return result;
            }
        }

        /// <summary>
        /// This flips between Dark and Light, so any other theme name becomes Dark. It then
        /// restyles and saves the name under the key Init restores it from.
        /// </summary>
        public static async Task ToggleTheme()
        {
            Styles.CurrentThemeName = Styles.CurrentThemeName == "Dark" ? "Light" : "Dark";
            Styles.RefreshStyles();
            await CrossStorage.Secure.InsertObject<string>("Preferences.ThemeName", Styles.CurrentThemeName);
        }

        /// <summary>
        /// This sets the current stop and stop list. For "at" it shows the site form; for any other
        /// action it shows the driver form. Drivers get an "At " prefix in the header.
        /// </summary>
        static async Task UpdateForCurrentDriverAction(RunnerRouteStop_mobile stop, List<RunnerRouteStop_mobile> stops, string stopDriverAction)
        {
            CurrentRunnerRouteStopMobile = stop;
            CurrentRunnerRouteStopMobiles = stops;

            if (stopDriverAction == "at")
            {
                _contentGrid.HeaderBar.SetSecondaryLabelText((CurrentRunnerUserClient.IsDriver ? "At " : "") + CurrentRunnerRouteStopMobile.siteName);

                // The hub-worker action is load only when the current stop is the same object as
                // the route's first stop; every other stop is unload.
                _siteForm.CurrentRunnerStopHubWorkerAction = CurrentRunnerRouteStopMobile == CurrentRunnerRouteStopMobiles.First() ? "load" : "unload";

                await _siteForm.UpdateLists();
                await ShowForm(_siteForm);
            }
            else
            {
                _contentGrid.HeaderBar.SetSecondaryLabelText($"Driving to {CurrentRunnerRouteStopMobile.siteName}");
                await ShowForm(_driverForm);
            }
        }

        /// <summary>
        /// Photo requests of a failed visit upsert are kept from running alone. Queued uploads and
        /// deletes with the same LocalId are collected in queue order, and another queued upsert of
        /// that visit is looked up. If one exists, each collected request is moved after the one
        /// moved before it, starting after that upsert, which keeps their order. Otherwise they are
        /// removed. Example: U1 (failed), P1, D1, U2 ends as U2, P1, D1.
        /// </summary>
        static void DetachPhotoRequestsFromFailedUpsert(UpsertRunnerShipmentStopVisitRequest req, AsyncPriorityQueue<Request> queue)
        {
            var removeRequests = new Queue<Request>();

            foreach (var item in queue.ToList())
            {
                if (item == req)
                    continue;

                if (item is UploadRunnerShipmentStopVisitPhotoRequest uploadRequest && req.runnerShipmentStopVisit.LocalId == uploadRequest.LocalVisitId)
                    removeRequests.Enqueue(item);
                if (item is DeleteRunnerShipmentStopVisitPhotosRequest deleteRequest && req.runnerShipmentStopVisit.LocalId == deleteRequest.LocalVisitId)
                    removeRequests.Enqueue(item);
            }

            if (removeRequests.Count == 0)
                return;

            Request previousUpsertRequest = queue.OfType<UpsertRunnerShipmentStopVisitRequest>()
                .FirstOrDefault(i => i != req && i.runnerShipmentStopVisit.LocalId == req.runnerShipmentStopVisit.LocalId);

            while (removeRequests.Count > 0)
            {
                var item = removeRequests.Dequeue();
                if (previousUpsertRequest != null)
                {
                    queue.MoveAfter(item, previousUpsertRequest);
                    previousUpsertRequest = item;
                }
                else
                    queue.Remove(item);
            }
        }

        /// <summary>
        /// This lays the page out in four rows: header, scanner action bar, form content and
        /// footer. Header and footer are added at construction. SetForm later adds or removes the
        /// header and action bar for each form, and adds a form to the content row the first time
        /// it is shown. Forms stay as children afterwards, and ShowForm hides the inactive ones.
        /// </summary>
        class ContentGrid : Grid
        {
            public HeaderBar HeaderBar;
            public CrossBarcodeActionBar CrossBarcodeActionBar;
            public FooterBar FooterBar;

            const int HeaderIndex = 0;
            const int CrossBarcodeActionbarIndex = 1;
            const int ContentIndex = 2;
            const int FooterIndex = 3;

            public ContentGrid()
            {
                this.AbsoluteFill<ContentGrid>();
                BackgroundColor = Color.Transparent;
                RowSpacing = 0;
                ColumnSpacing = 0;
                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star);
                RowDefinitions = ViewUtils.RowDefinitions
                (
                    GridLength.Auto, // Header
                    GridLength.Auto, // CrossBarcodeActionBar
                    GridLength.Star, // Content
                    GridLength.Auto  // Footer
                );

                // The header has a fixed height of 64; the other bars size to their content
                // through Auto rows.
                HeaderBar = new HeaderBar
                {
                    HeightRequest = 64,
                };
                // The action bar is created here but added only by SetForm, because it is left out
                // on the login form.
                CrossBarcodeActionBar = new CrossBarcodeActionBar();
                FooterBar = new FooterBar();

                Children.Add(HeaderBar, 0, HeaderIndex);
                Children.Add(FooterBar, 0, FooterIndex);
            }

            public void SetForm(Form form)
            {
                // Header visibility follows each form's HeaderVisible flag; the bar is added or
                // removed only when its presence must change.
                if (form.HeaderVisible && !Children.Contains(HeaderBar))
                {
                    Children.Add(HeaderBar, 0, HeaderIndex);
                }
                else if (!form.HeaderVisible && Children.Contains(HeaderBar))
                {
                    Children.Remove(HeaderBar);
                }

                // The scanner bar is hidden on the login form and present on every other form.
                if (form is LoginForm && Children.Contains(CrossBarcodeActionBar))
                {
                    Children.Remove(CrossBarcodeActionBar);
                }
                else if (!(form is LoginForm) && !Children.Contains(CrossBarcodeActionBar))
                {
                    Children.Add(CrossBarcodeActionBar, 0, CrossBarcodeActionbarIndex);
                }

                // Each form is added once and reused; switching between forms changes visibility,
                // not membership.
                if (!Children.Contains(form))
                    Children.Add(form, 0, ContentIndex);
            }
        }
    }
}
