/*
 * Shows a searchable, paged list of MFA users read from MfaRepo, one row per user with a selection
 * checkbox and an enabled toggle, and tracks toggle edits for the host to save or discard. Each
 * load clears the list, reads one page of users and the matching total, then awaits the runtime
 * status over IPC. That status decides which extra columns show and whether registering, deleting
 * and toggling are allowed, so rows are built only after it arrives. Two maps hold each shown
 * user's loaded and current enabled state. GetEnabledChanges compares them, AcceptChanges copies
 * current into loaded, and RejectChanges reloads.
 */
using Newtonsoft.Json.Linq;
using telreRix.Models;
using lordaLin;
using lordaLin.IpcRequestHandler;
using lordaLin.ProductInfo;
using lordaLin.Resources;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;

namespace telreRix.Views;

/// <summary>
/// MfaSettingsPage.xaml에 대한 상호 작용 논리
/// </summary>
public partial class MfaSettingsPage : UserControl
{
    /// <summary>
    /// One-based page index passed to GetUsers; the paging and delete handlers keep it between 1
    /// and GetTotalPages.
    /// </summary>
    private int m_pageIndex = 1;
    /// <summary>
    /// Rows per page; page counts divide by it, so 12 matching users give 3 pages.
    /// </summary>
    private const int PageSize = 5;
    /// <summary>
    /// Number of users matching the current search, refreshed on each load; drives the page count.
    /// </summary>
    private int m_totalCount = 0;
    private MfaRepo m_mfaRepo;
    /// <summary>
    /// True only when the runtime status reports ErrorCode 0 and RuntimeConfigured; shows the
    /// apply-mode, runtime and expiration columns.
    /// </summary>
    private bool m_showRuntimeColumns;
    /// <summary>
    /// True when the product type is cloud or onpremise; shows the authentication-method column and
    /// is the condition for requesting the runtime status at all.
    /// </summary>
    private bool m_showAuthenticationMethod;
    /// <summary>
    /// Keeps the last value read from the runtime status and is not reset when a load skips that
    /// request; when false, the register and delete buttons and every enabled toggle are disabled.
    /// </summary>
    private bool m_localMfaCreationAllowed = true;
    /// <summary>
    /// Incremented on every load so that a load overtaken by a newer one while it awaits the
    /// runtime status adds no rows.
    /// </summary>
    private int m_loadRequest;
    /// <summary>
    /// Enabled state per user id as loaded or last accepted; keys ignore case, so ids that differ
    /// only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, bool> m_originalEnabledMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enabled state per user id as the toggles now show it; starts equal to the loaded map on each
    /// load.
    /// </summary>
    private readonly Dictionary<string, bool> m_currentEnabledMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Defaults to true; toggles on editable rows bind their IsEnabled to it, so the host can lock
    /// every toggle at once.
    /// </summary>
    public static readonly DependencyProperty MfaEnabledProperty =
        DependencyProperty.Register(nameof(MfaEnabled), typeof(bool), typeof(MfaSettingsPage), new PropertyMetadata(true));

    public bool MfaEnabled
    {
        get => (bool)GetValue(MfaEnabledProperty);
        set => SetValue(MfaEnabledProperty, value);
    }

    public MfaSettingsPage()
    {
        InitializeComponent();
        this.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        m_mfaRepo = new MfaRepo();
        // The repository is initialized before the first LoadUsers, which queries it immediately.
        m_mfaRepo.Initialize();
        LoadUsers();
    }

