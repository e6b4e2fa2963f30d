// Stand-in for the game's player (SSSGame, SSSGame.Controllers, SandSailorStudio, SandSailorStudio.Storage):
// the managers, the player manager and the local character with its drive and survival.
using System;
using System.Collections.Generic;
using System.Linq;
using SSSGame.Controllers;
using UnityEngine;
using UnityEngine.Events;

namespace SandSailorStudio
{
    public static class GameManagers
    {
        internal static readonly List<UnityEngine.Object> Managers = new();

        public static bool TryGet<T>(out T manager) where T : UnityEngine.Object
        {
            manager = Managers.OfType<T>().FirstOrDefault(m => m != null);
            return manager != null;
        }
    }
}

namespace SandSailorStudio.Storage
{
    public sealed class StorageManager : MonoBehaviour
    {
        public string ActiveSessionID { get; set; }
    }
}

namespace SSSGame.Controllers
{
    public sealed class PlayerDrive : MonoBehaviour
    {
        private Vector3? _to;

        public bool IsTeleporting() => _to.HasValue;

        /// <summary>The character is moved there on the next frame.</summary>
        public void Teleport(Vector3 position) => _to = position;

        private void Update()
        {
            if (!_to.HasValue) return;
            transform.position = _to.Value;
            _to = null;
        }
    }

    public sealed class PlayerSurvival : MonoBehaviour
    {
        private float _hardLandGraceUntil = -1f;

        public void PreventHardLandForSeconds(float seconds) => _hardLandGraceUntil = Math.Max(_hardLandGraceUntil, Time.time + seconds);

        public bool HardLandPrevented => Time.time < _hardLandGraceUntil;
    }
}

namespace SSSGame
{
    public class Character : MonoBehaviour { }

    public sealed class PlayerCharacter : Character
    {
        public PlayerDrive _pd;
    }

    public sealed class Player : MonoBehaviour
    {
        public PlayerCharacter playerCharacter;
    }

    public sealed class PlayerManager : MonoBehaviour
    {
        public UnityEvent OnPlayerSpawned = new();
        public Player LocalPlayer;
    }
}
