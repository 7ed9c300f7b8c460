// Small working replacement of the TUFX mod, written from what the mod's TufxBridge calls: the
// profiles of every TUFX_PROFILE node under GameData, the profile configured for each view, and
// the profile in use.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TUFX
{
    public enum TUFXScene { Flight, Map, Internal }

    public class TUFXProfile
    {
        public readonly string ProfileName;
        /// <summary>
        /// Only the name is read here; a real TUFX profile also holds the settings of its effects.
        /// </summary>
        public TUFXProfile(ConfigNode node) { ProfileName = node.GetValue("name"); }
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class TexturesUnlimitedFXLoader : MonoBehaviour
    {
        public static TexturesUnlimitedFXLoader INSTANCE;

        private readonly Dictionary<TUFXScene, string> sceneProfiles = new Dictionary<TUFXScene, string>();

        public Dictionary<string, TUFXProfile> Profiles { get; } = new Dictionary<string, TUFXProfile>();

        public string CurrentProfileName { get; private set; }

        private void Awake()
        {
            INSTANCE = this;
            DontDestroyOnLoad(this);
            string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories))
            {
                ConfigNode root = ConfigNode.Load(file);
                if (root == null) continue;
                foreach (ConfigNode node in root.GetNodes("TUFX_PROFILE"))
                {
                    var profile = new TUFXProfile(node);
                    if (!string.IsNullOrEmpty(profile.ProfileName)) Profiles[profile.ProfileName] = profile;
                }
                foreach (ConfigNode node in root.GetNodes("TUFX_CONFIGURATION"))
                    foreach (TUFXScene scene in Enum.GetValues(typeof(TUFXScene)))
                    {
                        string profileName = node.GetValue(scene.ToString());
                        if (profileName != null) sceneProfiles[scene] = profileName;
                    }
            }
            GameEvents.onLevelWasLoaded.Add(OnLevelWasLoaded);
        }

        // A flight scene starts in the flight view, with that view's configured profile.
        private void OnLevelWasLoaded(GameScenes scene)
        {
            string profileName = GetProfileNameForScene(TUFXScene.Flight);
            if (scene == GameScenes.FLIGHT && profileName != null && Profiles.ContainsKey(profileName))
                ApplyProfile(Profiles[profileName], TUFXScene.Flight);
        }

        public string GetProfileNameForScene(TUFXScene scene) =>
            sceneProfiles.TryGetValue(scene, out string name) ? name : null;

        public void ApplyProfile(TUFXProfile profile, TUFXScene scene)
        {
            // Only the name is stored and logged; the real TUFX sets up its post-processing
            // effects from the profile.
            CurrentProfileName = profile.ProfileName;
            Debug.Log("[TUFX] Applied profile '" + profile.ProfileName + "' (" + scene + ").");
        }
    }
}
