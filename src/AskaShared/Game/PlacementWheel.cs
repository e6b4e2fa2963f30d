using System;
using UnityEngine;
using UnityEngine.InputSystem;
using SSSGame;

namespace AskaShared.Game
{
    /// <summary>
    /// The one place the placement rotation is received and saved, whichever mod is using it.
    ///
    /// <para>
    /// While a tool is active the game's own camera zoom is switched off, so the wheel turns the object
    /// instead of zooming, and it is switched back on when the tool ends. The angle is saved once the
    /// wheel has been quiet for a moment rather than on every notch.
    /// </para>
    /// </summary>
    public sealed class PlacementWheel
    {
        private const float SaveQuietSeconds = 0.3f;

        private readonly Action _save;
        private InputAction _zoom;
        private InputAction _look;
        private bool _zoomBlocked;
        /// <summary>
        /// -1 means no save is pending. Any other value is the unscaled time at which the save
        /// fires.
        /// </summary>
        private float _saveDue = -1f;

        public PlacementWheel(Action save)
        {
            _save = save ?? throw new ArgumentNullException(nameof(save));
        }

        /// <summary>Whether either Alt key is held.</summary>
        public static bool AltHeld =>
            Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        /// <summary>Call from the tool's <c>Initialize()</c>, after the game's controls exist.</summary>
        public void Begin()
        {
            // With no controls yet, both actions stay null and Tick leaves the camera zoom alone.
            Controls controls = SSSGame.InputManager.controls;
            _zoom = controls?.m_Camera_CameraZoom;
            _look = controls?.m_Camera_Look;
        }

        /// <summary>Call when the tool <b>stops being the active one</b>, from its <c>OnDestroy()</c>.
        /// Gives the game its zoom back if it was blocked and the camera look is on, and saves a
        /// pending angle.</summary>
        public void End()
        {
            // Zoom is enabled again only if this wheel disabled it and the look action is on.
            // Otherwise a blocked zoom stays disabled.
            if (_zoomBlocked && _look != null && _look.enabled)
                _zoom.Enable();

            _zoomBlocked = false;
            _zoom = null;
            _look = null;
            // This saves only if a save is pending.
            SaveNow();
        }

        /// <summary>
        /// OnUpdate's work: the game's own zoom has to be off (it zooms the camera <b>and</b> moves the
        /// object), and a debounced save has to be able to fire while idle.
        /// </summary>
        /// <returns>The wheel's direction this frame: -1, 0 or 1.</returns>
        public int Tick()
        {
            // This is checked every tick, so the zoom is switched off again whenever it comes back
            // on while the tool is active.
            if (_zoom != null && _zoom.enabled)
            {
                _zoom.Disable();
                _zoomBlocked = true;
            }

            // Unscaled time is used, so a time scale of zero doesn't hold the save back.
            if (_saveDue >= 0f && Time.unscaledTime >= _saveDue)
                SaveNow();

            // Any scroll amount becomes one step per frame. For example, a delta of 3 or 120 both
            // give 1.
            return Math.Sign(Input.mouseScrollDelta.y);
        }

        /// <summary>Remember the angle, but not once per notch: the save runs once the wheel has been
        /// quiet for <see cref="SaveQuietSeconds"/>, or when the tool ends.</summary>
        public void SaveWhenSettled()
        {
            // Each call pushes the deadline back, so the save fires 0.3 s after the last notch.
            _saveDue = Time.unscaledTime + SaveQuietSeconds;
        }

        private void SaveNow()
        {
            if (_saveDue < 0f) return;

            // The deadline is cleared before saving, so a save that throws is not retried every
            // frame.
            _saveDue = -1f;
            _save();
        }
    }
}
