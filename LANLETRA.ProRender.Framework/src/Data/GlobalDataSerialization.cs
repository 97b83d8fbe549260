/*
 * Saves GlobalData to a current-user registry key and loads it back; the key name comes from the
 * configured product. Initialize must run first, because keyName is static and stays null until
 * then. Serialize writes six top-level values and then fills the Prompts and Debug subkeys.
 * Deserialize reads the same layout back into a new GlobalData, so anything not read keeps its
 * default. Read errors are logged, not thrown.
 */
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Logging;
using Microsoft.Win32;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    internal class GlobalDataSerialization
    {
        private static string keyName;
        private const RegistryValueKind stringType = RegistryValueKind.String;
        private const RegistryValueKind dwordType = RegistryValueKind.DWord;

        private const string RenderingType = "RenderingType";
        private const string AllowUncertifiedDevices = "AllowUncertifiedDevices";
        private const string EnvironmentLightBrightnessMultiplier = "EnvironmentLightBrightnessMultiplier";
        private const string Prompts = "Prompts";
        private const string ReportUncertifiedDevices = "ReportUncertifiedDevices";
        private const string FirstPromptAllowingUncertifiedDevices = "FirstPromptAllowingUncertifiedDevices";
        private const string Debug = "Debug";
        private const string TraceOutputPath = "TraceOutputPath";
        private const string NotifyOnRenderCompletion = "NotifyOnRenderCompletion";
        private const string AutoSynchronize = "AutoSynchronize";
        private const string InteractiveAASamples = "InteractiveAASamples";
        private const string LatestVersionURL = "LatestVersionURL";

        /// <summary>
        /// CreateSubKey opens the key if it exists and creates it if not, so the first save works
        /// on a fresh profile; the using block closes it after both subkeys are written.
        /// </summary>
        public void Serialize(GlobalData settings)
        {
            using (var rkProduct = Registry.CurrentUser.CreateSubKey(keyName))
            {
                rkProduct.Write(RenderingType, settings.RenderingType);
                rkProduct.Write(AllowUncertifiedDevices, settings.AllowUncertifiedDevices);
                rkProduct.Write(NotifyOnRenderCompletion, settings.NotifyOnRenderCompletion);
                rkProduct.Write(AutoSynchronize, settings.AutoSynchronize);
                rkProduct.Write(InteractiveAASamples, settings.InteractiveAASamples);
                rkProduct.Write(LatestVersionURL, settings.LatestVersionURL);

                // Prompt and debug values go in their own subkeys, which match the paths
                // Deserialize opens.
                using (var rkPrompts = rkProduct.CreateSubKey(Prompts))
                {
                    SavePrompts(settings, rkPrompts);
                }

                using (var rkDebug = rkProduct.CreateSubKey(Debug))
                {
                    SaveDebug(settings, rkDebug);
                }
            }
        }

        public static void Initialize(IConfig config)
        {
            keyName = config.Product.RegistryKey;
        }

        /// <summary>
        /// Never returns null: the result is a GlobalData that starts with its defaults, whether
        /// the key is missing or a read fails.
        /// </summary>
        public GlobalData Deserialize()
        {
            var loadedSettings = new GlobalData();

            // Each read is given the value already in loadedSettings, which at this point still
            // holds the GlobalData defaults.
            try
            {
                var rkProduct = Registry.CurrentUser.OpenSubKey(keyName);

                // If no such key (not configured yet already), skip this function.
                if (rkProduct == null)
                {
                    return loadedSettings;
                }

                loadedSettings.RenderingType = rkProduct.TryReadEnum(RenderingType, loadedSettings.RenderingType);
                loadedSettings.AllowUncertifiedDevices = rkProduct.TryReadBool(AllowUncertifiedDevices, loadedSettings.AllowUncertifiedDevices);
                loadedSettings.NotifyOnRenderCompletion = rkProduct.TryReadBool(NotifyOnRenderCompletion, loadedSettings.NotifyOnRenderCompletion);
                loadedSettings.AutoSynchronize = rkProduct.TryReadBool(AutoSynchronize, loadedSettings.AutoSynchronize);
                loadedSettings.InteractiveAASamples = rkProduct.TryReadUInt(InteractiveAASamples, loadedSettings.InteractiveAASamples);
                loadedSettings.LatestVersionURL = rkProduct.TryReadString(LatestVersionURL, loadedSettings.LatestVersionURL);

                // OpenSubKey returns null when a subkey is absent; LoadPrompts and LoadDebug check
                // for that, and a using block accepts a null reference without calling Dispose.
                using (var rkPrompts = rkProduct.OpenSubKey(Prompts))
                {
                    LoadPrompts(loadedSettings, rkPrompts);
                }

                using (var rkDebug = rkProduct.OpenSubKey(Debug))
                {
                    LoadDebug(loadedSettings, rkDebug);
                }
            }
            catch (Exception ex)
            {
                // Fields read before the failure keep their loaded values, so the returned object
                // can mix stored values with defaults.
                Log.Error("Failed to read settings from registry, using defaults.", ex, true);
            }

            return loadedSettings;
        }

        private static void SaveDebug(GlobalData settings, RegistryKey rkDebug)
        {
            rkDebug.Write(TraceOutputPath, settings.TraceOutputPath);
        }

        private static void LoadDebug(GlobalData loadSettings, RegistryKey rkDebug)
        {
            if (rkDebug != null)
            {
                // GetValue returns the given default when the value is absent, and ToString turns
                // whatever kind of value is stored into a string.
                loadSettings.TraceOutputPath = rkDebug.GetValue(TraceOutputPath, loadSettings.TraceOutputPath).ToString();
            }
        }

        private static void SavePrompts(GlobalData settings, RegistryKey rkPrompts)
        {
            rkPrompts.Write(ReportUncertifiedDevices, settings.ReportUncertifiedDevices);
            rkPrompts.Write(FirstPromptAllowingUncertifiedDevices, settings.FirstPromptAllowingUncertifiedDevices);
        }

        private static void LoadPrompts(GlobalData loadSettings, RegistryKey rkPrompts)
        {
            if (rkPrompts != null)
            {
                loadSettings.ReportUncertifiedDevices = rkPrompts.TryReadBool(ReportUncertifiedDevices, loadSettings.ReportUncertifiedDevices);
                loadSettings.FirstPromptAllowingUncertifiedDevices = rkPrompts.TryReadBool(FirstPromptAllowingUncertifiedDevices, loadSettings.FirstPromptAllowingUncertifiedDevices);
            }
        }
    }
}
