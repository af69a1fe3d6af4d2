/*
 * Tracks whether the product toggle differs from a saved baseline. SetOriginalState sets both the
 * toggle and the baseline, and RejectChanges restores the toggle.
 */
using System.Windows.Controls;

namespace telreRix.Views
{
    public partial class GeneralSettingsPage : UserControl
    {
        /// <summary>
        /// An indeterminate (null) toggle reads as false.
        /// </summary>
        public bool ProductEnabled { get => ProductEnabledToggle.IsChecked ?? false; set => ProductEnabledToggle.IsChecked = value; }

        private bool m_originalProductEnabled = true;

        public GeneralSettingsPage()
        {
            InitializeComponent();
        }

        public void SetOriginalState(bool productEnabled)
        {
            ProductEnabled = productEnabled;
            AcceptChanges();
        }

        /// <summary>
        /// True once the toggle no longer equals the last accepted value.
        /// </summary>
        public bool HasChanges => ProductEnabled != m_originalProductEnabled;

        public void AcceptChanges()
        {
            m_originalProductEnabled = ProductEnabled;
        }

        public void RejectChanges()
        {
            ProductEnabled = m_originalProductEnabled;
        }
    }
}
