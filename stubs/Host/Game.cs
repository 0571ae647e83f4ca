/*
 * Stand-in for the game's own types (global namespace): the local player's challenges, the artifact manager's spawned
 * count, the run with its cycle, the scroll chests on the map, the chest events and the spell slots display. They
 * hold what the host program sets; the game's logic is not rebuilt.
 */
using System.Collections.Generic;
using UnityEngine;

public enum ChallengeId { ChargerQuest1, ChargerQuest2, RepeatingScrollRemover }

public class SingletonPersistent<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; set; }
}

public class NetworkSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    /// <summary>Null while no such object lives, e.g. RunManager outside a run.</summary>
    public static T Instance { get; set; }
}

public class ChallengeManager
{
    readonly HashSet<ChallengeId> _completed = new();
    public bool IsCompleted(ChallengeId id) => _completed.Contains(id);
    public void SetCompleted(ChallengeId id, bool completed) { if (completed) _completed.Add(id); else _completed.Remove(id); }
}

public class LocalPlayer : SingletonPersistent<LocalPlayer>
{
    readonly ChallengeManager _challenges = new();
    public ChallengeManager GetChallengeManager() => _challenges;
}

public class ArtifactManager : NetworkSingleton<ArtifactManager>
{
    public int spawnedArtifacts;
    public int GetAmountOfSpawnedArtifacts() => spawnedArtifacts;
}

/// <summary>The current run: its cycle, from 1, and the seconds since that cycle began.</summary>
public class RunManager : NetworkSingleton<RunManager>
{
    public int Cycle { get; set; } = 1;
    public float CycleTime { get; set; }
}

/// <summary>A scroll chest on the map; opening it destroys it.</summary>
public class ArtifactChest : MonoBehaviour { }

public class SpellSlotsDisplay : MonoBehaviour { }

public class RunEvent : ScriptableObject
{
    public float minStartTime, maxStartTime;
}

public class ArtifactRunEvent : RunEvent { }
public class RepeatingArtifactRunEvent : ArtifactRunEvent { }

public static class RunEventRepository
{
    static readonly List<RunEvent> Events = new();
    /// <summary>The level's run events.</summary>
    public static List<RunEvent> Get() => Events;
}
