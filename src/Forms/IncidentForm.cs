/*
 * Builds the incident report screen for a shipment stop and collects its reason, notes and photos
 * into one RunnerShipmentIncident that lives for the form's whole life. Callers call Update to
 * bind the shipment header, stop visit and return form, then Show, which fills the reason picker
 * and rebuilds the photo list from the pending request queue and the incident's stored photo ids.
 * Taking a photo saves it to local storage under a generated name. Tapping a photo asks to delete
 * it and records the removal in one of three incident lists, chosen by where the photo came from.
 * Save checks that a reason is picked, copies ids from the bound header and visit onto the
 * incident and raises Save. Cancel raises Cancel without the incident.
 */
using System;
using System.Collections.Generic;
using EvsaLio.Components;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using EvsaLio.Interfaces;
using System.IO;
using Xamarin.Forms;
using Label = Xamarin.Forms.Label;
using static EvsaLio.ViewUtils;
using System.Threading.Tasks;

namespace EvsaLio.Forms
{
    public class IncidentForm : Form, IStyleable
    {
        /// <summary>
        /// Input for Update. Update reads only the header, the stop visit and the return form, and
        /// the header must not be null because Update dereferences it at once.
        /// </summary>
        public class IncidentFormArgs
        {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentStopVisit RunnerShipmentStopVisit;
            public string RunnerStopHubWorkerAction;
            public bool IsEditingForScan;
            public Form ReturnForm;
        }
        
        /// <summary>
        /// Payload shared by both events. Cancel leaves RunnerShipmentIncident null, so only Save
        /// handlers get the incident.
        /// </summary>
        public class SaveAndCancelEventArgs : EventArgs
        {
            public RunnerShipmentHeader RunnerShipmentHeader;
            public RunnerShipmentIncident RunnerShipmentIncident;
            public Form ReturnForm;
        }

        // Logic
        private RunnerShipmentHeader                    _runnerShipmentHeader;
        private RunnerShipmentStopVisit                 _runnerShipmentStopVisit;
        /// <summary>
        /// Created once in the constructor and never replaced by Update, so the photo lists, notes
        /// and ids stay on the same object across Update, Show and Save calls.
        /// </summary>
        private RunnerShipmentIncident                  _runnerShipmentIncident;
        /// <summary>
        /// Not used by the form itself. It is passed back unchanged in both event payloads so
        /// handlers know where to go next.
        /// </summary>
        private Form                                    _returnForm;
        
        // Components
        private readonly LabelAndInfoActionBar          _captionBar;
        private readonly Field<AutoHeightEditor>        _notesField;
        private readonly Field<Label>                   _trackingNumberField;
        private readonly Field<Label>                   _partField;
        private readonly ActionBar                      _bottomActionBar;
        private readonly Label                          _bottomActionBarLeftLabel;
        private readonly Label                          _bottomActionBarRightLabel;
        private readonly Label                          _imageListLabel;
        private readonly ImageList                      _imageList;
        private readonly Picker                         _reasonPicker;
        private readonly Label                          _reasonLabel;
        /// <summary>
        /// Filled and sorted in Show, in the same order as the picker items, so a picker index can
        /// be used directly as an index into this list.
        /// </summary>
        private List<RunnerIncidentReasonReference>     _reasons;

        public EventHandler<SaveAndCancelEventArgs> Cancel;
        public EventHandler<SaveAndCancelEventArgs> Save;

