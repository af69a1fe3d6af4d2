/*
 * Holds the product settings page: auto-update and self-protection toggles and a tray run mode
 * combo, compared against a baseline set by SetOriginalState for HasChanges, AcceptChanges and
 * RejectChanges. On a standalone product the Disabled tray item is hidden and Disabled maps to
 * LogonUser when read and when written. Calling SetStandaloneProduct before SetOriginalState keeps
 * the baseline consistent; in the other order a Disabled baseline reports a change once the combo
 * falls back to LogonUser.
 */
using lordaLin.Ipc;
using System.Windows.Controls;
using System.Windows;

namespace telreRix.Views;

/// <summary>
/// ProductSettingsPage.xaml에 대한 상호 작용 논리
/// </summary>
public partial class ProductSettingsPage : UserControl
{
    private bool m_originalAutoUpdateEnabled;
    private bool m_isStandaloneProduct;

    /// <summary>
    /// Defaults used until SetOriginalState supplies real values.
    /// </summary>
    private bool m_originalSelfProtectionEnabled = true;
    private TrayRunMode m_originalTrayRunMode = TrayRunMode.LogonUser;

    public bool AutoUpdateEnabled
    {
        get => AutoUpdateToggle.IsChecked == true;
        set => AutoUpdateToggle.IsChecked = value;
    }

    public bool SelfProtectionEnabled
    {
        get => SelfProtectionToggle.IsChecked == true;
        set => SelfProtectionToggle.IsChecked = value;
    }

    /// <summary>
    /// Combo index 0 is LogonUser, 1 AllLogonUsers and 2 Disabled; any other index, including none
    /// selected, reads as LogonUser.
    /// </summary>
    public TrayRunMode TrayMode
    {
        get
        {
            if (m_isStandaloneProduct && TrayRunModeComboBox.SelectedIndex == 2)
            {
                return TrayRunMode.LogonUser;
            }

            return TrayRunModeComboBox.SelectedIndex switch
            {
                1 => TrayRunMode.AllLogonUsers,
                2 => TrayRunMode.Disabled,
                _ => TrayRunMode.LogonUser
            };
        }
        set
        {
            if (m_isStandaloneProduct && value == TrayRunMode.Disabled)
            {
                value = TrayRunMode.LogonUser;
            }

            TrayRunModeComboBox.SelectedIndex = value switch
            {
                TrayRunMode.Disabled => 2,
                TrayRunMode.AllLogonUsers => 1,
                _ => 0
            };
        }
    }

    public ProductSettingsPage()
    {
        InitializeComponent();
    }

    public void SetStandaloneProduct(bool isStandaloneProduct)
    {
        m_isStandaloneProduct = isStandaloneProduct;
        TrayRunModeDisabledItem.Visibility = isStandaloneProduct ? Visibility.Collapsed : Visibility.Visible;

        // A Disabled selection already present moves to LogonUser, since the Disabled item is now
        // hidden.
        if (isStandaloneProduct && TrayRunModeComboBox.SelectedIndex == 2)
        {
            TrayRunModeComboBox.SelectedIndex = 0;
        }
    }

    public void SetOriginalState(bool autoUpdateEnabled, bool selfProtectionEnabled, TrayRunMode trayRunMode)
    {
        AutoUpdateEnabled = autoUpdateEnabled;
        SelfProtectionEnabled = selfProtectionEnabled;
        TrayMode = trayRunMode;

        m_originalAutoUpdateEnabled = autoUpdateEnabled;
        m_originalSelfProtectionEnabled = selfProtectionEnabled;
        // The baseline is read back from the combo rather than taken from the argument, so a
        // Disabled value on a standalone product is stored as LogonUser and does not count as a
        // change.
        m_originalTrayRunMode = TrayMode;
    }

    public bool HasChanges => AutoUpdateEnabled != m_originalAutoUpdateEnabled ||
                               SelfProtectionEnabled != m_originalSelfProtectionEnabled ||
                               TrayMode != m_originalTrayRunMode;

    public void AcceptChanges()
    {
        m_originalAutoUpdateEnabled = AutoUpdateEnabled;
        m_originalSelfProtectionEnabled = SelfProtectionEnabled;
        m_originalTrayRunMode = TrayMode;
    }

    public void RejectChanges()
    {
        AutoUpdateEnabled = m_originalAutoUpdateEnabled;
        SelfProtectionEnabled = m_originalSelfProtectionEnabled;
        TrayMode = m_originalTrayRunMode;
    }
}
