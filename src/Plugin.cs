/*
 * Serves as the BepInEx entry point. Awake stores the logger, binds the config, calls Lll.Init and
 * Hooks.ApplyAll, then starts a hidden, persistent Runner object and logs a one-line summary. Log
 * is set first so the later steps can use Plugin.Log, and Cfg.Bind runs before Cfg.Summary, which
 * reads the bound entries.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SizeScaling
{
    /// <summary>
    /// The soft dependencies only affect load order: listed plugins that are installed load first,
    /// and missing ones don't stop this plugin.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    // Optional integrations, soft dependencies only.
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Drinkable.BrutalCompanyMinus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ShaosilGaming.GeneralImprovements", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TisRyno.LethalProgression", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("talvotor.perfwatcher", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is also the Harmony instance id passed in Awake.
        /// </summary>
        public const string Guid = "talvotor.sizescaling";
        public const string Name = "SizeScaling";
        public const string Version = "1.1.1";
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Cfg.Bind(Config);
            Lll.Init();
            Hooks.ApplyAll(new Harmony(Guid));
            // A failure here is logged and Awake goes on, so the plugin still loads without the
            // Runner.
            try
            {
                var runner = new GameObject("SizeScalingRunner");
                // Not in the hierarchy window, survives scene loads.
                runner.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(runner);
                runner.AddComponent<Runner>();
            }
            catch (Exception e) { Logger.LogWarning("Runner couldn't start (client display sharing off): " + e.Message); }
            Logger.LogInfo(Name + " " + Version + " loaded. " + Cfg.Summary()
                + " Features: " + Hooks.FeatureSummary() + ".");
        }
    }
}