    /// <summary>
    /// Runs as async void, so callers neither wait for it nor see its exceptions; it can be started
    /// again while an earlier call still awaits the status.
    /// </summary>
    private async void LoadUsers()
    {
        await Task.CompletedTask;
        // Takes a ticket for this load; if a newer load starts during the await, the ticket no
        // longer matches and this load adds no rows.
        var request = ++m_loadRequest;
        UserListPanel.Children.Clear();
        MfaUserDeleteButton.IsEnabled = false;
        m_originalEnabledMap.Clear();
        m_currentEnabledMap.Clear();

        string search = SearchTextBox.Text ?? string.Empty;
        var userInfos = m_mfaRepo.GetUsers(search, m_pageIndex, PageSize);
        // The count uses the same search text as the page query, so paging reflects the filtered
        // total.
        m_totalCount = m_mfaRepo.CountUsers(search);
        // Also fills MfaApplyMode, RuntimeSetting and TokenExpiresAt on each user and sets the
        // column flags that CreateUserRow reads, so it must finish before any row is built.
        await LoadRuntimeStatusAsync(userInfos);
        if (request != m_loadRequest)
            return;

        foreach (var userInfo in userInfos)
        {
            m_originalEnabledMap[userInfo.UserId] = userInfo.Enabled;
            m_currentEnabledMap[userInfo.UserId] = userInfo.Enabled;
            UserListPanel.Children.Add(CreateUserRow(userInfo));
        }

        UpdatePagingUi();
        // The rows are new and unchecked, so this leaves the delete button disabled until a row is
        // checked.
        UpdateDeleteButtonState();
    }

    private async Task LoadRuntimeStatusAsync(List<MfaUserInfo> users)
    {
        // Both flags are cleared first, so a failure or a product that is not managed hides the
        // optional columns.
        m_showRuntimeColumns = false;
        m_showAuthenticationMethod = false;

        try
        {
            ProductInfo.Instance.Load();
            string productType = ProductInfo.Instance.ProductType;
            m_showAuthenticationMethod = IsManagedProductType(productType);

            // Products that are not managed skip the IPC request; the register button and
            // local-creation flag keep their previous values.
            if (!m_showAuthenticationMethod)
            {
                UpdateRuntimeColumns();
                return;
            }

            var handler = new IpcRequestHandler();
            string json = await handler.GetMfaRuntimeStatusAsync();
            var status = JObject.Parse(json);
            // A missing LocalMfaCreationAllowed value counts as allowed.
            m_localMfaCreationAllowed = status.Value<bool?>("LocalMfaCreationAllowed") ?? true;
            MfaUserRegisterButton.IsEnabled = m_localMfaCreationAllowed;
            UpdateDeleteButtonState();

            // A missing ErrorCode reads as null, which is not 0, so the runtime columns stay
            // hidden.
            m_showRuntimeColumns = status.Value<int?>("ErrorCode") == 0 &&
                                   status.Value<bool?>("RuntimeConfigured") == true;

            if (!m_showRuntimeColumns)
            {
                UpdateRuntimeColumns();
                return;
            }

            // Missing scope and mode read as 1; only the value 2 picks the login-user scope or the
            // bypass schedule, and any other value gives the other text.
            int mfaScope = status.Value<int?>("MfaScope") ?? 1;
            int operationMode = status.Value<int?>("OperationMode") ?? 1;
            bool loginTokenEnabled = status.Value<bool?>("LoginTokenEnabled") ?? false;
            string mfaApplyMode = mfaScope == 2 ? Strings.MfaScopeLoginUser : Strings.MfaScopeRegisteredUser;

            string runtimeSetting = operationMode == 2 ? Strings.MfaRuntimeBypassSchedule : Strings.MfaRuntimeAlways;
            if (loginTokenEnabled)
            {
                // A login-token suffix is appended to either runtime text, so the mode of 1 with
                // tokens on shows the always text followed by the suffix.
                runtimeSetting += Strings.MfaRuntimeLoginTokenSuffix;
            }

            // Expirations are keyed by user id ignoring case; a repeated id keeps its last entry,
            // and an entry without UserId is stored under the empty string.
            var expirations = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var runtimeUsers = status["Users"] ?? new JArray();

            foreach (var userToken in runtimeUsers)
            {
                string userId = userToken.Value<string>("UserId") ?? string.Empty;
                long expiresAt = userToken.Value<long?>("ExpiresAt") ?? 0;
                expirations[userId] = expiresAt;
            }

            foreach (var user in users)
            {
                user.MfaApplyMode = mfaApplyMode;
                user.RuntimeSetting = runtimeSetting;
                // A user with no entry or an expiry of 0 or less shows "-".
                if (expirations.TryGetValue(user.UserId, out long expiresAt) && expiresAt > 0)
                {
                    // ExpiresAt is read as Unix seconds and shown in local time as "yyyy-MM-dd
                    // HH:mm:ss".
                    user.TokenExpiresAt = DateTimeOffset
                        .FromUnixTimeSeconds(expiresAt)
                        .ToLocalTime()
                        .ToString("yyyy-MM-dd HH:mm:ss");
                }
                else
                {
                    user.TokenExpiresAt = "-";
                }
            }
        }
        catch (Exception exception)
        {
            // Any IPC or JSON failure is logged and only hides the runtime columns; the
            // authentication-method flag keeps the value set before the failure.
            Logger.Error("MFA runtime status load failed. error={0}", exception.Message);
            m_showRuntimeColumns = false;
        }

        // Header widths set here must match the row grid widths in CreateUserRow, or cells drift
        // out of line with their headers.
        UpdateRuntimeColumns();
    }

