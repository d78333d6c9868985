/*
 * Persists a product's first-use time and version in the current user's registry, under a base key
 * with one subkey per product id. Write methods create missing keys, while read methods only open
 * them, so on a machine with no entries a read returns false and creates nothing. The first-use
 * time is stored as JSON text through the serialization helpers, and the version as a plain
 * string. Every public method catches exceptions, logs them and reports failure through its
 * boolean result instead of throwing.
 */
using System;
using Normevex.Core.Extensions;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Normevex.CoreDisplay.ViewModels.Trial
{
    class RegistryStorageProvider
    {
        private const string BaseKey = @"Software\NorsaVex";
        private const string FirstProductUseSubKey = "FirstRun";
        private const string ProductVersionSubKey = "Version";
        private readonly ProductId productId;
        private static RegistryKey CurrentUser => Registry.CurrentUser;

        public RegistryStorageProvider(ProductId productId)
        {
            this.productId = productId;
        }

        public bool TryWriteFirstProductUse(DateTime firstUseDate)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so repeated
                // writes overwrite the same value.
                using var baseKey = CurrentUser.CreateSubKey(BaseKey);
                using var productKey = baseKey?.CreateSubKey(productId.Id);
                // Json.NET serializes a DateTime to a quoted ISO 8601 string, which the read path
                // deserializes back.
                if (productKey != null && TrySerialize(firstUseDate, out var serializedDateTime))
                {
                    productKey.SetValue(FirstProductUseSubKey, serializedDateTime);
                    return true;
                }
            }
            catch (Exception e)
            {
                e.Log("Could not write first product use date to registry");                
            }

            return false;
        }

        public bool TryReadFirstProductUse(out DateTime firstUseDate)
        {
            firstUseDate = default;
            
            try
            {
                using var baseKey = CurrentUser.OpenSubKey(BaseKey);
                using var productKey = baseKey?.OpenSubKey(productId.Id);
                // A missing value yields the empty-string default, and a non-string value becomes
                // null through the as cast, so both fail the check below.
                var serializedDateTime = productKey?.GetValue(FirstProductUseSubKey, string.Empty) as string;
                if (!string.IsNullOrEmpty(serializedDateTime) && TryDeserialize(serializedDateTime, out firstUseDate))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                e.Log("Could not read first product use date from registry");
            }

            return false;
        }

        public bool TryWriteProductVersion(string productVersion)
        {
            try
            {
                using var baseKey = CurrentUser.CreateSubKey(BaseKey);
                using var productKey = baseKey?.CreateSubKey(productId.Id);
                if (productKey != null)
                {
                    productKey.SetValue(ProductVersionSubKey, productVersion);
                    return true;
                }
            }
            catch (Exception e)
            {
                e.Log("Could not write product version to registry");
            }

            return false;
        }

        public bool TryReadProductVersion(out string productVersion)
        {
            productVersion = string.Empty;
            
            try
            {
                using var baseKey = CurrentUser.OpenSubKey(BaseKey);
                using var productKey = baseKey?.OpenSubKey(productId.Id);
                // The empty productVersion also serves as the default, so an absent value returns
                // false and leaves the output empty.
                var existingProductVersion = productKey?.GetValue(ProductVersionSubKey, productVersion) as string;
                if (!string.IsNullOrEmpty(existingProductVersion))
                {
                    productVersion = existingProductVersion;
                    return true;
                }
            }
            catch (Exception e)
            {
                e.Log("Could not read product version from registry");
            }

            return false;
        }
        
        private static bool TrySerialize<T>(T objectToSerialize, out string serializedObject)
        {
            serializedObject = string.Empty;
            
            try
            {
                serializedObject = JsonConvert.SerializeObject(objectToSerialize);
                return true;
            }
            catch { return false; }
        }

        private static bool TryDeserialize<T>(string serializedObject, out T deserializedObject)
        {
            try
            {
                deserializedObject = JsonConvert.DeserializeObject<T>(serializedObject);
                // For a value type such as DateTime the null check always passes, so success
                // depends only on parsing without an exception.
                return deserializedObject != null;
            }
            catch
            {
                deserializedObject = default;
                return false;
            }
        }
    }
}
