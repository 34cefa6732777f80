/*
 * Pairs a header view with two alternative value views, a read-only placeholder label and an
 * editable control of type T, and can place all three into Grid cells or a plain view collection.
 * Every constructor funnels into one of two Init overloads. Init builds the placeholder label,
 * applies the standard label font size, adds the views to any given parent and registers the field
 * for theme updates. Callers then use SetMode to choose which value view is visible, the Update
 * methods to push data in, and Reset to clear it.
 */
using System.Collections.Generic;
using EvsaLio.Interfaces;
using Xamarin.Forms;

namespace EvsaLio.Components
{
    /// <summary>
    /// T is constrained to View so the editable control can be added to layouts and hidden like the
    /// other parts; the methods below act on it only when it matches certain concrete types.
    /// </summary>
    public class Field<T> : IStyleable where T : View
    {
        public View HeaderComponent;
        /// <summary>
        /// Null when the constructor received null placeholder text; every member that touches it
        /// checks for that first.
        /// </summary>
        public PlaceholderLabel ViewableComponent;
        /// <summary>
        /// May be null, the default argument, in which case nothing is added for it and visibility
        /// changes skip it.
        /// </summary>
        public T EditableComponent;

        /// <summary>
        /// The two nulls select the collection Init overload with no parents, so the views are
        /// created and sized but not attached anywhere.
        /// </summary>
        public Field(View headerComponent, string viewablePlaceholderText, T editableComponent = null)
        {
            Init(null, null, headerComponent, viewablePlaceholderText, editableComponent);
        }

        /// <summary>
        /// Builds the header from the text through ViewUtils.LeftLabel and otherwise behaves like
        /// the view-based constructor above.
        /// </summary>
        public Field(string labelText, string viewablePlaceholderText, T editableComponent = null)
        {
            Init(null, null, ViewUtils.LeftLabel(labelText), viewablePlaceholderText, editableComponent);
        }

        /// <summary>
        /// The viewable and editable components share the cell given by viewableEditablePoint,
        /// while the header gets its own cell.
        /// </summary>
        public Field(Grid parent, Point headerPoint, Point viewableEditablePoint, View headerComponent, string viewablePlaceholderText, T editableComponent = null)
        {
            Init(parent, headerPoint, viewableEditablePoint, headerComponent, viewablePlaceholderText, editableComponent);
        }

        public Field(Grid parent, Point headerPoint, Point viewableEditablePoint, string labelText, string viewablePlaceholderText, T editableComponent = null)
        {
            Init(parent, headerPoint, viewableEditablePoint, ViewUtils.LeftLabel(labelText), viewablePlaceholderText, editableComponent);
        }
        
        /// <summary>
        /// The same collection receives the header, viewable and editable views, in that order.
        /// </summary>
        public Field(ICollection<View> parent, View headerComponent, string viewablePlaceholderText, T editableComponent = null)
        {
            Init(parent, parent, headerComponent, viewablePlaceholderText, editableComponent);
        }
        
        public Field(ICollection<View> parent, string labelText, string viewablePlaceholderText, T editableComponent = null)
        {
            Init(parent, parent, ViewUtils.LeftLabel(labelText), viewablePlaceholderText, editableComponent);
        }

        public Field(ICollection<View> labelParent, ICollection<View> viewableEditableParent, View headerComponent, string viewablePlaceholderText, T editableComponent)
        {
            Init(labelParent, viewableEditableParent, headerComponent, viewablePlaceholderText, editableComponent);
        }

        public Field(ICollection<View> labelParent, ICollection<View> viewableEditableParent, string labelText, string viewablePlaceholderText, T editableComponent)
        {
            Init(labelParent, viewableEditableParent, ViewUtils.LeftLabel(labelText), viewablePlaceholderText, editableComponent);
        }

        private void Init(Grid parent, Point labelPoint, Point viewableEditablePoint, View headerComponent, string viewablePlaceholderText, T editableComponent)
        {
            double fontSize = ViewUtils.StandardLabelFontSize();

            HeaderComponent = headerComponent;
            ViewableComponent = viewablePlaceholderText == null ? null : ViewUtils.RightLabel(viewablePlaceholderText);
            EditableComponent = editableComponent;

            // Only a header that is itself a Label gets the font size; a composite header view is
            // left as built.
            if (HeaderComponent is Label headerComponentLabel ) headerComponentLabel.FontSize = fontSize;
            if (ViewableComponent != null) ViewableComponent.FontSize = fontSize;

            // Grid.Children.Add(view, left, top) takes the column then the row, so X picks the
            // column and Y the row; the double coordinates are truncated, so 1.9 becomes cell 1.
            parent?.Children.Add(HeaderComponent, (int)labelPoint.X, (int)labelPoint.Y);
            if (parent != null && ViewableComponent != null) parent.Children.Add(ViewableComponent, (int)viewableEditablePoint.X, (int)viewableEditablePoint.Y);
            // The editable view goes into the same cell as the viewable one, on top of it; SetMode
            // decides which of the two is visible.
            if (parent != null && EditableComponent != null) parent.Children.Add(EditableComponent, (int)viewableEditablePoint.X, (int)viewableEditablePoint.Y);

            // Registration comes after all three components are assigned, so the field is
            // registered fully built.
            Styles.RegisterStylable(this);
        }