    private void UpdateRuntimeColumns()
    {
        // Hidden columns get width 0 rather than being removed, so header and row column positions
        // stay fixed.
        ApplyModeHeaderColumn.Width = m_showRuntimeColumns ? new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);
        RuntimeHeaderColumn.Width = m_showRuntimeColumns ? new System.Windows.GridLength(1.4, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);
        ExpirationHeaderColumn.Width = m_showRuntimeColumns ? new System.Windows.GridLength(1.2, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);
        AuthenticationMethodHeaderColumn.Width = m_showAuthenticationMethod ? new System.Windows.GridLength(0.8, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);

        System.Windows.Visibility runtimeVisibility = m_showRuntimeColumns ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ApplyModeHeader.Visibility = runtimeVisibility;
        RuntimeHeader.Visibility = runtimeVisibility;
        ExpirationHeader.Visibility = runtimeVisibility;
        AuthenticationMethodHeader.Visibility = m_showAuthenticationMethod ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // The status column is always shown at 80 pixels, matching the last column of every row.
        StatusHeaderColumn.Width = new System.Windows.GridLength(80);
        StatusHeader.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Covers only the rows of the current page, because both maps are cleared on each load.
    /// </summary>
    public bool HasChanges => GetEnabledChanges().Count > 0;

    /// <summary>
    /// Goes back to page 1 but keeps the search text.
    /// </summary>
    public void Refresh()
    {
        m_pageIndex = 1;
        LoadUsers();
    }

