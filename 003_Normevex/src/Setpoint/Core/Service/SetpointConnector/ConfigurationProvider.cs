/*
 * Keeps a flat, case-insensitive table of JSON settings built from a factory file and a customer
 * file; customer entries override factory ones key by key. Load must run before GetValue, and the
 * injected File and JsonSerializer do the reading and parsing. GetValue resolves dotted keys by
 * falling back to parent keys, and it returns the caller's default on any miss or failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Extensions;
using Newtonsoft.Json.Linq;

namespace Setpoint.Core.Service.SetpointConnector
{
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly Dictionary<string, JToken> settings = new Dictionary<string, JToken>();
        private const string ConfigurationFolder = @"C:\ProgramData\DorviTro\Setpoint Connector";
        private const string KeySeparator = ".";
        private const char KeySeparatorAsChar = '.';

        public static string FactoryConfigurationFilePath => Path.
            Combine(ConfigurationFolder, "Configuration.json");
        public static string CustomerConfigurationFilePath => Path.
            Combine(ConfigurationFolder, "Customer.Configuration.json");

        public BKVibro.Common.Interfaces.IJsonSerializer JsonSerializer { get; set; }

        public IFile File { get; set; }

        public void Load(string path = "", string customerConfigFile = "")
        {       
            // Clearing first means a reload drops keys that no longer appear in either file.
            settings.Clear();

            if (string.IsNullOrEmpty(path))
            {
                path = FactoryConfigurationFilePath;
                Log.AtDebug("Set Configuration File to: "+ path);
            }

            // A missing or unreadable file yields an empty table, so Load continues with whatever
            // the other file supplies.
            var configuration = LoadConfigFile(path);

            if (string.IsNullOrEmpty(customerConfigFile))
            {
                customerConfigFile = CustomerConfigurationFilePath;
                Log.AtDebug("Set Customer Configuration File to: "+ customerConfigFile);
            }
            
            var customerConfig = LoadConfigFile(customerConfigFile);

            Log.AtInfo($"Loading {configuration.Count} settings from <{path}>");
            foreach (var item in configuration)
            {
                // Keys are stored lowercased and GetValue lowercases its input, which makes
                // lookups case-insensitive. Factory keys that differ only by case make Add throw.
                this.settings.Add(item.Key.ToLowerInvariant(), item.Value);
            }

            Log.AtInfo($"Loading {customerConfig.Count} settings from <{customerConfigFile}>");
            foreach (var item in customerConfig)
            {
                // A customer entry replaces the factory value with the same lowercased key, or
                // adds a new key otherwise.
                var key = item.Key.ToLowerInvariant();
                if (this.settings.ContainsKey(key))
                {
                    this.settings[key] = item.Value;
                }
                else
                {
                    this.settings.Add(key, item.Value);
                }
            }
        }

        private Dictionary<string, JToken> LoadConfigFile(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    var configuration = JsonSerializer.Deserialize<Dictionary<string, JToken>>(File.ReadAllText(path), null);
                    if (configuration == null)
                    {
                        // A file that parses to null is treated like a parse failure: the catch
                        // below logs it and the method returns an empty table.
                        throw new ArgumentException("Parsing configuration file resulted in null value", nameof(path));
                    }

                    return configuration;
                }
                catch
                {
                    Log.AtError("Failed to read configuration file <" + path + ">. Working with defaults only.");
                }
            }
            else
            {
                Log.AtDebug("File not found: " + path + ". Working with defaults only.");
            }
            return new Dictionary<string, JToken>();
        }

        public T GetValue<T>(string inputKey, T defaultReturn)
        {
            try
            {
                var key = inputKey.ToLowerInvariant();
                // Iterate through settings
                do
                {
                    // For "a.b.c" the loop tries "a.b.c", then "a.b", then "a". Stripping the last
                    // segment of "a" leaves an empty key, which ends the loop and returns the
                    // default. The first match wins, so a more specific key overrides its parents.
                    if (this.settings.TryGetValue(key, out JToken value))
                    {
                        // Catch the case of an empty string
                        if (value.ToObject<T>() is string stringValue && stringValue == string.Empty)
                        {
                            // An empty string value counts as unset and yields the default,
                            // without falling back to a parent key.
                            return defaultReturn;
                        }

                        if (value.ToObject<T>() != null)
                        {
                            return value.ToObject<T>();
                        }

                        // The catch below handles this throw, so a null value is logged and
                        // returns the default like any conversion error.
                        throw new ArgumentException("Could not decode non-null value from setting", nameof(inputKey));
                    }

                    var keys = key.Split(KeySeparatorAsChar);
                    key = keys.Length - 1 > 0 ? string.Join(KeySeparator, keys.Take(keys.Length - 1)) : string.Empty;
                } while (key != string.Empty);
            }
            catch (Exception)
            {
                Log.AtError($"An error occurred while resolving {inputKey}. Returning given default ({defaultReturn})");
            }
            
            return defaultReturn;
        }
    }
}
