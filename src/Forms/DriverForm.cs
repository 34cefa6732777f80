/*
 * Shows the pending shipments for the current route stop and every later stop, grouped under one
 * header row per site, with an arrive action at the bottom. Show fills the route and arrival
 * labels and then calls UpdateShipmentList, which the top bar's refresh label, pull-to-refresh and
 * the try-again overlay also call. UpdateShipmentList fetches the shipments and builds one flat
 * list that mixes DriverFormListViewHeaderData and RunnerShipmentHeader items.
 * HandleRenderViewCell then shows one of the two overlaid contents in each DriverFormViewCell,
 * based on the item's type. Tapping the bottom bar raises Arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvsaLio.Components;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Forms
{
	public sealed class DriverForm : Form
	{
		/// <summary>
		/// Holds the fetched shipments sorted by tracking number, and is reset to empty at the
		/// start of every update.
		/// </summary>
		private List<RunnerShipmentHeader> _runnerShipmentsHeaders = new List<RunnerShipmentHeader>();
		private readonly DriverFormActionBar _topActionBar;
		private readonly VerticalTwoLabelActionBar _bottomActionBar;
		private readonly RenderableListView<object, DriverFormViewCell> _listView;
		private readonly TryAgainOverlay _tryAgainOverlay;

		/// <summary>
		/// Raised with empty EventArgs when the bottom bar is tapped, so handlers must read the
		/// current stop from App themselves.
		/// </summary>
		public EventHandler Arrive;

		public DriverForm()
		{
			_topActionBar = new DriverFormActionBar { RefreshLabelTapped = HandleTopActionBarRefreshLabelTapped };
			_bottomActionBar = new VerticalTwoLabelActionBar { HeightRequest = 50, Tapped = HandleBottomActionBarTapped };
			_tryAgainOverlay = new TryAgainOverlay { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, IsVisible = false };

			// Items are either header data or shipments, and RenderViewCell decides which content
			// of the shared cell type each one shows.
			_listView = new RenderableListView<object, DriverFormViewCell>(ListViewCachingStrategy.RetainElement)
			{
				BackgroundColor = Color.Transparent,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				RenderViewCell = HandleRenderViewCell,
				IsPullToRefreshEnabled = true,
				RefreshCommand = new Command(HandleRefreshListView)
			};

			var list = new Grid
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star),
				RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star)
			};

			// The overlay goes into the same grid cell after the list, so when visible it covers
			// the list.
			list.Children.Add(_listView, 0, 0);
			list.Children.Add(_tryAgainOverlay, 0, 0);

			var layout = new StackLayout { Spacing = 0 };

			layout.Children.Add(_topActionBar);
			layout.Children.Add(list);
			layout.Children.Add(_bottomActionBar);

			Content = layout;
		}

		private void HandleBottomActionBarTapped(object sender, EventArgs eventArgs)
		{
			Arrive?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Setting IsRefreshing first makes UpdateShipmentList skip the loading overlay, so only
		/// the list's own pull-to-refresh indicator shows.
		/// </summary>
		private async void HandleRefreshListView(object sender)
		{
			_listView.IsRefreshing = true;

			await UpdateShipmentList();

			_listView.IsRefreshing = false;
		}

		private void HandleRenderViewCell(object item, DriverFormViewCell cell)
		{
			if (item is DriverFormListViewHeaderData header)
			{
				// Picks the plural suffix, so a count of 1 gives "1 Shipment" while 0 or 3 give "0
				// Shipments" or "3 Shipments".
				var shippedS = header.ShipmentCount == 1 ? "" : "s";
				var largeShippedS = header.LargeShipmentCount == 1 ? "" : "s";

				// Each branch sets both visibilities, so a cell shows only the content for its
				// item type; an item of any other type leaves the cell as it was.
				cell.DriverFormHeaderViewCellContent.IsVisible = true;
				cell.DriverFormShipmentViewCellContent.IsVisible = false;

				cell.DriverFormHeaderViewCellContent.SiteNameLabel.Text = header.SiteName;
				cell.DriverFormHeaderViewCellContent.ShipmentCountLabel.Text = $"{header.ShipmentCount} Shipment{shippedS}, {header.LargeShipmentCount} Large Shipment{largeShippedS}";
			}
			else if (item is RunnerShipmentHeader shipment)
			{
				cell.DriverFormHeaderViewCellContent.IsVisible = false;
				cell.DriverFormShipmentViewCellContent.IsVisible = true;

				cell.DriverFormShipmentViewCellContent.PartLabel.Text = shipment.productClassName + " - " + shipment.productName;
			}
		}

		private async void HandleTopActionBarRefreshLabelTapped(object sender, EventArgs eventArgs)
		{
			await UpdateShipmentList();
		}

		public void Reset()
		{
			_tryAgainOverlay.Hide();
			_topActionBar.Clear();
		}

		public override async System.Threading.Tasks.Task Show(object data = null)
		{
			// The map lookup only matches when the route was found; for example map "North" and
			// route "A" give "North - A", no map gives "A", and no route gives "Invalid Route".
			var route = References.GetItem<RunnerRouteReference>(r => r._id == App.CurrentRunnerRouteStopMobile.runnerRoute_id);
			var map = References.GetItem<RunnerRouteMapReference>(r => route != null && r._id == route.runnerRouteMap_id);

			_topActionBar.RouteLabel.Text = ((map == null) ? "" : map.name + " - ") + (route?.name ?? "Invalid Route");
			_bottomActionBar.PrimaryActionLabel.Text = "Arrive At " + App.CurrentRunnerRouteStopMobile.siteName;
			_bottomActionBar.SecondaryActionLabel.Text = "(expected arrival " + Formatters.FormatTimeString(App.CurrentRunnerRouteStopMobile.arriveTime, true) + ")";

			await UpdateShipmentList();
		}

		private async System.Threading.Tasks.Task UpdateShipmentList()
		{
			// Clears the list before the request so stale rows are not shown while waiting or
			// after a failure.
			_runnerShipmentsHeaders = new List<RunnerShipmentHeader>();
			_listView.ItemsSource = new List<object>();

			if (!_listView.IsRefreshing)
			{
				App.LoadingOverlay.Show("Fetching Shipments");
			}

			var getFuturePendingRunnerShipmentsResponse = await Api.GetFuturePendingRunnerShipments("load", App.CurrentRunnerRouteStopMobile.runnerRoute_id, App.CurrentRunnerRouteStopMobile._id, false);

			// On failure the list stays empty and the try-again overlay reruns this whole method
			// when used.
			if (!getFuturePendingRunnerShipmentsResponse.ok)
			{
				if (!_listView.IsRefreshing)
				{
					App.LoadingOverlay.Hide();
				}

				_tryAgainOverlay.Show("Failed To Load Shipments", getFuturePendingRunnerShipmentsResponse.message, async () =>
				{
					await UpdateShipmentList();
				});

				return;
			}


			_tryAgainOverlay.Hide();

			_runnerShipmentsHeaders = getFuturePendingRunnerShipmentsResponse.runnerShipmentHeaders;

			// Sorts the response's own list in place.
			_runnerShipmentsHeaders.Sort((a, b) => String.Compare(a.trackingNumber, b.trackingNumber, StringComparison.Ordinal));

			// Copies the list so that matched shipments can be removed from the copy without
			// changing _runnerShipmentsHeaders.
			var filterList = _runnerShipmentsHeaders.ToList();
			var items = new List<object>();

			// Skips stops earlier than the current one; the current stop and each later stop get a
			// header even when they have no shipments.
			foreach (var stop in App.CurrentRunnerRouteStopMobiles)
			{
				if (stop.sortOrder < App.CurrentRunnerRouteStopMobile.sortOrder)
				{
					continue;
				}

				var header = new DriverFormListViewHeaderData { SiteName = stop.siteName };
				items.Add(header);

				// All of the large items.
				var itemsInLine = new List<Tuple<string, object>>();

				for (var i = 0; i < filterList.Count; ++i)
				{
					var shipment = filterList[i];

					if (shipment.futureRunnerRouteStop_id != stop._id)
						continue;

					// Removes the match and steps the index back, so the element that shifts into
					// slot i is not skipped; a shipment is counted for at most one stop, and later
					// stops scan fewer items.
					filterList.RemoveAt(i--);

					// Counts every shipment for the stop but lists only large ones; for example 3
					// shipments with 1 large give "3 Shipments, 1 Large Shipment" and a single
					// row.
					header.ShipmentCount += 1;

					if (!shipment.productIsLarge) continue;

					header.LargeShipmentCount += 1;
					itemsInLine.Add(new Tuple<string, object>(shipment.productClassName + " - " + shipment.productName, shipment));
				}

				// Orders the rows ordinally by the same "class - name" text the cell displays.
				itemsInLine.Sort((a, b) => String.Compare(a.Item1, b.Item1, StringComparison.Ordinal));

				foreach (var pair in itemsInLine)
				{
					items.Add(pair.Item2);
				}
			}

			_listView.ItemsSource = items;

			if (!_listView.IsRefreshing)
			{
				App.LoadingOverlay.Hide();
			}
		}
	}

	/// <summary>
	/// Both contents sit in the same grid cell, and HandleRenderViewCell makes exactly one of them
	/// visible.
	/// </summary>
	public class DriverFormViewCell : ViewCell
	{
		public readonly DriverFormHeaderViewCellContent DriverFormHeaderViewCellContent;
		public readonly DriverFormShipmentViewCellContent DriverFormShipmentViewCellContent;

		public DriverFormViewCell()
		{
			var content = new Grid
			{
				RowSpacing = 0,
				ColumnSpacing = 0,
				BackgroundColor = Color.Transparent,
				ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star),
				RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star)
			};

			content.Children.Add(DriverFormHeaderViewCellContent = new DriverFormHeaderViewCellContent(), 0, 0);
			content.Children.Add(DriverFormShipmentViewCellContent = new DriverFormShipmentViewCellContent(), 0, 0);

			View = content;
		}
	}

	/// <summary>
	/// Header row with the site name in the star column and the counts in the auto-sized column
	/// beside it.
	/// </summary>
	public class DriverFormHeaderViewCellContent : ContentView, IStyleable
	{
		public Label SiteNameLabel;
		public Label ShipmentCountLabel;
		private readonly Separator _separator;

		public DriverFormHeaderViewCellContent()
		{
			SiteNameLabel = new Label { Margin = 10 };
			ShipmentCountLabel = new Label { Margin = 10 };

			_separator = new Separator { Opacity = 0.1 };

			var grid = new Grid
			{
				RowSpacing = 0,
				ColumnSpacing = 1,
				BackgroundColor = Color.Transparent,
				ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Star, GridLength.Auto),
				RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			grid.Children.Add(SiteNameLabel, 0, 0);
			grid.Children.Add(ShipmentCountLabel, 1, 0);

			Content = new StackLayout
			{
				BackgroundColor = Color.Transparent,
				Spacing = 0,
				Children =
				{
					grid,
					_separator
				}
			};

			// Registers with Styles for later theme changes, then applies the current theme right
			// away.
			Styles.RegisterStylable(this);
			RefreshStyles(Styles.CurrentTheme);
		}

		public void RefreshStyles(Styles.Theme theme)
		{
			// The primary-color background sets header rows apart from the transparent shipment
			// rows.
			BackgroundColor = theme.PrimaryColor;
			SiteNameLabel.TextColor = theme.TextColor;
			ShipmentCountLabel.TextColor = theme.TextColor;
			SiteNameLabel.FontSize = Styles.ContentFontSize(typeof(Label));
			ShipmentCountLabel.FontSize = Styles.ContentFontSize(typeof(Label));
			_separator.BackgroundColor = theme.TextColor;
		}
	}

	public class DriverFormShipmentViewCellContent : ContentView, IStyleable
	{
		public Label PartLabel;
		private readonly Separator _separator;

		public DriverFormShipmentViewCellContent()
		{
			PartLabel = new Label { Margin = 10 };

			_separator = new Separator { Opacity = 0.1 };

			var grid = new Grid
			{
				RowSpacing = 0,
				ColumnSpacing = 1,
				BackgroundColor = Color.Transparent,
				ColumnDefinitions = ViewUtils.ColumnDefinitions(GridLength.Auto),
				RowDefinitions = ViewUtils.RowDefinitions(GridLength.Star),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			grid.Children.Add(PartLabel, 0, 0);

			Content = new StackLayout
			{
				BackgroundColor = Color.Transparent,
				Spacing = 0,
				Children =
				{
					grid,
					_separator
				}
			};

			Styles.RegisterStylable(this);
			RefreshStyles(Styles.CurrentTheme);
		}

		public void RefreshStyles(Styles.Theme theme)
		{
			BackgroundColor = Color.Transparent;
			PartLabel.TextColor = theme.TextColor;
			PartLabel.FontSize = Styles.ContentFontSize(typeof(Label));
			_separator.BackgroundColor = theme.TextColor;
		}
	}

	/// <summary>
	/// UpdateShipmentList fills in the counts while it matches shipments to this header's stop.
	/// </summary>
	public class DriverFormListViewHeaderData
	{
		public string SiteName = "";
		public long ShipmentCount;
		public long LargeShipmentCount;
	}
}
