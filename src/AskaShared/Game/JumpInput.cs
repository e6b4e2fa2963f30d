using UnityEngine.InputSystem;

namespace AskaShared.Game;

/// <summary>
///   The game's jump control, looked up the first time it is asked for and then cached, for the tools that act on a
///   jump press.
/// </summary>
public static class JumpInput
{
    private static InputAction _jump;

    /// <summary>Forget the cached action, so the next world's control is looked up afresh.</summary>
    public static void ResetForWorld() => _jump = null;

    /// <summary>True on the frame the jump control is pressed; false until the control exists to ask.</summary>
    public static bool PressedThisFrame()
    {
        if (_jump == null)
        {
            // Controls may not exist yet early in loading. _jump then stays null, so the lookup is
            // retried on the next call.
            Controls controls = SSSGame.InputManager.controls;
            if (controls == null)
            {
                return false;
            }
            _jump = controls.m_LandCharacter_Jump;
        }
        // The action itself may be absent. In that case nothing is cached, and the next call looks
        // it up again.
        return _jump != null && _jump.WasPressedThisFrame();
    }
}
