/*
 * License-feature protocol values: command codes 50 to 52 for a query and add-on registration and
 * removal, product and feature identifier strings, and a version pair equal to the common
 * protocol's.
 */
namespace GalleLin.Protocol.LicenseFeatures
{
    public enum Command
    {
        Query = 50,
        RegisterAddon = 51,
        UnregisterAddon = 52
    }

    public static class Product
    {
        public const string Mfa = "SELTEZA-ACCESS";
        public const string Cloud = "SELTEZA-ACCESS-CLOUD";
        public const string Rac = "RAC";
    }

    public static class Feature
    {
        public const string Rac = "REMOTE-ACCESS-CONTROL";
    }

    public static class Definition
    {
        public const string Version = "1.6.9";
        public const int SchemaVersion = 1;
    }
}
