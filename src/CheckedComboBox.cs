using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

// The default style lives in this assembly's Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace SL.UI.Form
{
    /// <summary>
    /// Multi-select drop-down built on ItemsControl. The template must supply a ListBox named
    /// "ItemsPresenter" for selection to work. Ticked items are joined with SeparatorChar into
    /// SelectedValue, and their display text is joined into ContentPresenter. The pop-up is placed
    /// in screen pixels and converted back to local units.
    /// </summary>
    [TemplatePart(Name = ElementContentPresenterBorderName, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "ContentPresenter", Type = typeof(ContentPresenter))]
    [TemplatePart(Name = "DropDownToggle", Type = typeof(ToggleButton))]
    [TemplatePart(Name = "Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "ScrollViewer", Type = typeof(ScrollViewer))]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Normal")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "MouseOver")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Disabled")]
    [TemplateVisualState(GroupName = "FocusStates", Name = "Unfocused")]
    [TemplateVisualState(GroupName = "FocusStates", Name = "Focused")]
    [TemplateVisualState(GroupName = "FocusStates", Name = "FocusedDropDown")]
    [TemplateVisualState(GroupName = "ValidationStates", Name = "Valid")]
    [TemplateVisualState(GroupName = "ValidationStates", Name = "InvalidFocused")]
    [TemplateVisualState(GroupName = "ValidationStates", Name = "InvalidUnfocused")]
    /// <summary>
    /// 多选下拉选项框
    /// </summary>
    public class CheckedComboBox : ItemsControl
    {
        const string ElementContentPresenterBorderName = "ContentPresenterBorder";
        const string ElementContentPresenterName = "ContentPresenter";
        const string ElementDropDownToggleName = "DropDownToggle";
        const string ElementPopupName = "Popup";
        const string ElementItemsPresenterName = "ItemsPresenter";
        private ContentPresenter ElementContentPresenter;
        private FrameworkElement ElementContentPresenterBorder;
        private ListBox ElementItemsPresenter;
        private FrameworkElement ElementPopupChild;
        private ToggleButton ElementDropDownToggle;
        private Canvas ElementOutsidePopup;
        private Popup ElementPopup;
        private Canvas ElementPopupChildCanvas;

        private bool _isMouseOverMain;
        private bool _isMouseOverPopup;
        private KeyEventHandler _keyDownHandler;

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
            "IsDropDownOpen",
            typeof(bool),
            typeof(CheckedComboBox),
            new PropertyMetadata(OnIsDropDownOpenChanged));

        public double MaxDropDownHeight
        {
            get { return (double)GetValue(MaxDropDownHeightProperty); }
            set { SetValue(MaxDropDownHeightProperty, value); }
        }
        public static readonly DependencyProperty MaxDropDownHeightProperty = DependencyProperty.Register(
            "MaxDropDownHeight",
            typeof(double),
            typeof(CheckedComboBox),
            new PropertyMetadata(double.PositiveInfinity, OnMaxDropDownHeightChanged));

        public object SelectedValue
        {
            get { return GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register("SelectedValue", typeof(object), typeof(CheckedComboBox), new PropertyMetadata(null, OnSelectedValuePropertyChanged));

        public string SelectedValuePath
        {
            get { return (string)GetValue(SelectedValuePathProperty); }
            set { SetValue(SelectedValuePathProperty, value); }
        }
        public static readonly DependencyProperty SelectedValuePathProperty = DependencyProperty.Register(
            "SelectedValuePath",
            typeof(string),
            typeof(CheckedComboBox),
            new PropertyMetadata(string.Empty, OnSelectedValuePathPropertyChanged));

        public string SeparatorChar
        {
            get { return (string)GetValue(SeparatorCharProperty); }
            set { SetValue(SeparatorCharProperty, value); }
        }
        public static readonly DependencyProperty SeparatorCharProperty = DependencyProperty.Register(
            "SeparatorChar",
            typeof(string),
            typeof(CheckedComboBox),
            new PropertyMetadata(",", OnSeparatorCharPropertyChanged));

        public SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }
        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(
            "SelectionMode",
            typeof(SelectionMode),
            typeof(CheckedComboBox),
            new PropertyMetadata(SelectionMode.Multiple, OnSelectionModePropertyChanged));

        public event EventHandler DropDownClosed;
        public event EventHandler DropDownOpened;
        public event SelectionChangedEventHandler SelectionChanged;

        private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckedComboBox ctl = (CheckedComboBox)d;
            ctl.OnIsDropDownOpenChanged((bool)e.NewValue);
        }

        private static void OnMaxDropDownHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckedComboBox ctl = (CheckedComboBox)d;
            ctl.OnMaxDropDownHeightChanged((double)e.NewValue);
        }

        private static void OnSelectedValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckedComboBox ctl = d as CheckedComboBox;
            if (e.NewValue != null && !e.NewValue.Equals(e.OldValue))
            {
                ctl.OnSelectedValueChanged(e.NewValue);
            }
        }

        private static void OnSelectedValuePathPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnSeparatorCharPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnSelectionModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckedComboBox ctl = d as CheckedComboBox;
            if (ctl != null && ctl.ElementItemsPresenter != null)
            {
                ctl.ElementItemsPresenter.SelectionMode = (SelectionMode)e.NewValue;
            }
        }

        public CheckedComboBox()
        {
            DefaultStyleKey = typeof(CheckedComboBox);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Every template starts closed. The change callback runs only if the value was true,
            // and then raises DropDownClosed.
            IsDropDownOpen = false;
            ElementDropDownToggle = GetTemplateChild(ElementDropDownToggleName) as ToggleButton;
            ElementPopup = GetTemplateChild(ElementPopupName) as Popup;
            ElementContentPresenterBorder = GetTemplateChild(ElementContentPresenterBorderName) as FrameworkElement;
            ElementContentPresenter = GetTemplateChild(ElementContentPresenterName) as ContentPresenter;
            ElementItemsPresenter = GetTemplateChild(ElementItemsPresenterName) as ListBox;
            if (ElementItemsPresenter != null)
            {
                ElementItemsPresenter.SelectionChanged += new SelectionChangedEventHandler(ElementItemsPresenter_SelectionChanged);
                // Runs only when the list part exists, because the selection handler and
                // SetContentPresenter both depend on it.
                OnSelectedValueChanged(SelectedValue);
            }
            if (ElementDropDownToggle != null)
            {
                ElementDropDownToggle.IsTabStop = false;
                ElementDropDownToggle.Click += new RoutedEventHandler(ElementDropDownToggle_Click);
            }
            if (ElementPopup != null)
            {
                ElementPopupChild = ElementPopup.Child as FrameworkElement;
                ElementOutsidePopup = new Canvas();
            }
            else
            {
                ElementPopupChild = null;
                ElementOutsidePopup = null;
            }
            if (ElementOutsidePopup != null)
            {
                // A transparent brush, unlike a null background, makes the full-window canvas
                // hit-testable, so clicks outside the list reach the close handler.
                ElementOutsidePopup.Background = new SolidColorBrush(Colors.Transparent);
                ElementOutsidePopup.MouseLeftButtonDown += new MouseButtonEventHandler(ElementOutsidePopup_MouseLeftButtonDown);
            }
            // One handler is shared by the box and the pop-up content, so keys pressed inside the
            // list reach the same OnKeyDown as keys on the box.
            var KeyDownHandler = new KeyEventHandler((sender, e) =>
            {
                OnKeyDown(e);
            });
            // The box's handlers from an earlier template are removed first, so applying a
            // template again doesn't run them twice.
            if (_keyDownHandler != null)
            {
                KeyDown -= _keyDownHandler;
            }
            _keyDownHandler = KeyDownHandler;
            KeyDown += KeyDownHandler;
            // The box's own resize reuses the pop-up size handler, so the list is re-placed
            // whenever either one changes size.
            SizeChanged -= new SizeChangedEventHandler(ElementPopupChild_SizeChanged);
            SizeChanged += new SizeChangedEventHandler(ElementPopupChild_SizeChanged);
            if (ElementPopupChild != null)
            {
                ElementPopupChild.KeyDown += KeyDownHandler;
                ElementPopupChild.MouseEnter += new MouseEventHandler(ElementPopupChild_MouseEnter);
                ElementPopupChild.MouseLeave += new MouseEventHandler(ElementPopupChild_MouseLeave);
                ElementPopupChild.SizeChanged += new SizeChangedEventHandler(ElementPopupChild_SizeChanged);
                ElementPopupChildCanvas = new Canvas();
            }
            else
            {
                ElementPopupChildCanvas = null;
            }
            if (ElementPopupChildCanvas != null && ElementOutsidePopup != null)
            {
                // The template's pop-up content is moved into a canvas. The outside canvas is
                // added first so it sits behind the list and takes only clicks that miss it.
                ElementPopup.Child = ElementPopupChildCanvas;

                ElementPopupChildCanvas.Children.Add(ElementOutsidePopup);
                ElementPopupChildCanvas.Children.Add(ElementPopupChild);
            }

            ChangeVisualState(false);
        }

        private void OnSelectedValueChanged(object selectedValue)
        {
            if (ElementItemsPresenter == null)
            {
                return;
            }
            // An item is ticked when the value SetContentPresenter writes for it is one of the
            // parts. A null value counts as empty.
            string[] values = string.Format("{0}", selectedValue).Split(new string[] { SeparatorChar }, StringSplitOptions.None);
            List<object> ticked = ElementItemsPresenter.Items.Cast<object>().Where(item => values.Contains(GetItemText(item, SelectedValuePath))).ToList();
            if (ElementItemsPresenter.SelectionMode == SelectionMode.Single)
            {
                // The ListBox refuses changes to SelectedItems in Single mode.
                ElementItemsPresenter.SelectedItem = ticked.FirstOrDefault();
                return;
            }
            // Only items whose state differs are changed. Each change re-enters here through
            // SetContentPresenter with the ticked items' joined value, which asks for no change.
            foreach (var item in ElementItemsPresenter.Items)
            {
                if (ticked.Contains(item) && !ElementItemsPresenter.SelectedItems.Contains(item))
                {
                    ElementItemsPresenter.SelectedItems.Add(item);
                }
                else if (!ticked.Contains(item) && ElementItemsPresenter.SelectedItems.Contains(item))
                {
                    ElementItemsPresenter.SelectedItems.Remove(item);
                }
            }
        }

        private void OnMaxDropDownHeightChanged(double newValue)
        {
            ArrangePopup();
            ChangeVisualState();
        }

        // Compute the position of the Popup
        private void ArrangePopup()
        {
            if (ElementPopup != null && ElementPopupChild != null &&
                ElementContentPresenterBorder != null && ElementOutsidePopup != null)
            {

                // Determine the area on the screen available for the Popup: the window that
                // holds the control. Without one there is no surface to place the list on.
                var content = Window.GetWindow(this);
                if (content == null)
                {
                    return;
                }
                double windowWidth = content.ActualWidth;
                double windowHeight = content.ActualHeight;
                double popupChildWidth = ElementPopupChild.ActualWidth;
                double popupChildHeight = ElementPopupChild.ActualHeight;
                // The host can report zero size before its first layout. Placement waits for a
                // later size change.
                if (windowHeight == 0 || windowWidth == 0)
                {
                    return;
                }

                GeneralTransform gt = null;
                try
                {
                    // Transforms to the host window, giving the box's position on it. This throws
                    // while the element is out of the window's visual tree, and the catch closes
                    // the list rather than placing it wrongly.
                    gt = ElementContentPresenterBorder.TransformToVisual(content);
                }
                catch
                {
                    // "Resizing window" can lead to failed calls to TransformToVisual
                    IsDropDownOpen = false;
                }
                if (gt == null)
                {
                    return;
                }

                Point offset = new Point(0, 0);
                Point pointX = new Point(1, 0);
                Point pointY = new Point(0, 1);

                // Transform maps a point relative to the Popup (starting at 0,0) 
                // To a distance from the upper left corner of the screen
                // Calculate the distance to the upper left corner of the CheckedComboBox button
                Point baseOffset = gt.Transform(offset);
                Point offsetX = gt.Transform(pointX);
                Point offsetY = gt.Transform(pointY);

                double dx = baseOffset.X;
                double dy = baseOffset.Y;

                // double's based on screen resolution, zoom, orientation, and ClientBounds (real vs virtual)
                double pixelHorizMultiplier = Math.Abs(offsetX.X - baseOffset.X);
                double pixelVertMultiplier = Math.Abs(offsetY.Y - baseOffset.Y);

                // Uses this control's size, not the border's, as the box size.
                double contentPresenterHeight = (this.ActualHeight * pixelVertMultiplier);
                double contentPresenterWidth = (this.ActualWidth * pixelHorizMultiplier);

                // A collapsed or unmeasured box is not placed, which also keeps the divisions
                // below off zero multipliers.
                if (contentPresenterHeight == 0 || contentPresenterWidth == 0)
                {
                    return;
                }

                // Adjust the size/index of the popupChild
                popupChildWidth *= pixelHorizMultiplier;
                popupChildHeight *= pixelVertMultiplier;
                double maxHeight = this.MaxDropDownHeight;
                if (double.IsInfinity(maxHeight) || double.IsNaN(maxHeight))
                {
                    // With no usable MaxDropDownHeight, the list gets 3/5 of the height left
                    // beside the box. In a 800-pixel window with a 25-pixel box, that is 775 * 3 /
                    // 5 = 465.
                    maxHeight = (windowHeight - contentPresenterHeight) * 3 / 5; // Default behavior 
                }
                // The list is no wider than the window and no narrower than the box.
                popupChildWidth = Math.Min(popupChildWidth, windowWidth);
                popupChildHeight = Math.Min(popupChildHeight, maxHeight);
                popupChildWidth = Math.Max(contentPresenterWidth, popupChildWidth);

                // Determine the horizontal offset to position the dropdown horizontally
                // inside of the upper left corner of the combobox and account for flow

                // Set the default horizontal offset with no adjustments
                double horizontalDropDownAdjustment = 0;

                // Adjust the offset for drop down based on flowdirection

                // Case 1: The combobox has a default left to right flowdirection.
                // Check if the dropdown fits on the screen horizontally given its current  
                // position and its width.     
                if (this.FlowDirection == System.Windows.FlowDirection.LeftToRight)
                {
                    // Check if the dropdown fits on the screen by determining the distance between  
                    // The right hand side of the screen and the ComboBox portion of the CheckedComboBox.

                    // If the distance between the items and the right side of the list is smaller than the width of the popup
                    // The dropdown will be displayed off the right side of the screen. Adjust its horizontal offset
                    // to the left so it fits on the screen.
                    if (windowWidth < dx + popupChildWidth)
                    {
                        // Determine a new offset
                        horizontalDropDownAdjustment = windowWidth - (popupChildWidth + dx);
                    }
                }
                else
                {
                    // Case 2: The combobox has been flipped to use a right to left flowdirection.
                    // Check if the dropdown fits on on the screen when flipped right to left.   
                    if (0 > dx - popupChildWidth)
                    {
                        // If the width of the popup is wider than the distance between the start of the items and 
                        // the left hand side of the screen, the pop up will be rendered off the left hand
                        // side of the screen. Adjust the offset to the right.
                        horizontalDropDownAdjustment = dx - popupChildWidth;
                    }
                }

                // Set the default values for vertical offset: just below the control
                bool displayDropDownBelowControl = true;
                // Default position: the top of the list meets the bottom of the box.
                double vertDropDownAdjustment = dy + contentPresenterHeight;

                // Determine if the popup can fit vertically on the screen with its current dimensions
                // Check if the ComboBox abuts the bottom of the screen.
                if (windowHeight < vertDropDownAdjustment + popupChildHeight)
                {
                    // If the combobox abuts the bottom of the screen, set
                    // displayDropDownBelowControl to false and readjust the position of
                    // the dropdown to be the size of the popup above the combobox
                    displayDropDownBelowControl = false;
                    // The list is flipped to end at the top of the box.
                    vertDropDownAdjustment = dy - popupChildHeight;

                    if (vertDropDownAdjustment < 0)
                    {
                        // Default to displaying the drop down below the control when there is not enough space to display it
                        // above it.
                        if (dy < (windowHeight - contentPresenterHeight) / 2)
                        {
                            displayDropDownBelowControl = true;
                            vertDropDownAdjustment = dy + contentPresenterHeight;
                        }
                        else
                        {
                            displayDropDownBelowControl = false;
                            vertDropDownAdjustment = dy - popupChildHeight;
                        }
                    }
                }

                // If the combobox hangs off the bottom of the screen, adjust how much height is available to the dropdown
                if (popupChildHeight != 0)
                {
                    if (displayDropDownBelowControl)
                    {
                        maxHeight = Math.Min(windowHeight - vertDropDownAdjustment, maxHeight);
                    }
                    else
                    {
                        maxHeight = Math.Min(dy, maxHeight);
                    }
                }

                // Set the position of the Popup

                // Set the popup to the position of the combobox
                ElementPopup.HorizontalOffset = 0;
                ElementPopup.VerticalOffset = 0;

                // Set the bounding box of the Popup so light dismiss works too, needs the inverse visual brush transformation also
                ElementOutsidePopup.Width = windowWidth / pixelHorizMultiplier;
                ElementOutsidePopup.Height = windowHeight / pixelVertMultiplier;

                // This fixes the window popup situation.
                Matrix matrix = Matrix.Identity;
                // Moves the catch-all canvas back by the box's screen offset, so it starts at the
                // host's top-left corner rather than at the box.
                matrix.OffsetX -= baseOffset.X / pixelHorizMultiplier;
                matrix.OffsetY -= baseOffset.Y / pixelVertMultiplier;
                MatrixTransform mt = new MatrixTransform();
                mt.Matrix = matrix;
                ElementOutsidePopup.RenderTransform = mt;

                // This fixes the quirks mode situation 
                double widthMin = contentPresenterWidth / pixelHorizMultiplier;
                ElementPopupChild.MinWidth = widthMin;
                ElementPopupChild.MaxWidth = Math.Max(widthMin, windowWidth / pixelHorizMultiplier);
                ElementPopupChild.MinHeight = contentPresenterHeight / pixelVertMultiplier;
                // Clamped at zero because the room above can be negative when the box sits partly
                // off the top.
                ElementPopupChild.MaxHeight = Math.Max(0, maxHeight / pixelVertMultiplier);
                // Since we don't know the exact ListBox size, we'll get back to this in layout calls
                ElementPopupChild.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                ElementPopupChild.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                // Set the position of the dropdown to get the fun to start
                Canvas.SetLeft(ElementPopupChild, horizontalDropDownAdjustment / pixelHorizMultiplier);
                Canvas.SetTop(ElementPopupChild, (vertDropDownAdjustment - dy) / pixelVertMultiplier);
            }
        }

        private void OnIsDropDownOpenChanged(bool isDropDownOpen)
        {
            if (isDropDownOpen)
            {
                if (ElementPopup != null)
                {
                    // On open the pop-up shows before the toggle is checked. On close the toggle
                    // is unchecked before the pop-up hides. Each path then raises its event.
                    ElementPopup.IsOpen = true;
                }
                if (ElementDropDownToggle != null)
                {
                    ElementDropDownToggle.IsChecked = true;
                }
                OnDropDownOpened(EventArgs.Empty);
            }
            else
            {
                if (ElementDropDownToggle != null)
                {
                    ElementDropDownToggle.IsChecked = false;
                }
                if (ElementPopup != null)
                {
                    ElementPopup.IsOpen = false;
                }
                OnDropDownClosed(EventArgs.Empty);
            }

            // Common visual state
            ChangeVisualState();
        }

        protected virtual void OnDropDownOpened(EventArgs e)
        {
            if (DropDownOpened != null)
            {
                DropDownOpened(this, e);
            }
        }

        protected virtual void OnDropDownClosed(EventArgs e)
        {
            if (DropDownClosed != null)
            {
                DropDownClosed(this, e);
            }
        }

        private void SetContentPresenter()
        {
            if (ElementContentPresenter != null)
            {
                ElementContentPresenter.Content = null;
            }
            string valuePath = this.SelectedValuePath;
            string displayMemberPath = this.DisplayMemberPath;
            string selectedValue = string.Empty;
            string selectedText = string.Empty;
            foreach (var item in ElementItemsPresenter.SelectedItems)
            {
                // Each value is prefixed with the separator, so items A and B build ",A,B".
                selectedValue = string.Format("{0}{1}{2}", selectedValue, SeparatorChar, GetItemText(item, valuePath));
                selectedText = string.Format("{0}{1}{2}", selectedText, SeparatorChar, GetItemText(item, displayMemberPath));
            }
            // The leading separator is removed whole, so ",A,B" becomes "A,B". With nothing
            // ticked, both results are empty strings.
            SelectedValue = selectedValue.Length > 0 ? selectedValue.Remove(0, SeparatorChar.Length) : selectedValue;
            ElementContentPresenter.Content = selectedText.Length > 0 ? selectedText.Remove(0, SeparatorChar.Length) : selectedText;
        }

        private static string GetItemText(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // Without a path, the item itself is formatted with its ToString.
                return string.Format("{0}", item);
            }
            // A throwaway ContentControl evaluates the path against the item. Its Content is read
            // straight after SetBinding and cleared, which detaches the binding.
            var binding = new Binding(path)
            {
                Source = item
            };
            ContentControl content = new ContentControl();
            content.SetBinding(ContentControl.ContentProperty, binding);
            string text = string.Format("{0}", content.Content);
            content.ClearValue(ContentControl.ContentProperty);
            return text;
        }

        private void ElementItemsPresenter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The text is rebuilt only on a real change. SelectionChanged is still forwarded every
            // time, with this control as sender.
            if (e.AddedItems.Count > 0 || e.RemovedItems.Count > 0)
                SetContentPresenter();
            if (SelectionChanged != null)
            {
                SelectionChanged(this, e);
            }
        }

        private void ElementDropDownToggle_Click(object sender, RoutedEventArgs e)
        {
            if (base.IsEnabled)
            {
                base.Focus();
                // The toggle has already flipped IsChecked by the time Click fires, so the open
                // state mirrors it. A null, indeterminate state means closed.
                IsDropDownOpen = ElementDropDownToggle.IsChecked ?? false;
            }
        }

        private void ElementOutsidePopup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Close the popup when the user taps outside the combobox
            IsDropDownOpen = false;
        }

        private void ElementPopupChild_MouseEnter(object sender, MouseEventArgs e)
        {
            // The pop-up lies outside the box's bounds, so hovering over it is tracked separately
            // to keep the MouseOver state.
            _isMouseOverPopup = true;
            ChangeVisualState();
        }

        private void ElementPopupChild_MouseLeave(object sender, MouseEventArgs e)
        {
            _isMouseOverPopup = false;
            ChangeVisualState();
        }

        private void ElementPopupChild_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ArrangePopup();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            _isMouseOverMain = true;
            ChangeVisualState();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _isMouseOverMain = false;
            ChangeVisualState();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Opens only when no child, such as the toggle button, has already handled the press.
            // This stops a toggle click from reopening a list it just closed.
            if (!e.Handled)
            {
                e.Handled = true;
                base.Focus();
                // Marking the press handled keeps it from bubbling further. It also opens the list
                // even if it was already open, which leaves the state unchanged.
                IsDropDownOpen = true;
            }
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            ChangeVisualState();
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            OnSelectedValueChanged(SelectedValue);
        }

        internal void ChangeVisualState()
        {
            ChangeVisualState(true);
        }

        private void ChangeVisualState(bool useTransitions)
        {
            if (!IsEnabled)
            {
                VisualStateManager.GoToState(this, "Disabled", useTransitions);
            }
            else if (IsMouseOver)
            {
                VisualStateManager.GoToState(this, "MouseOver", useTransitions);
            }
            else
            {
                VisualStateManager.GoToState(this, "Normal", useTransitions);
            }

            // The focus group follows keyboard focus within the control, its pop-up list
            // included. FocusedDropDown applies only while the list is open.
            if (!IsKeyboardFocusWithin)
            {
                VisualStateManager.GoToState(this, "Unfocused", useTransitions);
            }
            else if (IsDropDownOpen)
            {
                VisualStateManager.GoToState(this, "FocusedDropDown", useTransitions);
            }
            else
            {
                VisualStateManager.GoToState(this, "Focused", useTransitions);
            }
        }

        internal bool IsMouseOver
        {
            get
            {
                // True while the pointer is over either the box or its pop-up list.
                return _isMouseOverMain || _isMouseOverPopup;
            }
        }
    }
}
