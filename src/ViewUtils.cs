/*
 * Static helpers for building and inspecting Xamarin.Forms screens. Fluent extension setters
 * change layout or font on a view and hand back the same object, returning it untouched when it is
 * not the expected view type. Factories build grid column and row definitions, labels and buttons.
 * A depth-first walk visits a visual tree. PopulatePicker refills a picker and then uses
 * SetPickerItem to restore the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EvsaLio.Components;
using Xamarin.Forms;

namespace EvsaLio
{
	public static class ViewUtils
	{
		public static T AbsoluteFill<T>(this T view)
		{
			var element = view as View;

			if (element == null)
				return view;

			// Proportional bounds (0, 0, 1, 1) combined with the All flag make the view cover its
			// whole AbsoluteLayout parent.
			AbsoluteLayout.SetLayoutBounds(element,
				new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(element,
				AbsoluteLayoutFlags.All);

			return view;
		}
		public static ColumnDefinitionCollection ColumnDefinitions(int count, GridLength length)
		{
			return ColumnDefinitions(Utils.Repeat(count, () => length).ToArray());
		}
		/// <summary>
		/// Each length becomes one column, in argument order; an empty array yields an empty
		/// collection.
		/// </summary>
		public static ColumnDefinitionCollection ColumnDefinitions(params GridLength[] lengths)
		{
			var columnDefinitionCollection = new ColumnDefinitionCollection();
			foreach (var gridLength in lengths)
				columnDefinitionCollection.Add(new ColumnDefinition() { Width = gridLength });

			return columnDefinitionCollection;
		}
		public static void EachView(VisualElement rootView, Action<VisualElement> callback)
		{
			// The wrapper always returns false, so the walk never stops early and reaches every
			// element it can descend into.
			EachView(rootView, v =>
			{
				callback(v);
				return false;
			});
		}
		/// <summary>
		/// Iterative pre-order walk. A callback returning true ends the whole walk at once.
		/// Children are pushed into a Stack built from the list, so the last child pops first. For
		/// a Grid with children A, B, C, C and its subtree are visited before B.
		/// </summary>
		public static void EachView(VisualElement rootView, Func<VisualElement, bool> callback)
		{
			var stack = new Stack<Stack<VisualElement>>();
			stack.Push(new Stack<VisualElement>(new List<VisualElement>
			{
				rootView
			}));

			while(stack.Count > 0)
			{
				var top = stack.Peek();
				if (top.Count == 0)
				{
					stack.Pop();
					continue;
				}

				var element = top.Pop();
				if (callback(element))
					return;

				IList<VisualElement> children = null;
				// Only these container types are descended into; any other element is treated as a
				// leaf.
				if (element is ContentPage contentPage)
					children = new List<VisualElement> { contentPage.Content };
				else if (element is ContentView contentView)
					children = new List<VisualElement> { contentView.Content };
				else if (element is ScrollView scrollView)
					children = new List<VisualElement> { scrollView.Content };
				else if (element is TrackedListView trackedListView)
				{
					// If reading cells throws, the error is logged and the cells gathered so far
					// are still pushed. Cells without a View are skipped.
					try
					{
						children = new List<VisualElement>();
						foreach (var viewCell in trackedListView.ViewCells)
						{
							var cellView = viewCell.View;
							if (cellView != null)
								children.Add(cellView);
						}
					}
					catch (Exception e) { Utils.Log(e.Message); }
				}
				else if (element is StackLayout stackLayout)
					children = stackLayout.Children.Cast<VisualElement>().ToList();
				else if (element is AbsoluteLayout absoluteLayout)
					children = absoluteLayout.Children.Cast<VisualElement>().ToList();
				else if (element is RelativeLayout relativeLayout)
					children = relativeLayout.Children.Cast<VisualElement>().ToList();
				else if (element is Grid grid)
					children = grid.Children.Cast<VisualElement>().ToList();

				if (children != null)
					stack.Push(new Stack<VisualElement>(children));
			}
		}
		/// <summary>
		/// Unlike FillAndExpand this is not an extension method. It fills both axes without
		/// claiming extra space.
		/// </summary>
		public static T Fill<T>(T view)
		{
			View element = view as View;
			if (element == null)
				return view;

			element.HorizontalOptions = LayoutOptions.Fill;
			element.VerticalOptions = LayoutOptions.Fill;

			return view;
		}
		public static T FillAndExpand<T>(this T view)
		{
			View element = view as View;
			if (element == null)
				return view;

			element.HorizontalOptions = LayoutOptions.FillAndExpand;
			element.VerticalOptions = LayoutOptions.FillAndExpand;

			return view;
		}
		/// <summary>
		/// On Android the font is addressed by asset file and family, so "Foo" becomes
		/// "Foo.ttf#Foo"; other platforms use the bare name.
		/// </summary>
		public static string GetCustomFont(string fontName)
		{
			switch(Device.RuntimePlatform)
			{
				case Device.Android:
					return $"{fontName}.ttf#{fontName}";

				case Device.iOS:
					return fontName;

				default:
					return fontName;
			}
		}
		public static string GetPickerItem(Picker picker)
		{
			// Returns null when nothing is selected (index -1).
			return picker.SelectedIndex != -1 ? picker.Items[picker.SelectedIndex] : null;
		}
		/// <summary>
		/// Places the views left to right in row index, with view i in column i; no row or column
		/// definitions are added.
		/// </summary>
		public static Grid GridAddRow(this Grid grid, int index, params View[] views)
		{
			for (int i = 0; i < views.Length; i++)
				grid.Children.Add(views[i], i, index);
			return grid;
		}
		public static Label LeftLabel(string text)
		{
			return new Label()
			{
				Text = text,
				TextColor = Color.Black,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				LineBreakMode = LineBreakMode.TailTruncation,
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Start
			};
		}
		public static PlaceholderLabel RightLabel(string placeholderText, string text = "")
		{
			return new PlaceholderLabel()
			{
				Text = text,
				PlaceholderText = placeholderText,
				TextColor = Color.Black,
				PlaceholderTextColor = Color.Gray,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				LineBreakMode = LineBreakMode.TailTruncation,
				FontAttributes = FontAttributes.None,
				HorizontalTextAlignment = TextAlignment.Start
			};
		}
		/// <summary>
		/// Fire-and-forget. Each pass turns to 360 degrees over length milliseconds, then snaps
		/// back to 0 so the next pass turns again. Without a token the condition evaluates to true
		/// forever; cancellation is checked only between full turns.
		/// </summary>
		public static async void RotateForever(this VisualElement element, uint length = 250, Easing easing = null, CancellationToken? cancellationToken = null)
		{
			if (easing == null)
				easing = Easing.Linear;

			while (!cancellationToken?.IsCancellationRequested ?? true)
			{
				await element.RotateTo(360.0, length, easing);
				await element.RotateTo(0, 0);
			}
		}
		public static RowDefinitionCollection RowDefinitions(int count, GridLength length)
		{
			return RowDefinitions(Utils.Repeat(count, () => length).ToArray());
		}
		public static RowDefinitionCollection RowDefinitions(params GridLength[] lengths)
		{
			var rowDefinitionCollection = new RowDefinitionCollection();
			foreach (var gridLength in lengths)
				rowDefinitionCollection.Add(new RowDefinition() { Height = gridLength });

			return rowDefinitionCollection;
		}
		/// <summary>
		/// Selects the first item the comparer accepts and returns its index. When none match it
		/// returns -1 and leaves the selection unchanged.
		/// </summary>
		public static int SetPickerItem(Picker picker, Func<string, bool> comparer)
		{
			for (int i = 0; i < picker.Items.Count; i++)
			{
				if (comparer(picker.Items[i]))
				{
					picker.SelectedIndex = i;
					return i;
				}
			}

			return -1;
		}
		public static PaddingButton StandardButton(string text)
		{
			return new PaddingButton()
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End,

				Label =
					new Label()
					{
						Text = text,
						HorizontalOptions = LayoutOptions.Center,
						VerticalOptions = LayoutOptions.Center
					}
			};
		}
		public static double StandardLabelFontSize()
		{
			return Device.GetNamedSize(NamedSize.Small, typeof(Label));
		}
		public static Thickness StandardFormPadding()
		{
			var padding = new Thickness(10);

			// Arguments are the iOS, Android and WinPhone values in that order: iOS gets 20 top
			// and bottom, the others 10 all round.
			return Device.OnPlatform(
				new Thickness(10, 20, 10, 20),
				padding,
				new Thickness(10));
		}

		public static void Tapped(View view, Action<object, EventArgs> handler)
		{
			// The handler receives the view as sender and null event args; a null handler makes
			// the tap do nothing.
			view.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => handler?.Invoke(view, null)) });
		}

		public static T LabelSetCustomFont<T>(this T view, string fontName)
		{
			Label label = view as Label;
			if (label == null)
				return view;
			// Same Android file#family format as GetCustomFont; WinPhone gets an empty family.
			label.FontFamily = Device.OnPlatform(
			  iOS: $"{fontName}",
			  Android: $"{fontName}.ttf#{fontName}",
			  WinPhone: "");

			return view;
		}

		public static void PopulatePicker(Picker picker, IEnumerable<string> items, string selectedItem, bool useFirstIfSelectedIsNull = true, bool addNullIdItem = true)
		{
			List<string> orderedItems = items.ToList();

			// The empty entry stands for no selection and is added at most once. Sorting keeps it
			// first, since the empty string orders before any non-empty one.
			if (addNullIdItem && !orderedItems.Contains(""))
			{
				orderedItems.Insert(0, "");
			}

			// Order alphabetically.
			orderedItems.Sort((a, b) => a.CompareTo(b));

			picker.Items.Clear();

			foreach (var item in orderedItems)
			{
				picker.Items.Add(item);
			}

			// With no items, no selection is made.
			if (0 == orderedItems.Count) return;

			if (selectedItem == null && useFirstIfSelectedIsNull)
			{
				picker.SelectedIndex = 0;
				return;
			}

			if (selectedItem != null)
			{
				// A selectedItem missing from the list leaves the selection as it is.
				SetPickerItem(picker, otherItem => selectedItem == otherItem);
			}
		}
	}
}