        private void Init(ICollection<View> labelParent, ICollection<View> viewableEditableParent, View headerComponent, string viewablePlaceholderText, T editableComponent)
        {
            double fontSize = ViewUtils.StandardLabelFontSize();

            HeaderComponent = headerComponent;
            ViewableComponent = viewablePlaceholderText == null ? null : ViewUtils.RightLabel(viewablePlaceholderText);
            EditableComponent = editableComponent;

            if (HeaderComponent is Label headerComponentLabel ) headerComponentLabel.FontSize = fontSize;
            if (ViewableComponent != null) ViewableComponent.FontSize = fontSize;

            // A null labelParent adds nothing; unlike the Grid overload, the header and the value
            // views may go to different collections.
            labelParent?.Add(HeaderComponent);
            if (viewableEditableParent != null && ViewableComponent != null) viewableEditableParent.Add(ViewableComponent);
            if (viewableEditableParent != null && EditableComponent != null) viewableEditableParent.Add(EditableComponent);

            Styles.RegisterStylable(this);
        }

        /// <summary>
        /// Chooses the reset by the runtime type of EditableComponent; any type not listed, Label
        /// among them, is only logged as an error and keeps its content.
        /// </summary>
        public void Reset()
        {
            if (ViewableComponent != null) ViewableComponent.Text = "";

            if (EditableComponent is Entry entry) entry.Text = "";
            else if (EditableComponent is Switch switchButton) switchButton.IsToggled = false;
            else if (EditableComponent is Picker picker)
            {
                // The picker is left with no options and no selection, so Items must be filled
                // again before it can be used.
                picker.Items.Clear();
                picker.SelectedIndex = -1;
            }
            else if (EditableComponent is StackLayout stackLayout) stackLayout.Children.Clear();
            else Utils.Log(Utils.LogLevel.Error, "Field.Reset not implemented for " + typeof(T));
        }

        /// <summary>
        /// Walks HeaderComponent through ViewUtils.EachView and writes the text into each Label the
        /// callback receives, so a bare Label header and a layout holding one are both handled; the
        /// callback returns true only when it changed a Label.
        /// </summary>
        public void UpdateHeader(string text)
        {
            ViewUtils.EachView(HeaderComponent, (view) =>
            {
                if (!(view is Label)) return false;
                ((Label)view).Text = text;
                return true;
            });
        }

        /// <summary>
        /// Dispatches on the runtime type of EditableComponent; any other type, or a null
        /// component, falls to the default branch and is only logged.
        /// </summary>
        public void UpdateEditable(string value)
        {
            var component = EditableComponent;
            switch (component)
            {
                case Entry entry:
                    entry.Text = value;
                    break;
                case Label label:
                    label.Text = value;
                    break;
                case AutoHeightEditor autoHeightEditor:
                    autoHeightEditor.Text = value;
                    break;
                default:
                    Utils.Log(Utils.LogLevel.Error, "Field.UpdateEditable(string) not implemented for " + typeof(T));
                    break;
            }
        }

        /// <summary>
        /// Only CheckBox and Switch editors accept a toggle state; everything else, including a
        /// null component, is logged as an error.
        /// </summary>
        public void UpdateEditable(bool value)
        {
            var component = EditableComponent;
            switch (component)
            {
                case CheckBox checkBox:
                    checkBox.IsToggled = value;
                    break;
                case Switch switchButton:
                    switchButton.IsToggled = value;
                    break;
                default:
                    Utils.Log(Utils.LogLevel.Error, "Field.UpdateEditable(bool) not implemented for " + typeof(T));
                    break;
            }
        }

        /// <summary>
        /// A null value sets the text to null; any other object is shown through its ToString.
        /// </summary>
        public void UpdateViewable(object value)
        {
            if (ViewableComponent != null) ViewableComponent.Text = value?.ToString();
        }

        /// <summary>
        /// SetMode(true) shows the header and viewable label and hides the editor, SetMode(false)
        /// shows the header and editor, and SetMode(x, false) hides all three and returns early.
        /// HeaderComponent is used without a null check, so a header must have been supplied.
        /// </summary>
        public void SetMode(bool isViewMode, bool isEnabled = true)
        {
            if (!isEnabled) HeaderComponent.IsVisible = false;
            if (!isEnabled && ViewableComponent != null) ViewableComponent.IsVisible = false;
            if (!isEnabled && EditableComponent != null) EditableComponent.IsVisible = false;

            if (!isEnabled) return;

            HeaderComponent.IsVisible = true;
            if (ViewableComponent != null) ViewableComponent.IsVisible = isViewMode;
            if (EditableComponent != null) EditableComponent.IsVisible = !isViewMode;
        }
        
        /// <summary>
        /// Only parts that are Labels are restyled, and when this runs it replaces the font size
        /// Init took from StandardLabelFontSize with Styles.ContentFontSize.
        /// </summary>
        public void RefreshStyles(Styles.Theme theme)
        {
            if (HeaderComponent is Label header)
            {
                header.TextColor = theme.TextColor;
                header.FontSize = Styles.ContentFontSize(typeof(Label));
            }

            if (ViewableComponent is Label viewable)
            {
                viewable.TextColor = theme.TextColor;
                viewable.FontSize = Styles.ContentFontSize(typeof(Label));
            }

            if (EditableComponent is Label editable)
            {
                editable.TextColor = theme.TextColor;
                editable.FontSize = Styles.ContentFontSize(typeof(Label));
            }
        }
    }
}
