using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.Controllers;

namespace AskaShared.Game
{
	/// <summary>
	/// An explicit move of the player through the game's own teleport, and a hard-land grace around it.
	///
	/// <para>
	/// Each mod keeps its own hit-testing finder. These two are used by both.
	/// </para>
	///
	/// </summary>
	public static class PlayerTeleport
	{
		/// <summary>Metres above the landing point the character is set down, so it falls onto the
		/// surface rather than appearing inside it.</summary>
		const float DropHeight = 1f;

		/// <summary>Seconds without hard-landing damage after the move.</summary>
		const float HardLandGuardSeconds = 3f;

		/// <summary>Gap between the landing point and the bottom of the box checked for room above it.</summary>
		const float RoomClearance = 0.1f;

		/// <summary>Sets the character down <see cref="DropHeight"/> above a landing point, protected
		/// from hard-landing damage. Returns false when the character is not a player or is already
		/// teleporting.</summary>
		public static bool TryTeleportAbove(Character character, Vector3 ground)
		{
			// Non-player characters cast to null and are refused.
			PlayerCharacter player = character != null ? character.TryCast<PlayerCharacter>() : null;
			PlayerDrive drive = player != null ? player._pd : null;
			if (drive == null || drive.IsTeleporting()) return false;

			PlayerSurvival survival = character.GetComponentInChildren<PlayerSurvival>();
			// The grace starts before the move, so it covers the fall onto the surface. Without
			// PlayerSurvival the move still happens, unprotected.
			if (survival != null) survival.PreventHardLandForSeconds(HardLandGuardSeconds);

			drive.Teleport(new Vector3(ground.x, ground.y + DropHeight, ground.z));
			return true;
		}

		/// <summary>The first collider in the body-sized box above a landing point, if any.
		///
		/// <para>Triggers, the colliders under <paramref name="self"/> and terrain colliders are
		/// ignored.</para>
		/// </summary>
		public static Collider LandingBlocker(PlayerBody body, Vector3 ground, Transform self)
		{
			// The box spans from ground + 0.1 to ground + 0.1 + height. For example, a height of
			// 1.8 puts its centre at ground + 1.0.
			Vector3 center = new Vector3(ground.x, ground.y + RoomClearance + body.Height * 0.5f, ground.z);
			Vector3 half = new Vector3(body.Radius, body.Height * 0.5f, body.Radius);
			// All layers are checked, and triggers are excluded here.
			Il2CppReferenceArray<Collider> hits = Physics.OverlapBox(center, half, Quaternion.identity,
				~0, QueryTriggerInteraction.Ignore);

			for (int i = 0; i < hits.Length; i++)
			{
				Collider hit = hits[i];
				// IsChildOf is also true for self itself. Terrain is skipped so the ground under
				// the point never counts as a blocker. The first match is returned in the order
				// the physics query gives, not the nearest.
				if (hit != null && !hit.transform.IsChildOf(self) && hit.GetIl2CppType().Name != "TerrainCollider")
					return hit;
			}
			return null;
		}
	}
}
