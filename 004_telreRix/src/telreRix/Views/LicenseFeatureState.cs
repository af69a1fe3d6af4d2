using System.Windows;

namespace telreRix.Views
{
    /// <summary>
    /// Marks content that LicenseFeatureGate has locked because its licence does not allow it.
    /// </summary>
    public static class LicenseFeatureState
    {
        public static readonly DependencyProperty IsLockedProperty = DependencyProperty.RegisterAttached(
            "IsLocked", typeof(bool), typeof(LicenseFeatureState), new PropertyMetadata(false));

        public static void SetIsLocked(UIElement element, bool value)
        {
            element.SetValue(IsLockedProperty, value);
        }
    }
}
