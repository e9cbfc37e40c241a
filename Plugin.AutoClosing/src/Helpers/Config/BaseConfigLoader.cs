/*
 * Loads a plugin configuration of type TConfig from an XML file next to the plugin assembly, falls
 * back to defaults, and caches the result in a static property shared by every loader of the same
 * TConfig. Load returns the cached value if there is one. Otherwise it reads the file, or uses
 * GetDefaultConfig when no file exists. If reading fails, the broken file is renamed or deleted
 * and Load runs again, so the defaults are cached and written back by Save. Subclasses supply the
 * file name and defaults, and may override the paths and the text conversion.
 */
using System;
using System.IO;
using System.Reflection;
using Plugin.AutoClosing.App.Extensions;

namespace Plugin.AutoClosing.App.Helpers.Config
{
    public abstract class BaseConfigLoader<TConfig> where TConfig : class
    {
        /// <summary>
        /// Set only when Load uses the defaults; when it is set, the catch block returns it instead
        /// of touching any files.
        /// </summary>
        private TConfig _config;

        protected abstract string ConfigFileName { get; }


        protected abstract TConfig GetDefaultConfig();

        /// <summary>
        /// This is static inside a generic class, so there is one cache per closed TConfig; once it
        /// is set, Load never reads the file again.
        /// </summary>
        private static TConfig SavedConfig { get; set; }

        protected virtual string GetConfigAsString(TConfig config)
        {
            return config.ToXml();
        }

        protected virtual TConfig GetConfigAsObject(string config)
        {
            return config.FromXml<TConfig>();
        }

        protected virtual string GetBaseConfigFilePath()
        {
            if (string.IsNullOrWhiteSpace(ConfigFileName))
            {
                return null;
            }
            var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(pluginDirectory, ConfigFileName);
        }

        protected virtual string GetConfigFilePath()
        {
            var pluginDirectory = PluginContext.Integration.GetConfigsDirectoryPath();
            return Path.Combine(pluginDirectory, ConfigFileName);
        }

        public virtual TConfig Load()
        {
            if(SavedConfig != null)
            {
                return SavedConfig;
            }

            try
            {
                TConfig config = GetDefaultConfig();

                var configPath = GetBaseConfigFilePath();

                if (configPath != null && File.Exists(configPath))
                {
                    // A file that exists replaces the defaults entirely, and any parse error it
                    // raises goes to the catch block below.
                    config = GetConfigAsObject(File.ReadAllText(configPath));
                    SavedConfig = config;
                    return config;
                }
                _config = config;
                SavedConfig = config;

                return config;
            }
            catch (Exception e)
            {
                if (_config != null)
                {
                    PluginContext.Logger.Warn($"Unable to read config {e.Message}");
                    return _config;
                }

                PluginContext.Logger.Warn($"Unable to read config, will create default {e}");

                var basePath = GetBaseConfigFilePath();
                PluginContext.Logger.Info($"BaseConfigPath {basePath}");
                if (basePath != null && File.Exists(basePath))
                {
                    return RecreateNewConfig(basePath);
                }
                var configPath = GetConfigFilePath();
                PluginContext.Logger.Info($"ConfigPath {configPath}");
                if (configPath != null && File.Exists(configPath))
                {
                    return RecreateNewConfig(configPath);
                }

                throw;
            }
        }

        private TConfig RecreateNewConfig(string configPath)
        {
            try
            {
                // For example, config.xml becomes config_OLD_<new guid>.xml; if the move fails,
                // the file is deleted. Afterwards Load finds no file, caches the defaults, and
                // Save writes them to the base path.
                File.Move(configPath, configPath.Replace(".xml", $"_OLD_{Guid.NewGuid()}.xml"));
            }
            catch
            {
                File.Delete(configPath);
            }

            var res = Load();
            Save(res);
            return res;
        }

        public virtual void Save(TConfig config)
        {
            var configPath = GetBaseConfigFilePath();
            PluginContext.Logger.Info($"Save config {configPath}");
            File.WriteAllText(configPath, config.ToXml());
        }
    }
}
