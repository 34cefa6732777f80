/*
 * Edits one stop visit of a shipment: it shows the shipment's tracking number, part and shipper
 * notes, status checkboxes that partly exclude each other, visit notes and a photo list. Update
 * must run first because it stores the header, the visit and the options that every handler and
 * Show read. Show then rebuilds the photo list from the request queue and the visit's stored photo
 * ids. Taking or deleting a photo records the change in the visit's file lists straight away. Save
 * copies the checkbox and notes state into the visit and raises Save; Cancel raises Cancel with
 * the visit as it stands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvsaLio.Components;
using EvsaLio.Datatier.Messages;
using EvsaLio.Interfaces;
using CheckBox = EvsaLio.Components.CheckBox;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using static EvsaLio.Api;

using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Forms
{
    /// <summary>
    /// Registers itself through Styles.RegisterStylable in the constructor, so RefreshStyles can
    /// set the bottom bar and photo label colours and font sizes from a theme.
    /// </summary>
    public class ShipmentStopVisitForm : Form, IStyleable
    {
        /// <summary>
        /// Input to Update, which copies every field into the form's private state.
        /// </summary>
        public class ShipmentStopVisitFormArgs
        {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStopVisit RunnerShipmentStopVisit;
            /// <summary>
            /// Update compares this to "unload" and "load": "unload" makes the Done header read
            /// "Unloaded", and only "load" shows the Overloaded box; any other value gives "Loaded"
            /// with Overloaded hidden.
            /// </summary>
            public string RunnerStopHubWorkerAction;
            /// <summary>
            /// Chooses which completed status Done produces: true gives "completedScanMobile",
            /// false gives "completedManualMobile".
            /// </summary>
            public bool IsEditingForScan;
            public Form ReturnForm;
        }

        /// <summary>
        /// Sent by both Save and Cancel. It carries the same visit object the form edited and the
        /// ReturnForm given to Update.
        /// </summary>
        public class SaveAndCancelEventArgs : EventArgs
        {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStopVisit RunnerShipmentStopVisit;
            public Form ReturnForm;
        }

        public class ViewShipmentHistoryEventArgs : EventArgs
        {
            public string RunnerShipmentTrackingNumber;
        }

        /// <summary>
        /// Carries the header and visit as they stand at the time of the tap, including unsaved
        /// photo list changes.
        /// </summary>
        public class ReportIncidentEventArgs : EventArgs
        {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStopVisit RunnerShipmentStopVisit;
        }

        /// <summary>
        /// These five fields stay null until Update runs. The tap handlers dereference the header
        /// and visit without checks.
        /// </summary>
        private string _runnerHubWorkerAction;
        private RunnerShipmentStopVisit _runnerShipmentStopVisit;
        private RunnerShipmentHeader _runnerShipmentHeader;
        private bool _isEditingForScan;
        private Form _returnForm;

        /// <summary>
        /// Status checkboxes. Their PropertyChanged handlers keep incompatible ticks from
        /// coexisting, and GetVisitStatusFromCheckBoxes reads them in a fixed priority.
        /// </summary>
        private readonly Field<CheckBox> _doneField;
        private readonly Field<CheckBox> _damagedField;
        private readonly Field<CheckBox> _missingField;
        private readonly Field<CheckBox> _overloadedField;
        private readonly Field<AutoHeightEditor> _notesField;

        private readonly Field<Label> _trackingNumberField;
        private readonly Field<Label> _partField;
        private readonly Field<Label> _shipperNotesField;

        /// <summary>
        /// Shown only while App.CurrentScanMode is Preload. Update sets this together with the
        /// visit's isPreload flag.
        /// </summary>
        private readonly LabelAndInfoActionBar _preloadScanningActionBar;

        private readonly ActionBar _bottomActionBar;
        private readonly Label _bottomActionBarLeftLabel;
        private readonly Label _bottomActionBarCenterLabel;
        private readonly Label _bottomActionBarReportIncidentLabel;
        private readonly Label _bottomActionBarRightLabel;

        private readonly Label _imageListLabel;
        private readonly ImageList _imageList;

        /// <summary>
        /// Public delegate fields rather than events. Each handler null-checks before invoking, so
        /// a form with no subscriber ignores the tap.
        /// </summary>
        public EventHandler<SaveAndCancelEventArgs> Cancel;
        public EventHandler<SaveAndCancelEventArgs> Save;
        public EventHandler<ViewShipmentHistoryEventArgs> ViewShipmentHistory;
        public EventHandler<ReportIncidentEventArgs> ReportIncident;

        public ShipmentStopVisitForm()
        {
            _preloadScanningActionBar = new LabelAndInfoActionBar
            {
                IsVisible = false,
                Text = "Preloading Mode Active",
                InfoText = "This shipment will be marked preloaded when saved.",
                BackgroundColor = new Styles.ColorProvider(theme => theme.PreloadScanningActionBar)
            };

            // Basic Info
            var baseInfoGrid = new Grid
            {
                Margin = new Thickness(10, 15, 10, 10),
                RowSpacing = 10,
                ColumnSpacing = 10,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,

                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto, GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(3, GridLength.Auto)
            };

            // The label fields pass the caption point first and the value point second. The
            // checkbox fields below pass their points in the opposite order, which reverses the
            // column order of box and caption.
            _trackingNumberField = new Field<Label>(baseInfoGrid, new Point(0, 0), new Point(1, 0), "Tracking Number", null, new Label());
            _partField = new Field<Label>(baseInfoGrid, new Point(0, 1), new Point(1, 1), "Part", null, new Label());
            _shipperNotesField = new Field<Label>(baseInfoGrid, new Point(0, 2), new Point(1, 2), "Shipper Notes", null, new Label());

            // Visit Statuses
            var visitStatusesGrid = new Grid
            {
                Margin = new Thickness(10, 10, 10, 0),
                RowSpacing = 10,
                ColumnSpacing = 10,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,

                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(2, GridLength.Auto)
            };

            // The Done caption starts empty; Update replaces it with "Loaded" or "Unloaded".
            _doneField = new Field<CheckBox>(visitStatusesGrid, new Point(1, 0), new Point(0, 0), "", null, new CheckBox());
            _damagedField = new Field<CheckBox>(visitStatusesGrid, new Point(1, 1), new Point(0, 1), "Damaged", null, new CheckBox());
            _missingField = new Field<CheckBox>(visitStatusesGrid, new Point(3, 1), new Point(2, 1), "Missing", null, new CheckBox());
            _overloadedField = new Field<CheckBox>(visitStatusesGrid, new Point(3, 0), new Point(2, 0), "Overloaded", null, new CheckBox());
            // Ticking a box clears the boxes it conflicts with: Done clears Overloaded and
            // Missing, Damaged clears Missing, Missing clears the other three, and Overloaded
            // clears Done and Missing. Damaged can therefore stay ticked with Done or Overloaded.
            // Unticking changes nothing else. A cleared box raises its own handler, which then
            // returns early because it is off, so the changes do not cascade.
            _doneField.EditableComponent.PropertyChanged += (o, e) =>
            {
                // PropertyChanged fires for any bindable property, such as IsEnabled or IsVisible
                // set in Update, so only IsToggled changes are acted on.
                if (e.PropertyName != CheckBox.IsToggledProperty.PropertyName) { return; }
                if (!_doneField.EditableComponent.IsToggled) { return; }
                _overloadedField.EditableComponent.IsToggled = false;
                _missingField.EditableComponent.IsToggled = false;
            };
            _damagedField.EditableComponent.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName != CheckBox.IsToggledProperty.PropertyName) { return; }
                if (!_damagedField.EditableComponent.IsToggled) { return; }
                _missingField.EditableComponent.IsToggled = false;
            };
            _missingField.EditableComponent.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName != CheckBox.IsToggledProperty.PropertyName) { return; }
                if (!_missingField.EditableComponent.IsToggled) { return; }
                _doneField.EditableComponent.IsToggled = false;
                _damagedField.EditableComponent.IsToggled = false;
                _overloadedField.EditableComponent.IsToggled = false;
            };
            _overloadedField.EditableComponent.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName != CheckBox.IsToggledProperty.PropertyName) { return; }
                if (!_overloadedField.EditableComponent.IsToggled) { return; }
                _doneField.EditableComponent.IsToggled = false;
                _missingField.EditableComponent.IsToggled = false;
            };

            ((Label)_doneField.HeaderComponent).VerticalTextAlignment = TextAlignment.Center;
            ((Label)_damagedField.HeaderComponent).VerticalTextAlignment = TextAlignment.Center;
            ((Label)_missingField.HeaderComponent).VerticalTextAlignment = TextAlignment.Center;
            ((Label)_overloadedField.HeaderComponent).VerticalTextAlignment = TextAlignment.Center;

            // Each caption is handed to its own checkbox's AddToggler.
            _doneField.EditableComponent.AddToggler(_doneField.HeaderComponent);
            _damagedField.EditableComponent.AddToggler(_damagedField.HeaderComponent);
            _missingField.EditableComponent.AddToggler(_missingField.HeaderComponent);
            _overloadedField.EditableComponent.AddToggler(_overloadedField.HeaderComponent);

            // Notes for visit
            _notesField = new Field<AutoHeightEditor>("Notes", null, new AutoHeightEditor());
            // The notes header and editor are added straight into the scrolling stack rather than
            // a grid, so each gets its own margin.
            _notesField.HeaderComponent.Margin = new Thickness(10, 10, 10, 0);
            _notesField.EditableComponent.Margin = new Thickness(10, 10, 10, 0);

            // Image List
            _imageListLabel = ViewUtils.LeftLabel("Photos");
            _imageListLabel.Margin = new Thickness(10, 10, 10, 0);

            _imageList = new ImageList
            {
                Margin = 10,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };
            // The ImageList raises TakePhoto, and the handler does the capture, storage and
            // bookkeeping.
            _imageList.TakePhoto += HandleImageListTakePhoto;

            // Bottom Nav Bar
            _bottomActionBar = new ActionBar
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                Sections =
                {
                    new FormHeaderSection
                    {
                        // Four sections share the width equally. Cancel and Save get 40 units of
                        // inner padding so their end-aligned text stays clear of the two centre
                        // labels.
                        GridLength = GridLength.Star,
                        Tapped = HandleBottomActionBarCancelTapped,
                        View = new ContentView
                        {
                            Padding = new Thickness(10, 10, 40, 10),
                            Content = _bottomActionBarLeftLabel = new Label
                            {
                                Text = "Cancel",
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center,
                                FontAttributes = FontAttributes.Bold,
                            }
                        }
                    },
                    new FormHeaderSection
                    {
                        GridLength = GridLength.Star,
                        Tapped = HandleBottomActionBarViewHistoryTapped,
                        View = new ContentView
                        {
                            Padding = new Thickness(0, 10, 0, 10),
                            Content = _bottomActionBarCenterLabel = new Label
                            {
                                Text = "View History",
                                HorizontalTextAlignment = TextAlignment.Center,
                                VerticalTextAlignment = TextAlignment.Center,
                                FontAttributes = FontAttributes.Bold,
                            }
                        }
                    },
                    new FormHeaderSection
                    {
                        GridLength = GridLength.Star,
                        Tapped = HandleBottomActionBarReportIncidentTapped,
                        View = new ContentView
                        {
                            Padding = new Thickness(0, 10, 0, 10),
                            Content = _bottomActionBarReportIncidentLabel = new Label
                            {
                                Text = "Report Incident",
                                HorizontalTextAlignment = TextAlignment.Center,
                                VerticalTextAlignment = TextAlignment.Center,
                                FontAttributes = FontAttributes.Bold,
                            }
                        }
                    },
                    new FormHeaderSection
                    {
                        GridLength = GridLength.Star,
                        Tapped = HandleBottomActionBarSaveTapped,
                        View = new ContentView
                        {
                            Padding = new Thickness(40, 10, 10, 10),
                            Content = _bottomActionBarRightLabel = new Label
                            {
                                Text = "Save",
                                HorizontalTextAlignment = TextAlignment.End,
                                VerticalTextAlignment = TextAlignment.Center,
                                FontAttributes = FontAttributes.Bold,
                            }
                        }
                    }
                }
            };

            // The preload banner and the bottom action bar sit outside the ScrollView, so they
            // stay on screen while the details, notes and photos scroll.
            Content = new StackLayout
            {
                Spacing = 0,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,

                Children =
                {
                    _preloadScanningActionBar,
                    new ScrollView
                    {
                        Orientation = ScrollOrientation.Vertical,
                        Content = new StackLayout
                        {
                            Spacing = 0,

                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,

                            Children =
                            {
                                baseInfoGrid,
                                visitStatusesGrid,
                                _notesField.HeaderComponent,
                                _notesField.EditableComponent,
                                _imageListLabel,
                                _imageList,
                            }
                        }
                    },
                    _bottomActionBar
                }
            };

            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Turns the checkboxes into one status string in the priority Done, Missing, Overloaded,
        /// otherwise "notComplete". Damaged never affects the status and is saved separately as
        /// isDamaged. For example, with Done and Damaged ticked and _isEditingForScan true, the
        /// result is "completedScanMobile".
        /// </summary>
        private string GetVisitStatusFromCheckBoxes()
        {
            if (_doneField.EditableComponent.IsToggled)
            {
                return !_isEditingForScan ? "completedManualMobile" : "completedScanMobile";
            }

            if (_missingField.EditableComponent.IsToggled)
            {
                return "missing";
            }

            if (_overloadedField.EditableComponent.IsToggled)
            {
                return "overloaded";
            }

            return "notComplete";
        }

        /// <summary>
        /// Reads the tracking number from the header stored by Update; a tap before Update would
        /// dereference null.
        /// </summary>
        private void HandleBottomActionBarViewHistoryTapped(object sender, EventArgs eventArgs)
        {
            ViewShipmentHistory?.Invoke(this, new ViewShipmentHistoryEventArgs
            {
                RunnerShipmentTrackingNumber = _runnerShipmentHeader.trackingNumber
            });
        }

        private void HandleBottomActionBarReportIncidentTapped(object sender, EventArgs eventArgs)
        {
            ReportIncident?.Invoke(this, new ReportIncidentEventArgs
            {
                RunnerShipmentHeader = _runnerShipmentHeader,
                RunnerShipmentStopVisit = _runnerShipmentStopVisit
            });
        }

        /// <summary>
        /// Passes the visit unchanged by the checkboxes and notes. Photos taken or deleted earlier
        /// have already changed the visit's file lists and local storage, and those changes are
        /// sent here as they are.
        /// </summary>
        private void HandleBottomActionBarCancelTapped(object sender, EventArgs eventArgs)
        {
            Cancel?.Invoke(this, new SaveAndCancelEventArgs
            {
                RunnerShipmentHeader = _runnerShipmentHeader,
                RunnerShipmentStopVisit = _runnerShipmentStopVisit,
                ReturnForm = _returnForm
            });
        }

        /// <summary>
        /// When nothing differs from the stored visit, Save is turned into a Cancel, so Save
        /// subscribers only see visits that actually changed.
        /// </summary>
        private void HandleBottomActionBarSaveTapped(object sender, EventArgs eventArgs)
        {
            if (!VisitValuesChanged())
            {
                Cancel?.Invoke(this, new SaveAndCancelEventArgs
                {
                    RunnerShipmentHeader = _runnerShipmentHeader,
                    RunnerShipmentStopVisit = _runnerShipmentStopVisit,
                    ReturnForm = _returnForm
                });
                return;
            }

            // The same millisecond value goes into both timestamps, so actual and manual times
            // match for a save made in this form.
            var now = Utils.NowMilliseconds();

            // The status is computed before the visit is changed, but VisitValuesChanged has
            // already compared against the old values, so this overwrite is what makes the
            // comparison true afterwards.
            _runnerShipmentStopVisit.status = GetVisitStatusFromCheckBoxes();
            _runnerShipmentStopVisit.isDamaged = _damagedField.EditableComponent.IsToggled;
            _runnerShipmentStopVisit.actualTimestamp = now;
            _runnerShipmentStopVisit.manualTimestamp = now;
            // A null editor text is stored as an empty string, which matches how Update and
            // VisitValuesChanged treat null notes.
            _runnerShipmentStopVisit.notes = _notesField.EditableComponent.Text ?? "";

            Save?.Invoke(this, new SaveAndCancelEventArgs
            {
                RunnerShipmentHeader = _runnerShipmentHeader,
                RunnerShipmentStopVisit = _runnerShipmentStopVisit,
                ReturnForm = _returnForm
            });
        }

        /// <summary>
        /// Capture, resize, store and list steps run in sequence. A null capture, such as a
        /// cancelled camera, stops the handler before anything is recorded.
        /// </summary>
        private async void HandleImageListTakePhoto(object sender, EventArgs eventArgs)
        {
            byte[] photoData = await App.TakePhoto();
            if (photoData is null) { return; }

            // The photo is passed through ScaleWithLetterBox with 800 for both dimensions before
            // it is stored.
            const int maxPhotoSquareLength = 800;
            // The GUID string serves as the local storage file name, the entry in
            // FileNamesToUpload and the id used later to delete it.
            var fileName = Guid.NewGuid().ToString();

            photoData = ImageUtils.ScaleWithLetterBox(photoData, maxPhotoSquareLength, maxPhotoSquareLength);
            if (photoData is null)
            {
                await App.DisplayAlert("Failed To Take Photo", "Failed to resize photo.", "OK");
                return;
            }
            
            // The file is written before its name is recorded, so a name in FileNamesToUpload
            // always had a save attempted for it.
            await App.CrossStorage.SaveFile(fileName, photoData);
            _runnerShipmentStopVisit.FileNamesToUpload.Add(fileName);

            // The factory opens a fresh MemoryStream over the captured bytes each time it is
            // called, so the source can be read more than once.
            var image = new Image
            {
                Source = ImageSource.FromStream(() => new MemoryStream(photoData))
            };
            image.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Marked pending because the photo exists only in local storage and in this
                    // visit's FileNamesToUpload.
                    HandleImageListImageTapped(fileName, true, false, image);
                })
            });
            _imageList.Images.Add(image);
        }

        /// <summary>
        /// Deletes a photo after confirmation, handling it by where it lives: pending photos taken
        /// in this form are removed from storage and FileNamesToUpload; queued photos are added to
        /// QueuedFileNamesToRemove; server photos are added to PhotoFileIDsToRemove. Any of these
        /// changes makes VisitValuesChanged true.
        /// </summary>
        private async void HandleImageListImageTapped(string id, bool isPending, bool isQueued, Image image)
        {
            var deleteImage = await App.DisplayAlert("Confirm Deletion", "Are you sure you'd like to delete this photo?", "YES", "NO");

            if (!deleteImage)
            {
                return;
            }

            // The image leaves the list before the awaited storage call, so the screen updates
            // even while the delete is still running.
            _imageList.Images.Remove(image);
            
            // Could be added and removed within same context
            if (isPending)
            {
                await App.CrossStorage.DeleteFile(id);
                // Removing the name undoes the earlier add, so a photo taken and deleted in the
                // same session leaves FileNamesToUpload as it was.
                _runnerShipmentStopVisit.FileNamesToUpload.Remove(id);
                return;
            }

            // Handle photo in the upload/delete queue
            if (isQueued)
            {
                // The photo still sits in an upload request in RequestQueue, so it is recorded by
                // file name rather than by server id.
                _runnerShipmentStopVisit.QueuedFileNamesToRemove.Add(id);
                return;
            }

            // Any photo that is neither pending nor queued came from the visit's photoFile_ids, so
            // its server id is recorded for removal.
            _runnerShipmentStopVisit.PhotoFileIDsToRemove.Add(id);
        }

        /// <summary>
        /// Sets colours and font sizes for the four bottom labels and the photo label from the
        /// theme. Other controls are not themed here.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            _bottomActionBar.BackgroundColor = theme.SecondaryColor;
            _bottomActionBarLeftLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _bottomActionBarRightLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _bottomActionBarCenterLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _bottomActionBarReportIncidentLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _bottomActionBarLeftLabel.TextColor = theme.TextColor;
            _bottomActionBarRightLabel.TextColor = theme.TextColor;
            _bottomActionBarCenterLabel.TextColor = theme.TextColor;
            _bottomActionBarReportIncidentLabel.TextColor = theme.TextColor;

            _imageListLabel.TextColor = theme.TextColor;
            _imageListLabel.FontSize = Styles.ContentFontSize(typeof(Label));
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Stores the arguments, then fills every control from the header and visit. It also writes
        /// isPreload onto the visit at once, so that flag changes even if the user later cancels.
        /// </summary>
        public void Update(ShipmentStopVisitFormArgs args)
        {
            _runnerShipmentHeader = args.RunnerShipmentHeader;
            _runnerShipmentStopVisit = args.RunnerShipmentStopVisit;
            _runnerHubWorkerAction = args.RunnerStopHubWorkerAction;
            _isEditingForScan = args.IsEditingForScan;
            _returnForm = args.ReturnForm;

            var isPreloading = App.CurrentScanMode == SiteForm.ScanMode.Preload;
            _runnerShipmentStopVisit.isPreload = isPreloading;
            _preloadScanningActionBar.IsVisible = isPreloading;

            // Builds the part line from the header, for example partYear 2019, partModel "X" and
            // productName "Y" give "2019 X - Y". Null parts become empty text inside the
            // interpolation.
            var part = $"{_runnerShipmentHeader.partYear} {_runnerShipmentHeader.partModel} - {_runnerShipmentHeader.productName}";
            _trackingNumberField.UpdateEditable(_runnerShipmentHeader.trackingNumber ?? "");
            _partField.UpdateEditable(part);
            _shipperNotesField.UpdateEditable(_runnerShipmentHeader.notes ?? "");

            var isNotesOnly = _runnerShipmentStopVisit.isNotesOnly;
            // A notes-only visit disables all four checkboxes, so only notes and photos can
            // change.
            _doneField.EditableComponent.IsEnabled = !isNotesOnly;
            _damagedField.EditableComponent.IsEnabled = !isNotesOnly;
            _missingField.EditableComponent.IsEnabled = !isNotesOnly;
            _overloadedField.EditableComponent.IsEnabled = !isNotesOnly;

            _doneField.UpdateHeader(_runnerHubWorkerAction == "unload" ? "Unloaded" : "Loaded");

            // When not loading, the Overloaded box is hidden but still gets its value from
            // IsOverload below.
            var loading = _runnerHubWorkerAction == "load";
            _overloadedField.HeaderComponent.IsVisible = loading;
            _overloadedField.EditableComponent.IsVisible = loading;
            
            // Done is ticked for any status other than "notComplete", including "missing" and
            // "overloaded". Any IsToggled change made here runs the constructor's handlers, so
            // loading Missing or Overloaded after Done can clear the Done tick again.
            _doneField.UpdateEditable(_runnerShipmentStopVisit.status != "notComplete");
            _damagedField.UpdateEditable(_runnerShipmentStopVisit.isDamaged);
            _missingField.UpdateEditable(_runnerShipmentStopVisit.IsMissing);
            _overloadedField.UpdateEditable(_runnerShipmentStopVisit.IsOverload);
            _notesField.UpdateEditable(_runnerShipmentStopVisit.notes ?? "");
        }

        /// <summary>
        /// Rebuilds the photo list for the current visit. It does nothing if Update has not
        /// supplied a visit. The photos come from three places: upload requests still in
        /// RequestQueue, server photos in photoFile_ids, and pending delete requests, which hide
        /// what they will remove.
        /// </summary>
        public override async System.Threading.Tasks.Task Show(object data = null)
        {
            if (_runnerShipmentStopVisit is null)
            {
                return;
            }

            // The overlay stays up across all the awaited loads and downloads below and is hidden
            // only at the end.
            App.LoadingOverlay.Show("Loading Images");

            // Check active requests
            var pendingFileNames = new List<string>();
            // File names of queued uploads that a queued delete request will resolve; these
            // uploads are not shown.
            var queuedFileNamesToIgnore = new List<string>();
            // Server photo ids already in a queued delete request; these photos are not shown.
            var photoFileIDsToIgnore = new List<string>();

            // Clearing first means repeated Show calls do not duplicate images. Photos taken
            // earlier in the session and not yet saved are dropped from the view, but their names
            // stay in FileNamesToUpload.
            _imageList.Images.Clear();
            foreach (var request in RequestQueue)
            {
                if (request is UploadRunnerShipmentStopVisitPhotoRequest uploadPhotoRequest)
                {
                    // Requests are matched by the visit's LocalId, and the Contains check keeps
                    // each file name once even when several requests share it.
                    if (uploadPhotoRequest.LocalVisitId != _runnerShipmentStopVisit.LocalId) { continue; }
                    if (pendingFileNames.Contains(uploadPhotoRequest.runnerShipmentStopVisitData.FileName)) { continue; }
                    pendingFileNames.Add(uploadPhotoRequest.runnerShipmentStopVisitData.FileName);
                    continue;
                }

                if (request is DeleteRunnerShipmentStopVisitPhotosRequest deletePhotoRequest)
                {
                    if (deletePhotoRequest.LocalVisitId != _runnerShipmentStopVisit.LocalId) { continue; }

                    foreach (var photoFileId in deletePhotoRequest.photoFile_ids)
                    {
                        if (photoFileIDsToIgnore.Contains(photoFileId)) { continue; }
                        photoFileIDsToIgnore.Add(photoFileId);
                    }

                    foreach (var queuedFileName in deletePhotoRequest.QueuedFileNamesToResolve)
                    {
                        if (queuedFileNamesToIgnore.Contains(queuedFileName)) { continue; }
                        queuedFileNamesToIgnore.Add(queuedFileName);
                    }
                }
            }
            
            // Each remaining queued upload is read back from local storage and shown as queued, so
            // deleting it goes to QueuedFileNamesToRemove.
            foreach (var fileName in pendingFileNames)
            {
                if (queuedFileNamesToIgnore.Contains(fileName)) { continue; }

                var localVisitPhotoData = await App.CrossStorage.LoadFile(fileName);
                var photoData = localVisitPhotoData;
                var image = new Image
                {
                    Source = ImageSource.FromStream(() => new MemoryStream(photoData))
                };
                image.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        HandleImageListImageTapped(fileName, false, true, image);
                    })
                });
                _imageList.Images.Add(image);
            }

            // Server photos are downloaded one at a time, in photoFile_ids order, after all queued
            // uploads are shown.
            foreach (var photoFileId in _runnerShipmentStopVisit.photoFile_ids)
            {
                if (photoFileIDsToIgnore.Contains(photoFileId)) { continue; }

                byte[] photoData = null;
                try
                {
                    // The download URL is ServerAddress followed by /file/ and the photo id.
                    var imageData = await App.CrossStorage.LocalMachine.DownloadUrl($"{ServerAddress}/file/{photoFileId}");
                    photoData = imageData;
                }
                catch (Exception)
                {
                    // A failed download shows the MissingImage bytes instead, so the photo can
                    // still be seen and deleted by its id.
                    photoData = Images.MissingImage.Bytes;
                }

                var image = new Image
                {
                    Source = ImageSource.FromStream(() => new MemoryStream(photoData))
                };
                image.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        HandleImageListImageTapped(photoFileId, false, false, image);
                    })
                });
                _imageList.Images.Add(image);
            }

            App.LoadingOverlay.Hide();
        }

        /// <summary>
        /// Reports whether saving would change anything. Any pending photo addition or removal
        /// counts first. After that, notes, the damaged flag and the computed status are compared
        /// with the stored visit. The status is compared as a whole string, so reopening a
        /// "completedManualMobile" visit with IsEditingForScan true and Done ticked gives
        /// "completedScanMobile" and counts as a change.
        /// </summary>
        private bool VisitValuesChanged()
        {
            if (_runnerShipmentStopVisit.FileNamesToUpload.Count > 0) { return true; }
            if (_runnerShipmentStopVisit.PhotoFileIDsToRemove.Count > 0) { return true; }
            if (_runnerShipmentStopVisit.QueuedFileNamesToRemove.Count > 0) { return true; }
            if ((_runnerShipmentStopVisit.notes ?? "") != _notesField.EditableComponent.Text) { return true; }
            if (_runnerShipmentStopVisit.isDamaged != _damagedField.EditableComponent.IsToggled) { return true; }
            if (_runnerShipmentStopVisit.status != GetVisitStatusFromCheckBoxes()) { return true; }

            return false;
        }
    }
}
