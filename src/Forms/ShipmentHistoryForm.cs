/*
 * Shows the history of one shipment: a header with tracking number, part and shipper notes, then a
 * list of its stops in sort order, each with a block for every visit showing status indicators,
 * timestamp, performer, notes and photos. SetValues must run before rows appear. It stores the
 * shipment, fills the header, builds an image cache keyed by photo file id from all visits, and
 * only then sets the list's items. Each row's renderer passes that cache and the stored shipment
 * to the row content, which picks out the stop's own visits and looks up their photos by id. The
 * back bar raises Back with the form handed to SetValues, and theme changes reach each registered
 * view through RefreshStyles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Forms
{
    public class ShipmentHistoryForm : Form, IStyleable
    {
        /// <summary>
        /// Raised when the back section is tapped; the args carry the form given to the most recent
        /// SetValues call, or null if it was never called.
        /// </summary>
        public EventHandler<BackEventArgs> Back;

        /// <summary>
        /// Set by SetValues and read by every row render, so it must hold the shipment whose stops
        /// are in the list.
        /// </summary>
        private Datatier.Maindefs.RunnerShipment _runnerShipment;
        private Form _returnForm;
        private readonly Components.ActionBar _bottomActionBar;
        private readonly Label _bottomActionBarBackLabel;
        private readonly Components.Field<Label> _trackingNumberField;
        private readonly Components.Field<Label> _partField;
        private readonly Components.Field<Label> _shipperNotesField;
        private readonly Components.RenderableListView<Datatier.Maindefs.RunnerShipmentStop, ShipmentHistoryFormStopViewCell> _listView;
        /// <summary>
        /// Maps photo file id to a ready Image view; cleared and refilled per shipment in SetValues
        /// and shared with every stop row, whose Update indexes it directly, so every photo id of
        /// every visit must be present before rows render.
        /// </summary>
        private readonly Dictionary<string, Image> _imageCache = new Dictionary<string, Image>();
        private readonly Components.TryAgainOverlay _tryAgainOverlay;
        private readonly Components.Separator _separator;

        /// <summary>
        /// Builds the page top to bottom: header grid, separator, list container (list plus
        /// overlay), and the bottom action bar with the back button.
        /// </summary>
        public ShipmentHistoryForm()
        {
            Grid topHeaderGrid;

            // Two columns (auto-sized label, star-sized value) and auto-height rows; the three
            // fields below use rows 0, 1 and 2.
            Grid grid = new Grid
            {
                Margin = new Thickness(10, 10, 10, 10),
                RowSpacing = 10,
                ColumnSpacing = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto, GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(3, GridLength.Auto)
            };
            topHeaderGrid = grid;

            // Each point pair shares one row index and differs only in column, placing the field's
            // two parts side by side in that row.
            _trackingNumberField = new Components.Field<Label>(topHeaderGrid, new Point(0, 0), new Point(1, 0), "Tracking Number", null, new Label());
            _partField = new Components.Field<Label>(topHeaderGrid, new Point(0, 1), new Point(1, 1), "Part", null, new Label());
            _shipperNotesField = new Components.Field<Label>(topHeaderGrid, new Point(0, 2), new Point(1, 2), "Shipper Notes", null, new Label());

            _separator = new Components.Separator { Opacity = 0.1 };

            _tryAgainOverlay = new Components.TryAgainOverlay
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            // RetainElement keeps each row's cell instance, so a cell can be rendered more than
            // once; the row content clears and rebuilds its children each time to stay correct.
            _listView = new Components.RenderableListView<Datatier.Maindefs.RunnerShipmentStop, ShipmentHistoryFormStopViewCell>(ListViewCachingStrategy.RetainElement)
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RenderViewCell = HandleRenderViewCell
            };

            // One-cell grid: the list and the overlay occupy the same cell, and the overlay, added
            // second, is drawn over the list when shown.
            grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star),
                RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star)
            };
            Grid listContainerGrid = grid;
            listContainerGrid.Children.Add(_listView, 0, 0);
            listContainerGrid.Children.Add(_tryAgainOverlay, 0, 0);

            _bottomActionBar = new Components.ActionBar
            {
                VerticalOptions = LayoutOptions.End
            };
            // The auto-width back section; the padding gives a wider tap target on the right of
            // the label.
            _bottomActionBar.Sections.Add(new Components.FormHeaderSection
            {
                GridLength = GridLength.Auto,
                Tapped = HandleBottomActionBarBackTapped,
                View = new ContentView 
                { 
                    Padding = new Thickness(10, 10, 40, 10), 
                    Content = _bottomActionBarBackLabel = new Label 
                    { 
                        Text = "Back", 
                        HorizontalTextAlignment = TextAlignment.Start, 
                        VerticalTextAlignment = TextAlignment.Center, 
                        FontAttributes = FontAttributes.Bold
                    }
                }
            });

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Children =
                {
                    topHeaderGrid,
                    _separator,
                    listContainerGrid,
                    _bottomActionBar
                }
            };

            // Registration lets a theme change call RefreshStyles on this form.
            Styles.RegisterStylable(this);
        }

        private void HandleBottomActionBarBackTapped(object sender, EventArgs eventArgs)
        {
            Back?.Invoke(this, new BackEventArgs { ReturnForm = _returnForm });
        }

        /// <summary>
        /// Row renderer: hands the shared image cache and the current shipment to the cell so it
        /// can filter this stop's visits and fetch their photos.
        /// </summary>
        private void HandleRenderViewCell(Datatier.Maindefs.RunnerShipmentStop runnerShipmentStop, ShipmentHistoryFormStopViewCell viewCell)
        {
            viewCell.Content.Update(_imageCache, _runnerShipment, runnerShipmentStop);
        }

        /// <summary>
        /// Only the action bar, back label and separator are restyled here; the header fields are
        /// not touched.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            _bottomActionBar.BackgroundColor = theme.SecondaryColor;
            _bottomActionBarBackLabel.FontSize = Styles.ContentFontSize(typeof(Label));
            _bottomActionBarBackLabel.TextColor = theme.TextColor;

            _separator.BackgroundColor = theme.TextColor;
        }

        /// <summary>
        /// Hides the overlay and empties the list; the header, stored shipment and image cache stay
        /// until the next SetValues overwrites them.
        /// </summary>
        public void Reset()
        {
            _tryAgainOverlay.Hide();
            _listView.ItemsSource = new List<Datatier.Maindefs.RunnerShipmentStop>();
        }

        /// <summary>
        /// Order matters: the shipment and return form are stored, the header filled, the cache
        /// rebuilt, stops sorted, and ItemsSource set last so no row renders before its photos are
        /// in the cache.
        /// </summary>
        public async Task SetValues(Datatier.Maindefs.RunnerShipment runnerShipment, Form returnForm)
        {
            _runnerShipment = runnerShipment;
            _returnForm = returnForm;

            _trackingNumberField.UpdateEditable(_runnerShipment?.trackingNumber ?? "");
            // Null parts concatenate as empty strings, so a null shipment shows "  - "; for
            // example year 2019, model Civic and product Brake give "2019 Civic - Brake".
            _partField.UpdateEditable(_runnerShipment?.partYear + " " + _runnerShipment?.partModel + " - " + _runnerShipment?.productName);
            _shipperNotesField.UpdateEditable(_runnerShipment?.notes ?? "");
            
            // Cleared so images from a previously shown shipment are not kept or reused.
            _imageCache.Clear();

            if (runnerShipment != null)
            {
                // Assumes visits and each visit's photoFile_ids are non-null whenever a shipment
                // is given.
                foreach (Datatier.Maindefs.RunnerShipmentStopVisit visit in runnerShipment.visits)
                {
                    foreach (string photoFileId in visit.photoFile_ids)
                    {
                        // A photo id listed on several visits gets one cache entry; for example
                        // two visits both listing id A yield one Image, added only on the first.
                        if (!_imageCache.ContainsKey(photoFileId))
                        {
                            // Each image source is awaited inside the loop, so photos are fetched
                            // one after another and the method completes only after all of them.
                            _imageCache.Add(photoFileId, new Image 
                            {
                                Source = await Utils.ImageSourceFromUrl(Api.ServerAddress + "/file/" + photoFileId),
                                GestureRecognizers = 
                                {
                                    new TapGestureRecognizer
                                    {
                                        // Tapping a photo opens the image viewer on the same
                                        // server file URL used to load it; each lambda captures
                                        // its own iteration's id.
                                        Command = new Command(() =>
                                        {
                                            App.ImageViewerOverlay.ShowUrl(Api.ServerAddress + "/file/" + photoFileId);
                                        })
                                    }
                                }
                            });
                        }
                    }
                }
            }

            // Sorts the shipment's own stop list in place, ascending by sortOrder, so the list
            // shows stop 1, 2, 3 regardless of arrival order.
            _runnerShipment?.stops.Sort((a, b) => a.sortOrder.CompareTo(b.sortOrder));
            // A null shipment yields an empty list rather than a null source.
            _listView.ItemsSource = _runnerShipment?.stops ?? new List<Datatier.Maindefs.RunnerShipmentStop>();
        }

        public override async Task Show(object data = null)
        {
            
        }

        public class BackEventArgs : EventArgs
        {
            public Form ReturnForm;
        }
    }

    /// <summary>
    /// List cell that exposes its content so the row renderer can call Update on it.
    /// </summary>
    public class ShipmentHistoryFormStopViewCell : ViewCell
    {
        public readonly ShipmentHistoryFormStopViewCellContent Content;

        public ShipmentHistoryFormStopViewCell()
        {
            View = Content = new ShipmentHistoryFormStopViewCellContent();
        }
    }

    /// <summary>
    /// Content of one stop row: a bold line with the action, site and route plus the stop's sort
    /// number, a vertical area of visit blocks, and a bottom separator.
    /// </summary>
    public class ShipmentHistoryFormStopViewCellContent : ContentView, IStyleable
    {
        public readonly Label RouteActionSiteLabel;
        public readonly Label StopSortOrderLabel;
        public readonly StackLayout VisitStackLayout;
        private readonly Components.Separator _separator;

        public ShipmentHistoryFormStopViewCellContent()
        {
            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 10,
                Children =
                {
                    new StackLayout
                    {
                        Margin = new Thickness(10, 10, 10, 0),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            (RouteActionSiteLabel = new Label
                            {
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                FontAttributes = FontAttributes.Bold
                            }),
                            (StopSortOrderLabel = new Label
                            {
                                HorizontalOptions = LayoutOptions.EndAndExpand,
                                FontAttributes = FontAttributes.Bold
                            })
                        }
                    },
                    (VisitStackLayout = new StackLayout 
                    { 
                        HorizontalOptions = LayoutOptions.FillAndExpand, 
                        VerticalOptions = LayoutOptions.FillAndExpand, 
                        Orientation = StackOrientation.Vertical,
                        Spacing = 10 
                    }),
                    (_separator = new Components.Separator { Opacity = 0.2 })
                }
            };

            Styles.RegisterStylable(this);
            // Applies the current theme immediately so a cell created after a theme change matches
            // it without waiting for the next change.
            RefreshStyles(Styles.CurrentTheme);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            RouteActionSiteLabel.TextColor = theme.TextColor;
            RouteActionSiteLabel.FontSize = Styles.HeaderFontSize(typeof(Label));

            StopSortOrderLabel.TextColor = theme.TextColor;
            StopSortOrderLabel.FontSize = Styles.HeaderFontSize(typeof(Label));

            _separator.BackgroundColor = theme.TextColor;
        }

        /// <summary>
        /// Completed statuses (manual mobile, manual web, scanned) map to blue, missing and
        /// overloaded to orange, skipped to red, and anything else to black.
        /// </summary>
        private static Color GetStatusIndicatorColor(string status)
        {
            switch (status)
            {
                case "completedManualMobile":
                case "completedManualWeb":
                case "completedScanMobile":
                    return Color.FromHex("0099ff");
                case "missing":
                    return Color.FromHex("ff9000");
                case "overloaded":
                    return Color.FromHex("ff9000");
                case "skipped":
                    return Color.Red;
                default:
                    return Color.Black;
            }
        }

        /// <summary>
        /// Unknown statuses return an empty string, so such an indicator shows its colour with no
        /// text.
        /// </summary>
        private static string GetStatusIndicatorText(string status)
        {
            switch (status)
            {
                case "completedManualMobile":
                    return "MANUAL - MOBILE";
                case "completedManualWeb":
                    return "MANUAL - WEB";
                case "completedScanMobile":
                    return "SCANNED";
                case "missing":
                    return "MISSING";
                case "overloaded":
                    return "OVERLOADED";
                case "skipped":
                    return "SKIPPED";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Rebuilds the visit area from scratch on every call; a skipped stop gets a single skip
        /// indicator, a stop without visits gets an empty hidden area, and otherwise each visit
        /// gets its own block.
        /// </summary>
        public void Update(Dictionary<string, Image> imageCache, Datatier.Maindefs.RunnerShipment shipment, Datatier.Maindefs.RunnerShipmentStop stop)
        {
            // Site and route names come from the reference lookup by id; a missing match shows
            // "Invalid Site" or "Invalid Route" instead of failing.
            Datatier.Maindefs.SiteReference stopSite = References.GetItem((Datatier.Maindefs.SiteReference i) =>
            {
                return i._id == stop.site_id;
            });
            Datatier.Maindefs.RunnerRouteReference stopRunnerRoute = References.GetItem((Datatier.Maindefs.RunnerRouteReference i) =>
            {
                return i._id == stop.runnerRoute_id;
            });
            // Any action other than exactly "load" is labelled Unload.
            bool isLoad = stop.action == "load";

            // For example a load stop at site Depot on route North reads "Load at Depot on Route
            // North" (with the route's name in place of North).
            RouteActionSiteLabel.Text = (isLoad ? "Load" : "Unload") + " at " + (stopSite?.name ?? "Invalid Site") + " on " + (stopRunnerRoute?.name ?? "Invalid Route");
            StopSortOrderLabel.Text = stop.sortOrder.ToString();

            // Only visits belonging to this stop, ordered oldest first by manualTimestamp.
            List<Datatier.Maindefs.RunnerShipmentStopVisit> visits = shipment.visits.Where(i => i.runnerShipmentStop_id == stop._id).ToList();
            visits.Sort((a, b) => a.manualTimestamp.CompareTo(b.manualTimestamp));

            bool skipped = stop.status == "skipped";

            // Cleared first because retained cells are rendered again and would otherwise
            // accumulate blocks.
            VisitStackLayout.Children.Clear();
            // The area shows when there is at least one visit or the stop is skipped.
            VisitStackLayout.IsVisible = visits.Count > 0 | skipped;

            // A skipped stop shows only "SKIPPED TO STOP n", with n the related stop's sortOrder,
            // and returns before listing any visits; if the related stop is not found the number
            // is left blank.
            if (stop.status == "skipped")
            {
                Datatier.Maindefs.RunnerShipmentStop relatedRunnerStop = shipment.stops.Find(i => 
                {
                    return i._id == stop.relatedRunnerStop_id;
                });
                ShipmentHistoryFormStopVisitViewCellContent cellContent = new ShipmentHistoryFormStopVisitViewCellContent();

                cellContent.IndicatorStackLayout.Children.Add(new Components.IndicatorView
                {
                    Color = GetStatusIndicatorColor("skipped"),
                    Text = GetStatusIndicatorText("skipped") + " TO STOP " + relatedRunnerStop?.sortOrder,
                    HorizontalOptions = LayoutOptions.Start
                });
                // Every other part of the block is hidden so only the skip indicator shows.
                cellContent.NotesLabel.IsVisible = false;
                cellContent.ImageList.IsVisible = false;
                cellContent.LabelStackLayout.IsVisible = false;
                cellContent.Separator.IsVisible = false;

                VisitStackLayout.Children.Add(cellContent);

                return;
            }
            else if (visits.Count == 0)
            {
                return;
            }

            // Holds the first visit in sorted order; since each block's separator sits at its top,
            // hiding it on this one leaves separators only between blocks.
            Datatier.Maindefs.RunnerShipmentStopVisit lastVisit = visits.FirstOrDefault();

            foreach (Datatier.Maindefs.RunnerShipmentStopVisit visit in visits)
            {
                ShipmentHistoryFormStopVisitViewCellContent cellContent = new ShipmentHistoryFormStopVisitViewCellContent();

                cellContent.ManualTimestampLabel.Text = Formatters.FormatTimestamp(App.CurrentLocaleCode, visit.manualTimestamp);
                cellContent.PerformedByUserLabel.Text = visit.performedBy;

                // notComplete visits get no status indicator; any other status gets one, with
                // colour and text from the mappings above.
                if (visit.status != "notComplete")
                {
                    cellContent.IndicatorStackLayout.Children.Add(new Components.IndicatorView
                    {
                        Color = GetStatusIndicatorColor(visit.status),
                        Text = GetStatusIndicatorText(visit.status),
                        HorizontalOptions = LayoutOptions.Start
                    });
                }

                // Damage is shown as a separate orange indicator, so a visit can carry both a
                // status and DAMAGED.
                if (visit.isDamaged)
                {
                    cellContent.IndicatorStackLayout.Children.Add(new Components.IndicatorView
                    {
                        Color = Color.FromHex("ff9000"),
                        Text = "DAMAGED",
                        HorizontalOptions = LayoutOptions.Start
                    });
                }

                // The indicator row is hidden when empty to avoid a blank gap.
                cellContent.IndicatorStackLayout.IsVisible = cellContent.IndicatorStackLayout.Children.Count > 0;
                cellContent.LabelStackLayout.IsVisible = true;
                cellContent.NotesLabel.Text = visit.notes;
                // Whitespace-only notes are treated as no notes.
                cellContent.NotesLabel.IsVisible = !string.IsNullOrWhiteSpace(visit.notes);
                cellContent.ImageList.IsVisible = visit.photoFile_ids.Count > 0;

                foreach (string photoFileId in visit.photoFile_ids)
                {
                    // Direct indexing throws if the id is missing, so this relies on the cache
                    // having been built from the same shipment's visits in SetValues.
                    cellContent.ImageList.Images.Add(imageCache[photoFileId]);
                }

                cellContent.Separator.IsVisible = visit != lastVisit;

                VisitStackLayout.Children.Add(cellContent);
            }
        }
    }

    /// <summary>
    /// List cell wrapping a single visit block as its content.
    /// </summary>
    public class ShipmentHistoryFormStopVisitViewCell : ViewCell
    {
        public readonly ShipmentHistoryFormStopVisitViewCellContent Content;

        public ShipmentHistoryFormStopVisitViewCell()
        {
            View = Content = new ShipmentHistoryFormStopVisitViewCellContent();
        }
    }

    /// <summary>
    /// One visit block: a faint separator on top, a row of indicators, a line with timestamp on the
    /// left and performer on the right, notes, and a 75-high photo strip with no footer.
    /// </summary>
    public class ShipmentHistoryFormStopVisitViewCellContent : ContentView, IStyleable
    {
        public readonly StackLayout IndicatorStackLayout;
        public readonly Label ManualTimestampLabel;
        public readonly Label PerformedByUserLabel;
        public readonly Label NotesLabel;
        public readonly Components.ImageList ImageList;
        public readonly Components.Separator Separator;
        public readonly StackLayout LabelStackLayout;

        public ShipmentHistoryFormStopVisitViewCellContent()
        {
            StackLayout mainStackLayout;

            mainStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    (Separator = new Components.Separator { Opacity = 0.05 }),
                    (IndicatorStackLayout = new StackLayout 
                    { 
                        Margin = new Thickness(10, 0), 
                        Orientation = StackOrientation.Horizontal, 
                        HorizontalOptions = LayoutOptions.FillAndExpand 
                    }),
                    (LabelStackLayout = new StackLayout
                    {
                        Margin = new Thickness(10, 0),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            (ManualTimestampLabel = new Label
                            {
                                HorizontalOptions = LayoutOptions.StartAndExpand
                            }),
                            (PerformedByUserLabel = new Label
                            {
                                HorizontalOptions = LayoutOptions.EndAndExpand
                            })
                        }
                    }),
                    (NotesLabel = new Label
                    {
                        Margin = new Thickness(10, 0)
                    }),
                    (ImageList = new Components.ImageList
                    {
                        Margin = new Thickness(10, 0),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Start,
                        FooterIsVisible = false,
                        HeightRequest = 75
                    })
                }
            };

            Content = mainStackLayout;

            // Registered and styled at construction, like the stop row content, so blocks created
            // during a render match the current theme.
            Styles.RegisterStylable(this);
            RefreshStyles(Styles.CurrentTheme);
            // The photo strip is styled separately because this class's RefreshStyles does not
            // touch it.
            ImageList.RefreshStyles(Styles.CurrentTheme);
        }

        public void RefreshStyles(Styles.Theme theme)
        {
            ManualTimestampLabel.TextColor = theme.TextColor;
            ManualTimestampLabel.FontSize = Styles.ContentFontSize(typeof(Label));

            PerformedByUserLabel.TextColor = theme.TextColor;
            PerformedByUserLabel.FontSize = Styles.ContentFontSize(typeof(Label));

            NotesLabel.TextColor = theme.TextColor;
            NotesLabel.FontSize = Styles.ContentFontSize(typeof(Label));

            Separator.BackgroundColor = theme.TextColor;
        }
    }
}
