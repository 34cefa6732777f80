/*
 * Builds a collapsible in-app console. It has a text entry whose submitted line is split on single
 * spaces into a command name and arguments. The name is looked up in a name-to-action table and
 * run, and output goes to a capped scrolling list. Commands are registered through AddCommand. The
 * constructor pre-registers clear, del, get, list and set, which manage a string-to-string
 * variable store that other code reads through GetVar. List changes, entry parsing and icon
 * toggles are posted to the main thread, and the side buttons keep their state in their own label
 * text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace EvsaLio.Components {
  public class Console : ContentView {
    /// <summary>
    /// Command table keyed by exact, case-sensitive name; AddCommand overwrites an existing entry
    /// of the same name.
    /// </summary>
    private Dictionary<string, Action<List<string>>>    _commands;
    /// <summary>
    /// Backs the list view directly, so adding or removing here updates the rows; Log keeps it at
    /// 101 items at most.
    /// </summary>
    private ObservableCollection<ConsoleListViewItem>   _items;
    /// <summary>
    /// Variable store for the built-in commands; keys and values are single space-free tokens
    /// because input is split on spaces.
    /// </summary>
    private Dictionary<string, string>                  _varDictionary;

    private Entry             _commandEntry;
    private ListView          _listView;
    private IconButton        _clearButton;
    private IconButton        _scrollLockButton;
    private IconButton        _toggleButton;
    
    public Console() {
      _commands         = new Dictionary<string, Action<List<string>>>();
      _items            = new ObservableCollection<ConsoleListViewItem>();
      _varDictionary    = new Dictionary<string, string>();

      _commandEntry = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Url };
      // Submitting the entry parses the text and runs the command. Only single spaces separate
      // tokens, so "set a  b" yields the arguments a, an empty string and b, and set rejects it
      // for having three.
      _commandEntry.Completed += (sender, e) => {
        Device.BeginInvokeOnMainThread(() => {
          var args = new List<string>((_commandEntry.Text ?? "").Trim().Split(' '));
          // Split returns at least one element, so empty input reaches ExecuteCommand with the
          // name "" and logs "Invalid command ''.".
          if (args.Count == 0) return;

          // Extract the command/method
          var methodName = args[0];

          // Extract the parameters
          var parameters = args.Count > 1 ? args.GetRange(1, args.Count - 1) : new List<string>();

          // Execute the command
          ExecuteCommand(methodName, parameters);
          // Cleared after the command runs so the entry is ready for the next line.
          _commandEntry.Text = "";
        });
      };

      _listView = new ListView(ListViewCachingStrategy.RecycleElement) {
        Margin              = new Thickness(0), 
        HasUnevenRows       = true, 
        ItemsSource         = _items,
        SeparatorVisibility = SeparatorVisibility.None, 
        ItemTemplate        = new DataTemplate(() => new ConsoleViewCell())
      };
      
      // Clearing the selection keeps a tapped row from staying highlighted.
      _listView.ItemSelected += (sender, e) => {
        _listView.SelectedItem = null;
      };

      // The initial icons are state: the expand icon on the toggle button matches the starting
      // height of 45, and the locked icon on the scroll button means auto-scroll starts on.
      _toggleButton     = new IconButton { Label = { Text = "\uF151",      TextColor = Color.Black, FontSize = 25 } };
      _scrollLockButton = new IconButton { Label = { Text = "\uF023",      TextColor = Color.Black, FontSize = 25 } };
      _clearButton      = new IconButton { Label = { Text = "\uF12D",      TextColor = Color.Black, FontSize = 25 } };

      _toggleButton.GestureRecognizers.Add(new TapGestureRecognizer {
        Command = new Command(() => { Device.BeginInvokeOnMainThread(ToggleHeight); })
      });
      
      _scrollLockButton.GestureRecognizers.Add(new TapGestureRecognizer {
        Command = new Command(() => { 
          Device.BeginInvokeOnMainThread(() => {
            string lockedIcon = "\uF023";
            string unlockedIcon = "\uF13E";
            Label label = _scrollLockButton.Label;
            // The label text is the only scroll-lock state; Log compares against the same locked
            // string to decide whether to scroll.
            bool isLocked = label.Text == lockedIcon;
            label.Text = isLocked ? unlockedIcon : lockedIcon;
          });
        }) 
      });
      
      _clearButton.GestureRecognizers.Add(new TapGestureRecognizer {
        Command = new Command(() => { 
          Device.BeginInvokeOnMainThread(() => {
            // Clears only the displayed lines; the variable store is cleared by the clear command
            // instead.
            _items.Clear();
          });
        })
      });

      // The actions stack
      var actionStackLayout = new StackLayout {
        Spacing                 = 0,
        VerticalOptions         = LayoutOptions.FillAndExpand,
        Children                = { _toggleButton, _scrollLockButton, _clearButton }
      };
      
      // Column 0 takes the remaining width for the entry and log, while columns 1 and 2 size to
      // the separator and the button stack.
      var grid                = new Grid {
        ColumnSpacing           = 0,
        HorizontalOptions       = LayoutOptions.FillAndExpand,
        VerticalOptions         = LayoutOptions.FillAndExpand,
        ColumnDefinitions       = ViewUtils.ColumnDefinitions(GridLength.Star, GridLength.Auto, GridLength.Auto)
      };
      
      grid.Children.Add(new StackLayout {
        Spacing                 = 0,
        Orientation             = StackOrientation.Vertical,
        Children                = { _commandEntry, new Separator { BackgroundColor = Color.Black }, _listView }
      }, 0, 0);
      grid.Children.Add(new Separator { IsVertical = true, BackgroundColor = Color.Black }, 1, 0);
      grid.Children.Add(actionStackLayout, 2, 0);

      // Starts collapsed at 45; ToggleHeight switches between 45 and 200.
      HeightRequest             = 45;
      HorizontalOptions         = LayoutOptions.FillAndExpand;
      BackgroundColor           = Color.White;
      
      Content                   = new StackLayout {
        Spacing                 = 0,
        Orientation             = StackOrientation.Vertical,
        Children                = { new Separator(), grid }
      };
      
      // Built-ins are registered before any outside call to AddCommand can happen, so callers can
      // replace them by name.
      AddCommand("clear", args => {
        _varDictionary.Clear();
        Log("Variables cleared");
      });
      
      // Removal is silent: neither a removed nor a missing key is logged.
      AddCommand("del", args => {
        if (args.Count != 1) {
          Log("Command 'del' command requires a key.");
          return;
        }
        if (_varDictionary.ContainsKey(args[0]))
          _varDictionary.Remove(args[0]);
      });
      
      AddCommand("get", args => {
        if (args.Count != 1) {
          Log("Command 'get' command requires a key.");
          return;
        }
        if (_varDictionary.ContainsKey(args[0])) {
          Log($"{args[0]} = {_varDictionary[args[0]]}");
          return;
        }
        Log($"Variable '{args[0]}' does not exist.");
      });
      
      AddCommand("list", args => {
        var items = new List<string>();
        foreach (var item in _varDictionary)
          items.Add($"{item.Key} = {item.Value}");
        // With no variables the joined string is empty and an empty line is logged.
        Log(string.Join("\n", items.ToArray()));
      });
      
      AddCommand("set", args => {
        if (args.Count != 2) {
          Log("Command 'set' command requires a key and value.");
          return;
        }
        // The indexer adds or overwrites, so setting an existing key replaces its value.
        _varDictionary[args[0]] = args[1];
        Log($"Set {args[0]} to {args[1]}");
      });
    }

    /// <summary>
    /// Returns null for a missing key instead of throwing.
    /// </summary>
    public string GetVar(string key) {
      if (!_varDictionary.ContainsKey(key)) return null;
      return _varDictionary[key];
    }

    /// <summary>
    /// Formats only when arguments are given, so braces inside an interpolated message passed
    /// without arguments are logged as they are.
    /// </summary>
    public void Log(string message, params object[] args) {
      Device.BeginInvokeOnMainThread(() => {
        // Drops the oldest line once the count passes 100: at 101 lines one is removed and one
        // added, so the list holds at most 101.
        if (_items.Count > 100) _items.RemoveAt(0);
        var item = new ConsoleListViewItem(args != null && args.Length > 0 ? string.Format(message, args) : message);
        _items.Add(item);
        // Auto-scrolls to the new line only while the scroll button shows the locked icon.
        if (_scrollLockButton.Label.Text == "\uF023")
          _listView.ScrollTo(item, ScrollToPosition.End, false);
      });
    }

    /// <summary>
    /// Takes any value and logs its ToString text, without format handling.
    /// </summary>
    public void Log(object message) {
      Device.BeginInvokeOnMainThread(() => {
        if (_items.Count > 100) _items.RemoveAt(0);
        var item = new ConsoleListViewItem(message.ToString());
        _items.Add(item);
        if (_scrollLockButton.Label.Text == "\uF023")
          _listView.ScrollTo(item, ScrollToPosition.End, false);
      });
    }

    public void AddCommand(string name, Action<List<string>> action) {
      // Null or empty names are ignored, so blank input can never match a command.
      if (string.IsNullOrEmpty(name)) return;
      _commands[name] = action;
    }

    private void ExecuteCommand(string name, List<string> args) {
      if (!_commands.ContainsKey(name)) {
        Log($"Invalid command '{name}'.");
        return;
      }
      // Runs on the main thread because the caller is posted there; Log calls made by the action
      // are queued again.
      _commands[name].Invoke(args);
    }

    /// <summary>
    /// Same parsing and dispatch as the Completed handler set up in the constructor.
    /// </summary>
    private void OnCompleted(object sender, EventArgs e) {
      Device.BeginInvokeOnMainThread(() => {
        // extract the command/method and arguments
        var args = new List<string>((_commandEntry.Text ?? "").Trim().Split(' '));
        if (args.Count == 0) return;

        // extract the command/method
        var methodName = args[0];

        // extract the parameters
        var parameters = args.Count > 1 ? args.GetRange(1, args.Count - 1) : new List<string>();

        // Execute the command
        ExecuteCommand(methodName, parameters);
        _commandEntry.Text = "";
      });
    }

    private void onItemSelected(object sender, SelectedItemChangedEventArgs e) {
      _listView.SelectedItem = null;
    }

    private void ToggleAction() {
      Device.BeginInvokeOnMainThread(ToggleHeight);
    }

    /// <summary>
    /// The current icon decides the direction: the expand icon means collapsed, so height goes to
    /// 200 and the icon becomes the collapse icon; otherwise height returns to 45.
    /// </summary>
    private void ToggleHeight() {
      string expandIcon = "\uF151";
      string collapseIcon = "\uF150";
      Label label = _toggleButton.Label;
      bool isCollapsed = label.Text == expandIcon;
      HeightRequest = isCollapsed ? 200.0 : 45.0;
      label.Text = isCollapsed ? collapseIcon : expandIcon;
    }

    /// <summary>
    /// Same toggle as the scroll button's tap command.
    /// </summary>
    private void ScrollLockAction() {
      Device.BeginInvokeOnMainThread(() => {
        string lockedIcon = "\uF023";
        string unlockedIcon = "\uF13E";
        Label label = _scrollLockButton.Label;
        bool isLocked = label.Text == lockedIcon;
        label.Text = isLocked ? unlockedIcon : lockedIcon;
      });
    }

    private void ClearAction() => Device.BeginInvokeOnMainThread(() => { _items.Clear(); });

    /// <summary>
    /// Same behavior as the registered clear command: it clears variables, not log lines.
    /// </summary>
    private void ClearAction(List<string> args) {
      _varDictionary.Clear();
      Log("Variables cleared");
    }

    private void DelAction(List<string> args) {
      if (args.Count != 1) {
        Log("Command 'del' command requires a key.");
      } else {
        if (!_varDictionary.ContainsKey(args[0])) return;
        _varDictionary.Remove(args[0]);
      }
    }

    private void GetAction(List<string> args) {
      if (args.Count != 1) {
        Log("Command 'get' command requires a key.");
      } else if (_varDictionary.ContainsKey(args[0])) {
        Log($"{args[0]} = {_varDictionary[args[0]]}");
      } else {
        Log($"Variable '{args[0]}' does not exist.");
      }
    }

    private void ListAction(List<string> args) {
      var stringList = new List<string>();
      foreach (var varDictionary in _varDictionary)
        stringList.Add($"{varDictionary.Key} = {varDictionary.Value}");
      Log(string.Join("\n", stringList.ToArray()));
    }

    private void SetAction(List<string> args) {
      if (args.Count != 2) {
        Log("Command 'set' command requires a key and value.");
      } else {
        _varDictionary[args[0]] = args[1];
        Log($"Set {args[0]} to {args[1]}");
      }
    }
    
    /// <summary>
    /// Text is a plain field, so the cell copies it when its binding context changes rather than
    /// through a data binding.
    /// </summary>
    class ConsoleListViewItem {
      public string Text;

      public ConsoleListViewItem(string value) {
        Text = value;
      }
    }

    private class ConsoleViewCell : ViewCell {
      private Label _label;

      public ConsoleViewCell() {
        _label = new Label {
          FontSize          = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
          TextColor         = Color.Black,
          HorizontalOptions = LayoutOptions.FillAndExpand
        };

        // Content
        var stackLayout     = new StackLayout {
          Padding           = 0,
          Spacing           = 0,
          Orientation       = StackOrientation.Vertical, 
        };
        stackLayout.Children.Add(new ContentView {
          Margin            = new Thickness(5, 5, 5, 5),
          Content           = _label
        });
        stackLayout.Children.Add(new Separator());
        
        View                = stackLayout;
      }

      protected override void OnBindingContextChanged() {
        base.OnBindingContextChanged();
        // With RecycleElement caching, cells are reused, so the text is reset on each context
        // change; a context that is not an item shows an empty label.
        _label.Text = (BindingContext as ConsoleListViewItem)?.Text ?? "";
      }
    }
  }
}