        public IncidentForm()
        {
            _runnerShipmentIncident = new RunnerShipmentIncident();

            _captionBar = new LabelAndInfoActionBar
            {
                IsVisible      = true,
                Text           = "Incident Report",
                InfoText       = "Provide details about this incident",
                BackgroundColor = new Styles.ColorProvider(theme => theme.IncidentReportActionBar),
            };

            // Three auto-height rows with a label column and a stretching value column. Tracking
            // number goes in row 0 and part in row 1.
            var contactInfoGrid = new Grid
            {
                Margin = new Thickness(10,15,10,10),
                RowSpacing = 10,
                ColumnSpacing = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand, 
                VerticalOptions = LayoutOptions.Start,
                ColumnDefinitions = ColumnDefinitions(GridLength.Auto, GridLength.Star),
                RowDefinitions = RowDefinitions(3, GridLength.Auto),
            };

            _trackingNumberField = new Field<Label>(contactInfoGrid, new Point(0, 0), new Point(1, 0), "Tracking Number", null, new Label());
            _partField = new Field<Label>(contactInfoGrid, new Point(0, 1), new Point(1, 1), "Part", null, new Label());

            var inputGrid = new Grid
            {
                Margin = new Thickness(10,10,10,0),
                RowSpacing = 10,
                ColumnSpacing = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand, 
                VerticalOptions = LayoutOptions.Start,
                ColumnDefinitions = ColumnDefinitions(GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Star),
                RowDefinitions = RowDefinitions(2, GridLength.Auto),
            };

            _reasonLabel = LeftLabel("Reason");
            _reasonLabel.Margin = new Thickness(10, 10, 10, 0);
            
            _reasonPicker = new Picker();
            _reasonPicker.Margin = new Thickness(10, 10, 10, 0);
            
            // No grid is passed here, so the header and editor are not placed by the Field. Both
            // are added one after another to the scrolling stack below.
            _notesField = new Field<AutoHeightEditor>("Notes", null, new AutoHeightEditor());
            _notesField.HeaderComponent.Margin = new Thickness(10,10,10,0);
            _notesField.EditableComponent.Margin = new Thickness(10, 10, 10, 0);
            
            _imageListLabel = LeftLabel("Photos");
            _imageListLabel.Margin = new Thickness(10, 10, 10, 0);
            
            _imageList = new ImageList
            {
                Margin = 10, 
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
            };
            
            _imageList.TakePhoto += HandleImageListTakePhoto;

            // EndAndExpand takes the leftover vertical space so the bar sits at the bottom of the
            // outer stack.
            _bottomActionBar = new ActionBar
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                Sections = {
                    new FormHeaderSection {
                        GridLength = GridLength.Star,
                        Tapped = HandleBottomActionBarCancelTapped,
                        View = new ContentView{
                            Padding = new Thickness(10,10,40,10),
                            Content = (_bottomActionBarLeftLabel = new Label
                            {
                                Text                        = "Cancel", 
                                HorizontalTextAlignment     = TextAlignment.Start,
                                VerticalTextAlignment       = TextAlignment.Center,
                                FontAttributes              = FontAttributes.Bold,
                            }),
                        },
                    },
                    new FormHeaderSection
                    {
                        GridLength = GridLength.Star,
                        Tapped = HandleBottomActionBarSaveTapped, 
                        View = new ContentView
                        {
                            Padding = new Thickness(40,10,10,10), Content = (_bottomActionBarRightLabel = new Label
                            {
                                Text                        = "Save",
                                HorizontalTextAlignment     = TextAlignment.End,
                                VerticalTextAlignment       = TextAlignment.Center,
                                FontAttributes              = FontAttributes.Bold,
                            }),
                        }
                    },
                },
            };

            // The caption bar and bottom action bar sit outside the ScrollView, so they stay in
            // place while the fields and photos scroll between them.
            Content = new StackLayout
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions   = LayoutOptions.FillAndExpand,
                Children          = {
                    _captionBar,
                    new ScrollView
                    {
                        Orientation       = ScrollOrientation.Vertical,
                        Content = new StackLayout
                        {
                            Spacing           = 0,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions   = LayoutOptions.FillAndExpand,
                            Children          = {                  
                                contactInfoGrid, 
                                inputGrid,
                                _reasonLabel,
                                _reasonPicker,
                                _notesField.HeaderComponent,
                                _notesField.EditableComponent,
                                _imageListLabel,
                                _imageList,
                            },
                        },
                    },
                    _bottomActionBar,
                },
            };

