using UnityEngine;

namespace KrashSimFX
{
    // Keeps the screen-effect component attached to the camera delivering the final frame for
    // the current scene, and the look up to date. Cheap to re-run.
    internal sealed class ScreenEffectHost
    {
        private SimScreenEffect effect;

        /// <summary>
        /// Safe to call every frame. When the final camera changes, the component moves with it.
        /// </summary>
        internal void Update(string scene, ScreenLook look)
        {
            if (!look.Any)
            {                               // nothing to draw: no camera should pay for the effect
                Detach();
                return;
            }
            Camera cam = FinalCamera(scene);
            if (cam == null)
            {
                Detach();
                return;
            }

            // effect also compares equal to null after Unity destroyed it together with its
            // camera.
            if (effect == null || effect.gameObject != cam.gameObject)
            {
                Detach();
                // An existing component on the camera is reused, since DisallowMultipleComponent
                // forbids a second one.
                effect = cam.gameObject.GetComponent<SimScreenEffect>();
                if (effect == null)
                    effect = cam.gameObject.AddComponent<SimScreenEffect>();
                Log.Detail("Screen effect attached to camera '" + cam.name + "'.");
            }
            effect.Look = look;
        }

        internal void Detach()
        {
            // Unity defers Destroy to the end of the frame, so the component may still render
            // once.
            if (effect != null)
                Object.Destroy(effect);
            effect = null;
        }

        // The camera that renders the final image for the scene: the scaled-space camera in map
        // view, the IVA camera inside a vessel, otherwise the main camera.
        private static Camera FinalCamera(string scene)
        {
            // Scene names not listed here fall back to Camera.main, which may be null.
            switch (scene)
            {
                case "Map":
                    var scaledCamera = ScaledCamera.Instance;
                    return scaledCamera != null ? scaledCamera.cam : null;
                case "Internal":
                    var internalCamera = InternalCamera.Instance;
                    return internalCamera != null ? internalCamera.GetComponent<Camera>() : null;
                default:
                    return Camera.main;
            }
        }
    }
}