    private static bool IsManagedProductType(string productType)
    {
        return string.Equals(productType, "cloud", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(productType, "onpremise", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds one row as a grid with seven columns in a fixed order; columns switched off get width
    /// 0, so cell indices never shift.
    /// </summary>
    private System.Windows.UIElement CreateUserRow(MfaUserInfo userInfo)
    {
        var grid = new Grid
        {
            Background = System.Windows.Media.Brushes.White,
            MinHeight = 54
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = m_showRuntimeColumns ? new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = m_showRuntimeColumns ? new System.Windows.GridLength(1.4, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = m_showAuthenticationMethod ? new System.Windows.GridLength(0.8, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = m_showRuntimeColumns ? new System.Windows.GridLength(1.2, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(80) });

        // The user info in Tag lets GetSelectedUsers recover the selected user from the checkbox.
        var checkBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Tag = userInfo
        };
        checkBox.Checked += UserSelection_Changed;
        checkBox.Unchecked += UserSelection_Changed;
        Grid.SetColumn(checkBox, 0);
        grid.Children.Add(checkBox);

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        textPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = userInfo.UserId,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39))
        });
        textPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Strings.SettingsMfaCreatedAt + ": " + userInfo.CreatedAt,
            FontSize = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
            Margin = new System.Windows.Thickness(0, 3, 0, 0)
        });
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        if (m_showRuntimeColumns)
        {
            // Columns 2, 3 and 5 hold runtime values; column 4 holds the authentication methods.
            AddRuntimeCell(grid, 2, userInfo.MfaApplyMode);
            AddRuntimeCell(grid, 3, userInfo.RuntimeSetting);
            AddRuntimeCell(grid, 5, userInfo.TokenExpiresAt);
        }

        if (m_showAuthenticationMethod)
        {
            AddRuntimeCell(grid, 4, GetAuthenticationMethodsText(userInfo));
        }

        // The user id in Tag is the map key UserEnabledToggle_Changed updates.
        var enabledToggle = new System.Windows.Controls.Primitives.ToggleButton
        {
            IsChecked = userInfo.Enabled,
            IsEnabled = m_localMfaCreationAllowed,
            Style = (Style)FindResource("SwitchToggleStyle"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = userInfo.UserId
        };
        // When local creation is not allowed the toggle stays disabled and gets no handlers, so
        // its state never reaches the maps.
        if (m_localMfaCreationAllowed)
        {
            // The binding replaces the IsEnabled value set above, so MfaEnabled then decides
            // whether the toggle can be used.
            enabledToggle.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(MfaEnabled)) { Source = this });
            enabledToggle.Checked += UserEnabledToggle_Changed;
            enabledToggle.Unchecked += UserEnabledToggle_Changed;
        }
        Grid.SetColumn(enabledToggle, grid.ColumnDefinitions.Count - 1);
        grid.Children.Add(enabledToggle);

        return grid;
    }

    private static string GetAuthenticationMethodsText(MfaUserInfo userInfo)
    {
        if (userInfo.SupportsTotp && userInfo.SupportsPush)
        {
            return "TOTP · PUSH";
        }

        if (userInfo.SupportsTotp)
        {
            return "TOTP";
        }

        if (userInfo.SupportsPush)
        {
            return "PUSH";
        }

        return "-";
    }

    private static void AddRuntimeCell(Grid grid, int column, string text)
    {
        // Null or empty text shows as "-"; long text is cut with an ellipsis and the tooltip
        // carries the full value.
        var textBlock = new System.Windows.Controls.TextBlock
        {
            Text = string.IsNullOrEmpty(text) ? "-" : text,
            FontSize = 12,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = string.IsNullOrEmpty(text) ? "-" : text
        };
        Grid.SetColumn(textBlock, column);
        grid.Children.Add(textBlock);
    }

    private int GetTotalPages()
    {
        // Zero matches still give one page, so the pager reads "1 / 1".
        if (m_totalCount <= 0)
        {
            return 1;
        }

        // Rounds up, so 11 users at 5 per page give ceiling(2.2) = 3 pages.
        return (int)Math.Ceiling(m_totalCount / (double)PageSize);
    }

    private void SearchButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        m_pageIndex = 1;
        LoadUsers();
    }

    private void MfaUserRegisterButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        bool created = RegisterMfaForm.ShowDialogOnce(null);
        // The list goes back to page 1 and reloads only after a creation; a cancel keeps the page
        // shown.
        if (created)
        {
            m_pageIndex = 1;
            LoadUsers();
        }
    }

    private void MfaUserDeleteButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button is enabled only with exactly one checked row and local creation allowed, so
        // the checks below normally pass.
        if (!MfaUserDeleteButton.IsEnabled)
        {
            return;
        }

        var selectedUsers = GetSelectedUsers();
        if (selectedUsers.Count == 0)
        {
            MessageBox.Show(Strings.SettingsMfaSelectUserToDelete, Strings.DeleteMfa,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (selectedUsers.Count > 1)
        {
            MessageBox.Show(Strings.SettingsMfaSelectSingleUserToDelete, Strings.DeleteMfa,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // After a confirmed delete the page index is clamped to the new page count: with 11 users
        // on page 3, deleting one leaves 10 and moves the view to page 2.
        if (DeleteMFAForm.ShowDialogOnce(selectedUsers[0].UserId, null))
        {
            int remaining = m_mfaRepo.CountUsers(SearchTextBox.Text ?? "");
            int totalPages = Math.Max(1, (int)Math.Ceiling(remaining / (double)PageSize));

            if (m_pageIndex > totalPages)
            {
                m_pageIndex = totalPages;
            }

            LoadUsers();
        }
    }

    private void UserSelection_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateDeleteButtonState();
    }

    private void UpdateDeleteButtonState()
    {
        // Exactly one checked row is required; zero or several keep the button disabled.
        MfaUserDeleteButton.IsEnabled = m_localMfaCreationAllowed && GetSelectedUsers().Count == 1;
    }

    /// <summary>
    /// Returns users in row order, taking at most one checked checkbox from each row grid and
    /// skipping children that are not grids.
    /// </summary>
    private List<MfaUserInfo> GetSelectedUsers()
    {
        var selectedUsers = new List<MfaUserInfo>();

        foreach (UIElement child in UserListPanel.Children)
        {
            if (child is not System.Windows.Controls.Grid grid)
            {
                continue;
            }

            foreach (UIElement gridChild in grid.Children)
            {
                if (gridChild is not CheckBox checkBox || checkBox.IsChecked != true)
                {
                    continue;
                }

                if (checkBox.Tag is not MfaUserInfo userInfo)
                {
                    break;
                }

                selectedUsers.Add(userInfo);
                break;
            }
        }

        return selectedUsers;
    }

    private void UserEnabledToggle_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Changes from disabled toggles are ignored.
        if (sender is not System.Windows.Controls.Primitives.ToggleButton toggleButton ||
            !toggleButton.IsEnabled)
        {
            return;
        }

        string? userId = toggleButton.Tag as string;
        if (string.IsNullOrEmpty(userId))
        {
            return;
        }

        // Only the current map changes; the loaded map stays as the baseline for comparison.
        m_currentEnabledMap[userId] = toggleButton.IsChecked == true;
    }
    /// <summary>
    /// Reports only ids present in both maps whose values differ, so toggling back to the loaded
    /// value cancels the change: loaded true then off gives one change, switching it on again gives
    /// none.
    /// </summary>
    public List<MfaUserEnabledChange> GetEnabledChanges()
    {
        var changes = new List<MfaUserEnabledChange>();

        foreach (var pair in m_currentEnabledMap)
        {
            string userId = pair.Key;
            bool enabled = pair.Value;

            if (m_originalEnabledMap.ContainsKey(userId) && m_originalEnabledMap[userId] != enabled)
            {
                changes.Add(new MfaUserEnabledChange
                {
                    UserId = userId,
                    Enabled = enabled
                });
            }
        }

        return changes;
    }

    /// <summary>
    /// After the host saves, the current states become the new baseline, so HasChanges turns false.
    /// </summary>
    public void AcceptChanges()
    {
        m_originalEnabledMap.Clear();
        foreach (var pair in m_currentEnabledMap)
        {
            m_originalEnabledMap[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Reloading rebuilds every toggle from the repository on the same page and search, discarding
    /// edits.
    /// </summary>
    public void RejectChanges()
    {
        LoadUsers();
    }

    private void PrevButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (m_pageIndex <= 1)
        {
            return;
        }
        m_pageIndex--;
        LoadUsers();
    }

    private void NextButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (m_pageIndex >= GetTotalPages())
        {
            return;
        }
        m_pageIndex++;
        LoadUsers();
    }

    /// <summary>
    /// Shows the page as "current / total", for example "2 / 3", and disables the buttons at either
    /// end.
    /// </summary>
    private void UpdatePagingUi()
    {
        int totalPages = GetTotalPages();
        PageText.Text = string.Format("{0} / {1}", m_pageIndex, totalPages);
        PrevButton.IsEnabled = m_pageIndex > 1;
        NextButton.IsEnabled = m_pageIndex < totalPages;
    }
}