            Styles.RegisterStylable(this);
        }

        void HandleBottomActionBarCancelTapped(object sender, EventArgs eventArgs)
        {
            // Only the header and return form are sent. Any photos saved or lists changed on the
            // incident stay as they are.
            Cancel?.Invoke(this, new SaveAndCancelEventArgs{
                RunnerShipmentHeader = _runnerShipmentHeader, 
                ReturnForm = _returnForm,
            });
        }

        void HandleBottomActionBarSaveTapped(object sender, EventArgs eventArgs)
        {
            // SelectedIndex is -1 when nothing is picked. The form shows an alert and stops before
            // Save is raised or any field is written.
            if (_reasonPicker.SelectedIndex == -1)
            {
                App.DisplayAlert("Error", "Please select a reason for this incident", "OK");
                return;
            }

            // Valid because Show added the picker items in the same order as _reasons. If Show has
            // not run, _reasons is null and this line throws.
            var reasonReference     = _reasons[_reasonPicker.SelectedIndex];
            var timestamp           = Utils.NowMilliseconds();
            
            // Needs Update to have been called first. Without it, _runnerShipmentHeader and
            // _runnerShipmentStopVisit are null and these assignments throw.
            _runnerShipmentIncident.runnerIncidentReason_id       = reasonReference._id;
            _runnerShipmentIncident.runnerShipment_id             = _runnerShipmentHeader._id;
            _runnerShipmentIncident.runnerShipmentStop_id         = _runnerShipmentStopVisit.runnerShipmentStop_id;
            _runnerShipmentIncident.clientTimestamp               = timestamp;
            _runnerShipmentIncident.runnerRoute_id                = _runnerShipmentStopVisit.runnerRoute_id;
            _runnerShipmentIncident.site_id                       = _runnerShipmentStopVisit.site_id;
            _runnerShipmentIncident.trackingNumber                = _runnerShipmentHeader.trackingNumber;
            // An editor that was never typed in can report null text, so notes become an empty
            // string instead.
            _runnerShipmentIncident.notes                         = _notesField.EditableComponent.Text ?? "";
           
            // The same incident instance that the form keeps is passed, so a handler that changes
            // it also changes the form's state.
            Save?.Invoke(this, new SaveAndCancelEventArgs
            {
                RunnerShipmentHeader     = _runnerShipmentHeader,
                RunnerShipmentIncident   = _runnerShipmentIncident,
                ReturnForm               = _returnForm,
            });
        }
        
        /// <summary>
        /// Returns quietly when no photo comes back, for example when the capture is dismissed. A
        /// photo that fails to resize gets an alert and is not saved. A photo that succeeds is
        /// saved, recorded for upload and shown.
        /// </summary>
        async void HandleImageListTakePhoto(object sender, EventArgs eventArgs)
        {
            var newPhotoData = await App.TakePhoto();
            
            if (newPhotoData == null)
            {
                return;
            }
            
            // The GUID string is both the storage key and the id the tap handler later uses to
            // delete the file and remove it from FileNamesToUpload.
            var fileName = Guid.NewGuid().ToString();
            // Fits the image into 800 by 800 with letterboxing and returns null on failure, which
            // is checked next.
            newPhotoData = ImageUtils.ScaleWithLetterBox(newPhotoData, 800, 800);

            if (newPhotoData == null)
            {
                await App.DisplayAlert("Failed To Take Photo", "Failed to resize photo.", "OK");
                return;
            }
            
            // The file is saved before its name is recorded, so every name in FileNamesToUpload
            // points to a stored file.
            await App.CrossStorage.SaveFile(fileName, newPhotoData);
            _runnerShipmentIncident.FileNamesToUpload.Add(fileName);

            // The factory makes a new MemoryStream on each call, so the image source can be read
            // again from the same byte array.
            var newPhoto = new Image
            {
                Source = ImageSource.FromStream(() => new MemoryStream(newPhotoData)),
            };

            // Marked pending and not queued, so deleting it removes the local file and its upload
            // entry.
            newPhoto.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => HandleImageListImageTapped(fileName, true, false, newPhoto)) });

            _imageList.Images.Add(newPhoto);
        }

        /// <summary>
        /// After confirmation the image leaves the view. A pending photo taken on this form has its
        /// local file deleted and its name dropped from FileNamesToUpload. A queued upload is
        /// recorded in QueuedFileNamesToRemove. Anything else is treated as a server photo id and
        /// recorded in PhotoFileIDsToRemove. Declining leaves everything unchanged.
        /// </summary>
        async void HandleImageListImageTapped(string id, bool isPending, bool isQueued, Image image)
        {
            if (!await App.DisplayAlert("Confirm Deletion", "Are you sure you'd like to delete this photo?", "YES", "NO"))
            {
                return;
            }

            _imageList.Images.Remove(image);

            if (isPending)
            {
                await App.CrossStorage.DeleteFile(id);
                _runnerShipmentIncident.FileNamesToUpload.Remove(id);
                return;
            }

            if (isQueued)
            {
                _runnerShipmentIncident.QueuedFileNamesToRemove.Add(id);
                return;
            }

            _runnerShipmentIncident.PhotoFileIDsToRemove.Add(id);
        }

        /// <summary>
        /// Applies theme colors and content font sizes to the bottom bar and the standalone labels.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            _bottomActionBar.BackgroundColor        = theme.SecondaryColor;
            _bottomActionBarLeftLabel.FontSize      = Styles.ContentFontSize(typeof(Label));
            _bottomActionBarRightLabel.FontSize     = Styles.ContentFontSize(typeof(Label));
            _bottomActionBarLeftLabel.TextColor     = theme.TextColor;
            _bottomActionBarRightLabel.TextColor    = theme.TextColor;
            _imageListLabel.TextColor               = theme.TextColor;
            _imageListLabel.FontSize                = Styles.ContentFontSize(typeof(Label));
            _reasonLabel.TextColor                  = theme.TextColor;
            _reasonLabel.FontSize                   = Styles.ContentFontSize(typeof(Label));
        }

        public void Reset()
        {
        }
        
        /// <summary>
        /// Binds the shipment context and refreshes the read-only fields. The notes editor is
        /// cleared, but the incident's notes and photo lists are left as they are.
        /// </summary>
        public void Update(IncidentFormArgs args)
        {
            _runnerShipmentHeader       = args.RunnerShipmentHeader;
            _runnerShipmentStopVisit    = args.RunnerShipmentStopVisit;
            _returnForm                 = args.ReturnForm;

            // A null tracking number is shown as an empty label.
            _trackingNumberField.UpdateEditable(_runnerShipmentHeader.trackingNumber != null? _runnerShipmentHeader.trackingNumber : "");
            // Joins the parts with fixed separators. Year 2015, model X and product Door show as
            // "2015 X - Door". Null parts become empty text around the separators.
            _partField.UpdateEditable(_runnerShipmentHeader.partYear + " " + _runnerShipmentHeader.partModel + " - " + _runnerShipmentHeader.productName);
            _notesField.UpdateEditable("");
        }

        public async override Task Show(Object data = null)
        {
            // Nothing is loaded when there is no incident. Otherwise the overlay stays up until
            // the photo list is rebuilt.
            if (_runnerShipmentIncident == null)
            {
                return;
            }
            
            App.LoadingOverlay.Show("Loading Images");

            _reasons = References.GetList<RunnerIncidentReasonReference>();
            // Ordinal comparison is case-sensitive by character code, so "Zebra" sorts before
            // "apple".
            _reasons.Sort((a, b) => String.Compare(a.description, b.description, StringComparison.Ordinal));
            // Items are cleared first so that calling Show again does not add duplicate reasons.
            _reasonPicker.Items.Clear();
            
            foreach (var reason in _reasons)
            {
                _reasonPicker.Items.Add(reason.description);
            }
            
            // Uploads found in the queue, queued uploads already cancelled by a queued delete, and
            // server photos already set for deletion. Together they decide which photos to show.
            var uploadFileNames = new List<string>();
            var queuedFileNamesToIgnore = new List<string>();
            var photoFileIDsToIgnore = new List<string>();

            _imageList.Images.Clear();

            // Only requests whose LocalVisitId matches this incident's LocalId count. Upload
            // requests add their file names and delete requests add their photo ids and resolved
            // queued names. Each list skips duplicates.
            foreach (var item in Api.RequestQueue)
            {
                switch (item)
                {
                    case UploadRunnerShipmentStopVisitPhotoRequest uploadRunnerShipmentStopVisitPhotoRequest:
                        if (uploadRunnerShipmentStopVisitPhotoRequest.LocalVisitId == _runnerShipmentIncident.LocalId && !uploadFileNames.Contains(uploadRunnerShipmentStopVisitPhotoRequest.runnerShipmentStopVisitData.FileName))
                        {
                            uploadFileNames.Add(uploadRunnerShipmentStopVisitPhotoRequest.runnerShipmentStopVisitData.FileName);
                        }
                        break;
                    case DeleteRunnerShipmentStopVisitPhotosRequest deleteRunnerShipmentStopVisitPhotosRequest:
                        if (deleteRunnerShipmentStopVisitPhotosRequest.LocalVisitId == _runnerShipmentIncident.LocalId)
                        {
                            foreach (var id in deleteRunnerShipmentStopVisitPhotosRequest.photoFile_ids)
                            {
                                if (!photoFileIDsToIgnore.Contains(id))
                                {
                                    photoFileIDsToIgnore.Add(id);
                                }
                            }                           

                            foreach (var name in deleteRunnerShipmentStopVisitPhotosRequest.QueuedFileNamesToResolve)
                            {
                                if (!queuedFileNamesToIgnore.Contains(name))
                                {
                                    queuedFileNamesToIgnore.Add(name);
                                }
                            }
                        }
                        break;
                }
            }            

            // Queued uploads not cancelled by a queued delete are loaded from local storage and
            // marked queued, so deleting one records it instead of removing the file.
            foreach (var fileName in uploadFileNames)
            {
                if (queuedFileNamesToIgnore.Contains(fileName))
                {
                    continue;
                }
                
                var photoData   = await App.CrossStorage.LoadFile(fileName);
                var photo       = new Image
                {
                    Source = ImageSource.FromStream(() => new MemoryStream(photoData)),
                };

                photo.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => HandleImageListImageTapped(fileName, false, true, photo)) });

                _imageList.Images.Add(photo);
            }
            
            // Stored photos not already set for deletion are downloaded from the server's file
            // path by id.
            foreach (var photoFileId in _runnerShipmentIncident.photoFile_ids)
            {
                if (photoFileIDsToIgnore.Contains(photoFileId))
                {
                    continue;
                }

                byte[] photoData = null;
                            
                try
                {
                    photoData = await App.CrossStorage.LocalMachine.DownloadUrl(Api.ServerAddress + "/file/" + photoFileId);
                }
                catch (Exception)
                {
                    // Any download failure shows the missing-image bytes instead. The tap handler
                    // still uses the real photo id, so the photo can still be marked for removal.
                    photoData = Images.MissingImage.Bytes;
                }
                            
                var photo = new Image
                {
                    Source = ImageSource.FromStream(() => new MemoryStream(photoData)),
                };

                photo.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => HandleImageListImageTapped(photoFileId, false, false, photo)) });

                _imageList.Images.Add(photo);
            }

            App.LoadingOverlay.Hide();
        }
        
        /// <summary>
        /// Reports unsaved work: any photo added, removed or un-queued, or notes text that differs
        /// from the incident's notes. The comparison is ordinal string inequality, so null and an
        /// empty string count as different.
        /// </summary>
        private bool VisitValuesChanged()
        {
            if (_runnerShipmentIncident.FileNamesToUpload.Count > 0)
            {
                return true;
            }
            
            if (_runnerShipmentIncident.PhotoFileIDsToRemove.Count > 0)
            {
                return true;
            }
            
            if (_runnerShipmentIncident.QueuedFileNamesToRemove.Count > 0)
            {
                return true;
            }
            
            if (_runnerShipmentIncident.notes != _notesField.EditableComponent.Text)
            {
                return true;
            }

            return false;
        }
    }
}
