/*
 * Holds the product and agent metadata read from a product.json file. It is shared process-wide
 * through one instance. Load derives company and product names from the executable's folder and
 * its parent, builds the ProgramData path from them, and copies the JSON values onto the shared
 * instance. Load must succeed before the other properties hold file data.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;

namespace lordaLin.ProductInfo
{
    /// <summary>
    /// 読み込みに成功した製品情報をプロセス内で共有するシングルトン。
    /// </summary>
    public sealed class ProductInfo
    {
        /// <summary>
        /// The one instance is created when the type is first used. Its properties stay at their
        /// defaults until Load succeeds.
        /// </summary>
        public static ProductInfo Instance => s_instance;
        private static readonly ProductInfo s_instance = new ProductInfo();

        [JsonProperty("product")]
        public string ProductKey { get; set; }

        [JsonProperty("product_version")]
        public string ProductVersion { get; set; }

        [JsonProperty("product_type")]
        public string ProductType { get; set; }

        [JsonProperty("updater_version")]
        public string UpdaterVersion { get; set; }

        [JsonProperty("agent_id")]
        public long AgentId { get; set; }

        [JsonProperty("agent_status")]
        public string AgentStatus { get; set; }

        [JsonProperty("policy_name")]
        public string PolicyName { get; set; }

        [JsonProperty("policy_revision")]
        public long PolicyRevision { get; set; }

        [JsonProperty("received_control_revision")]
        public long ReceivedControlRevision { get; set; }

        [JsonProperty("applied_control_revision")]
        public long AppliedControlRevision { get; set; }

        /// <summary>
        /// Company and Product come from directory names, not from the file. Load sets them from
        /// the install path.
        /// </summary>
        public string Company { get; set; }
        public string Product { get; set; }

        private ProductInfo()
        {
        }

        public bool Load()
        {
            try
            {
                // The trailing separator is trimmed so that DirectoryInfo names the last folder.
                // For example, a base directory of …\X\Y\ gives Product "Y" and Company "X".
                var exeDir = new DirectoryInfo(
                    AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)
                );
                var productDirInfo = exeDir.Parent;
                Product = exeDir != null ? exeDir.Name : string.Empty;
                Company = productDirInfo != null ? productDirInfo.Name : string.Empty;
                string CommonApplicationDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string configPath = Path.Combine(CommonApplicationDataDir, Company, Product, "product.json");
                // A missing file is only logged here. The read that follows then throws, and Load
                // returns false.
                if (!File.Exists(configPath))
                {
                    Logger.Error("Product information file not found. company={0} product={1} path={2}", Company, Product, configPath);
                }

                var jsonText = File.ReadAllText(configPath);
                var objResult = JsonConvert.DeserializeObject<ProductInfo>(jsonText);
                // Values are copied one by one onto the shared instance, leaving Company and
                // Product as derived above. An exception partway through leaves earlier fields
                // updated.
                ProductKey = objResult.ProductKey;
                ProductVersion = objResult.ProductVersion;
                ProductType = objResult.ProductType;
                UpdaterVersion = objResult.UpdaterVersion;
                AgentId = objResult.AgentId;
                AgentStatus = objResult.AgentStatus;
                PolicyName = objResult.PolicyName;
                PolicyRevision = objResult.PolicyRevision;
                ReceivedControlRevision = objResult.ReceivedControlRevision;
                AppliedControlRevision = objResult.AppliedControlRevision;
                Logger.Info("Product information. company={0} product={1} path={2}", Company, Product, configPath);
                return true;
            }
            catch
            {

                // Any failure, including unreadable JSON, returns false without being logged.
                return false;
            }
            

        }

    }

}
