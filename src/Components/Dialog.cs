/*
 * An overlay that dims the screen and shows a title, the subclass's content and up to two buttons.
 * One dialog shows at a time (CurrentDialog); Show returns a task that completes with the Result when
 * a button is tapped or the dialog is cancelled.
 */
using System.Threading.Tasks;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    public abstract class Dialog : ContentView, IStyleable
    {
        /// <summary>
        /// What the task from Show yields. Both negative and canceled results convert to false, so
        /// check IsCanceled to tell them apart.
        /// </summary>
        public class Result
        {
            public bool IsPositive;
            public bool IsCanceled;
            /// <summary>
            /// Filled from GetValue when the dialog closes, for every kind of result.
            /// </summary>
            public object Value;

            public static implicit operator bool(Result result) => result.IsPositive;
        }

        /// <summary>
        /// The dialog now open, or null; Show and Return keep at most one dialog in this role.
        /// </summary>
        public static Dialog CurrentDialog { get; private set; }

        /// <summary>
        /// Null while the dialog is closed; Show sets it, and Return takes it and clears it.
        /// </summary>
        TaskCompletionSource<Result> _taskCompletionSource;

        protected readonly Label TitleLabel;
        protected readonly ContentView ContentView;
        protected readonly ContentView RootContentView;
        protected readonly ContentView NegativeLabelContainer;
        protected readonly ContentView PositiveLabelContainer;
        protected readonly Label NegativeLabel;
        protected readonly Label PositiveLabel;

        /// <summary>
        /// The subclass's content goes inside the dialog, under the title.
        /// </summary>
        public new View Content
        {
            get => ContentView.Content;
            set => ContentView.Content = value;
        }

        /// <summary>
        /// Builds a padded box holding the title, the content area and a right-aligned row of two
        /// tappable labels; tapping a label returns a negative or positive result.
        /// </summary>
        protected Dialog()
        {
            TitleLabel = new Label { FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 0, 0, 10) };
            ContentView = new ContentView { Margin = new Thickness(0, 0, 0, 10) };
            NegativeLabel = new Label { FontAttributes = FontAttributes.Bold };
            PositiveLabel = new Label { FontAttributes = FontAttributes.Bold };
            NegativeLabelContainer = new ContentView { Padding = 10, Content = NegativeLabel };
            PositiveLabelContainer = new ContentView { Padding = 10, Content = PositiveLabel };
            NegativeLabelContainer.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ReturnNegativeResult) });
            PositiveLabelContainer.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ReturnPositiveResult) });

            RootContentView = new ContentView
            {
                Padding = 20,
                Margin = 20,
                VerticalOptions = LayoutOptions.Center,
                Content = new StackLayout
                {
                    Spacing = 0,
                    Children =
                    {
                        TitleLabel,
                        ContentView,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.End,
                            Children = { NegativeLabelContainer, PositiveLabelContainer },
                        },
                    },
                },
            };

            // Uses base.Content because the Content property above hides it and would put the root
            // inside the inner content area.
            base.Content = RootContentView;
            // Half-transparent black covers the whole view and dims what lies behind the box.
            BackgroundColor = new Color(0, 0, 0, 0.5);
            this.AbsoluteFill<Dialog>();
            IsVisible = false;
        }

        /// <summary>
        /// Does nothing when no dialog is open.
        /// </summary>
        public static void CancelCurrentDialog()
        {
            CurrentDialog?.Return(new Result { IsCanceled = true });
        }

        public Task<Result> Show(string title, string negative, string positive)
        {
            // Another open dialog is closed first, and its task completes as canceled.
            if (CurrentDialog != null && CurrentDialog != this)
                CancelCurrentDialog();

            // Showing this dialog again while it is open completes the earlier caller's task as
            // canceled, without running the close hooks, and the dialog stays visible.
            _taskCompletionSource?.TrySetResult(new Result { IsCanceled = true });
            _taskCompletionSource = new TaskCompletionSource<Result>();
            CurrentDialog = this;

            TitleLabel.Text = title;
            // Empty or null text hides that part; e.g. Show(title, null, "OK") shows a single
            // button.
            TitleLabel.IsVisible = !string.IsNullOrEmpty(title);
            NegativeLabel.Text = negative;
            NegativeLabelContainer.IsVisible = !string.IsNullOrEmpty(negative);
            PositiveLabel.Text = positive;
            PositiveLabelContainer.IsVisible = !string.IsNullOrEmpty(positive);
            IsVisible = true;

            return _taskCompletionSource.Task;
        }

        public void ReturnPositiveResult()
        {
            Return(new Result { IsPositive = true });
        }

        public void ReturnNegativeResult()
        {
            Return(new Result());
        }

        /// <summary>
        /// Closes the dialog before completing its task, so that a caller may show it again at once.
        /// </summary>
        void Return(Result result)
        {
            // Stale calls, such as a tap after the dialog closed, are ignored.
            if (CurrentDialog != this)
                return;

            // Subclass hooks run in this order: the hook for the result kind, Closing, GetValue,
            // then hiding and Closed; the task is completed last.
            if (result.IsCanceled)
                ReturningCanceledResult();
            else if (!result.IsPositive)
                ReturningNegativeResult();

            Closing();
            // Value is read after Closing, so that hook can finish any pending input first.
            result.Value = GetValue();
            IsVisible = false;
            CurrentDialog = null;
            Closed();

            // Cleared before completing: a continuation that runs inline and calls Show again sets
            // a new source, which a later clear would wipe out.
            var taskCompletionSource = _taskCompletionSource;
            _taskCompletionSource = null;
            taskCompletionSource?.TrySetResult(result);
        }

        protected virtual void Closed()
        {
        }

        protected virtual void Closing()
        {
        }

        protected virtual void ReturningNegativeResult()
        {
        }

        protected virtual void ReturningCanceledResult()
        {
        }

        /// <summary>
        /// Subclasses return what the caller needs in Result.Value; the base returns nothing.
        /// </summary>
        protected virtual object GetValue()
        {
            return null;
        }

        /// <summary>
        /// Subclasses override this, call it first and register themselves with Styles.
        /// </summary>
        public virtual void RefreshStyles(Styles.Theme theme)
        {
            RootContentView.BackgroundColor = theme.BackgroundColor;
            NegativeLabelContainer.BackgroundColor = Color.Transparent;
            PositiveLabelContainer.BackgroundColor = Color.Transparent;
            TitleLabel.TextColor = theme.TextColor;
            NegativeLabel.TextColor = theme.PrimaryColor;
            PositiveLabel.TextColor = theme.PrimaryColor;
            TitleLabel.FontSize = Styles.HeaderFontSize(typeof(Label));
            NegativeLabel.FontSize = Styles.ButtonFontSize(typeof(Label));
            PositiveLabel.FontSize = Styles.ButtonFontSize(typeof(Label));
        }
    }
}
