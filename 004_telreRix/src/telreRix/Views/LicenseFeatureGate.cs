/*
 * Wraps a view or control in a Grid that, while locked, stops mouse and key input aimed at certain
 * controls and shows a purchase notice instead. When the content is a ToggleButton, a transparent
 * icon button of the same size and placement is added over it and the content is dimmed. Any other
 * content is walked through its logical tree, and each ToggleButton that is not a CheckBox and
 * sits in a Panel is replaced by its own child gate that shares the notice action. SetAllowed
 * stores the lock state and rebuilds the child gates. WrapPage also rebuilds them after every
 * layout pass, so toggles added later get wrapped too.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using lordaLin.Resources;

namespace telreRix.Views
{
    /// <summary>
    /// Provides a keyed or associated purchase button while a view is locked by the current license.
    /// </summary>
    internal sealed class LicenseFeatureGate : Grid
    {
        /// <summary>
        /// The wrapped element, always the first child of this Grid.
        /// </summary>
        private readonly UIElement m_content;
        /// <summary>
        /// Set only when the content is a ToggleButton. Its presence switches the gate into overlay
        /// mode: SetAllowed dims the content, and RefreshChildGates does nothing.
        /// </summary>
        private readonly Button? m_key;
        /// <summary>
        /// Opacity saved when the gate locks so that unlocking restores it.
        /// </summary>
        private double m_contentOpacity;
        private readonly Action m_showNotice;
        private readonly string? m_feature;
        /// <summary>
        /// Starts true so that the constructor's SetAllowed(false) is seen as an allowed-to-locked
        /// change and saves the opacity.
        /// </summary>
        private bool m_allowed = true;
        private readonly List<LicenseFeatureGate> m_childGates = new List<LicenseFeatureGate>();

        public LicenseFeatureGate(UIElement content, string? feature, Action? showNotice = null)
        {
            m_content = content;
            m_feature = feature;
            Children.Add(content);
            // The default action shows a message box naming the feature, or a general purchase
            // text when feature is null. Child gates get this same action.
            m_showNotice = showNotice ?? delegate
            {
                MessageBox.Show(
                    feature == null
                        ? Strings.LicenseCommonPurchase
                        : string.Format(Strings.LicenseFeaturePurchase, feature),
                    Strings.LicenseRegistrationTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            };

            // The key copies the toggle's size, margin and alignment and is added after it, so it
            // renders above the toggle in the same cell.
            if (content is ToggleButton toggle)
            {
                m_key = new Button
                {
                    Content = "\uE72E",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Width = toggle.Width,
                    Height = toggle.Height,
                    Margin = toggle.Margin,
                    HorizontalAlignment = toggle.HorizontalAlignment,
                    VerticalAlignment = toggle.VerticalAlignment,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    ToolTip = feature == null
                        ? Strings.LicenseCommonPurchase
                        : string.Format(Strings.LicenseFeaturePurchase, feature)
                };
                // Screen readers get the same text as the tooltip.
                AutomationProperties.SetName(m_key, m_key.ToolTip.ToString());
                m_key.Click += (sender, args) => m_showNotice();
                Children.Add(m_key);
            }
            else
            {
                wrapActions(content, feature);
            }

            // Every gate starts locked, and callers unlock it with SetAllowed(true).
            SetAllowed(false);
            // Preview events tunnel down before the target control sees them, so setting Handled
            // here keeps the click from reaching the control.
            this.PreviewMouseDown += (sender, args) =>
            {
                if (BlockInteraction(args.OriginalSource as DependencyObject))
                {
                    args.Handled = true;
                }
            };
            this.PreviewKeyDown += (sender, args) =>
            {
                // Tab and Escape always pass through, so focus can still move while the content is
                // locked.
                if (args.Key != Key.Tab && args.Key != Key.Escape && BlockInteraction(args.OriginalSource as DependencyObject))
                {
                    args.Handled = true;
                }
            };
        }

        /// <summary>
        /// Determines whether interaction should be blocked for the clicked element.
        /// </summary>
        internal bool BlockInteraction(DependencyObject? source)
        {
            // Scroll controls must stay active so locked views can still be
            // inspected.
            if (m_allowed)
            {
                return false;
            }
            // Walks up from the event source to this gate, using the visual parent for Visuals and
            // the logical parent otherwise. A ScrollBar anywhere on the path lets the input
            // through.
            for (DependencyObject? parent = source; parent != null && parent != this; parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent))
            {
                if (parent is ScrollBar)
                {
                    return false;
                }
            }

            for (DependencyObject? parent = source; parent != null && parent != this; parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent))
            {
                // The walk continues past elements that are not on this list, such as a TextBox,
                // until it reaches a locked ancestor or this gate.
                bool isLockedControl = parent == m_key
                    || (parent is ToggleButton && !(parent is CheckBox))
                    || parent is ComboBox
                    || (parent is Button registrationButton
                        && (registrationButton.Name == "MfaUserRegisterButton"
                            || registrationButton.Name == "MfaUserDeleteButton"));
                if (!isLockedControl)
                {
                    continue;
                }
                // The nearest locked ancestor shows the notice once and consumes the input.
                m_showNotice();
                return true;
            }
            return false;
        }

        private void wrapActions(DependencyObject root, string? feature)
        {
            // Scroll bars and existing gates are not searched; gates look after their own subtree.
            if (root is ScrollBar || root is LicenseFeatureGate)
            {
                return;
            }
            // Snapshot the children because this method replaces toggle buttons
            // with gates; modifying the live collection would skip siblings.
            var children = new List<DependencyObject>();
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject dependency)
                {
                    children.Add(dependency);
                }
            }
            foreach (DependencyObject child in children)
            {
                // A toggle wrapped by an earlier scan is already a gate, so it is kept and given
                // this gate's state rather than wrapped again.
                if (child is LicenseFeatureGate nestedGate)
                {
                    m_childGates.Add(nestedGate);
                    nestedGate.SetAllowed(m_allowed);
                }
                else if (child is ToggleButton toggle && !(toggle is CheckBox) && toggle.Parent is Panel)
                {
                    LicenseFeatureGate gate = wrapControl(toggle, feature, m_showNotice);
                    gate.SetAllowed(m_allowed);
                    m_childGates.Add(gate);
                }
                else
                {
                    wrapActions(child, feature);
                }
            }
        }

        internal void RefreshChildGates()
        {
            if (m_key != null)
            {
                return;
            }
            // The list is rebuilt from the current tree, so gates whose controls have left the
            // tree drop out.
            m_childGates.Clear();
            wrapActions(m_content, m_feature);
        }

        public void SetAllowed(bool allowed)
        {
            if (m_key != null)
            {
                LicenseFeatureState.SetIsLocked(m_content, !allowed);
                // The opacity is saved only on a real change. Example: content at 1.0 becomes 0.45
                // when locked, and a second lock does not overwrite the saved 1.0.
                if (m_allowed && !allowed)
                {
                    m_contentOpacity = m_content.Opacity;
                    // SetCurrentValue changes the value without removing bindings or style setters
                    // on Opacity.
                    m_content.SetCurrentValue(OpacityProperty, 0.45);
                }
                else if (!m_allowed && allowed)
                {
                    m_content.SetCurrentValue(OpacityProperty, m_contentOpacity);
                }
                m_key.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;
            }
            m_allowed = allowed;
            // Passes the new state on to nested gates.
            RefreshChildGates();
        }

        public static LicenseFeatureGate WrapPage(UserControl page, string feature)
        {
            // The content is detached first because an element can have only one logical parent.
            var content = (UIElement)page.Content;
            page.Content = null;
            var gate = new LicenseFeatureGate(content, feature);
            page.Content = gate;
            // LayoutUpdated fires after every layout pass, so toggles created after wrapping are
            // gated on the next pass.
            gate.LayoutUpdated += (sender, args) => gate.RefreshChildGates();
            return gate;
        }

        public static LicenseFeatureGate WrapControl(FrameworkElement control, string feature)
        {
            return wrapControl(control, feature, null);
        }

        private static LicenseFeatureGate wrapControl(FrameworkElement control, string feature, Action? showNotice)
        {
            // The control must sit directly in a Panel. Keeping its index lets the gate take the
            // control's place in the child order.
            var parent = (Panel)control.Parent;
            int index = parent.Children.IndexOf(control);
            parent.Children.Remove(control);
            var gate = new LicenseFeatureGate(control, feature, showNotice);
            // Grid placement is copied so the gate fills the control's cell.
            Grid.SetColumn(gate, Grid.GetColumn(control));
            Grid.SetRow(gate, Grid.GetRow(control));
            Grid.SetColumnSpan(gate, Grid.GetColumnSpan(control));
            Grid.SetRowSpan(gate, Grid.GetRowSpan(control));
            parent.Children.Insert(index, gate);
            return gate;
        }
    }
}
