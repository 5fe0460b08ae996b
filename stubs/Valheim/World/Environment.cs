// Stand-in for Valheim's environment: EnvMan (day length, environments, forced weather, wind),
// EnvSetup, random events (RandEventSystem, RandomEvent) and the creature spawn switch
// (SpawnSystem).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// Game seconds in one day.
    public long m_dayLengthSec = 1800;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    /// The environment forced by `env`, "" when the world picks.
    public string m_debugEnv = "";
    /// The wind is set by `wind`.
    public bool m_debugWind;

    private EnvSetup m_currentEnv;
    private float m_debugWindAngle;
    private float m_debugWindIntensity = 1f;
    private const float NaturalWindAngle = 135f;
    private const float NaturalWindIntensity = 0.5f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// The day a time falls on, counting from 0.
    public int GetDay(double time) => (int)Math.Floor(time / Math.Max(1L, m_dayLengthSec));

    /// The forced environment, else the world's own weather (at first the first of the list).
    public EnvSetup GetCurrentEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_environments.FirstOrDefault(e => e.m_name == m_debugEnv);
        return m_currentEnv ?? m_environments.FirstOrDefault();
    }

    /// The weather turns by itself; false when there is no such environment.
    internal bool SetNaturalEnvironment(string name)
    {
        EnvSetup env = m_environments.FirstOrDefault(e => e.m_name == name);
        if (env == null) return false;
        m_currentEnv = env;
        return true;
    }

    /// Where the wind blows to, as a unit vector (compass bearing from +Z toward +X).
    public Vector3 GetWindDir()
    {
        double angle = (m_debugWind ? m_debugWindAngle : NaturalWindAngle) * Math.PI / 180.0;
        return new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle));
    }

    public float GetWindIntensity() => m_debugWind ? m_debugWindIntensity : NaturalWindIntensity;

    internal void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    internal void ResetDebugWind() => m_debugWind = false;
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    /// Seconds it lasts, and seconds it has run.
    public float m_duration = 60f;
    public float m_time;

    internal Vector3 m_pos;

    internal RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

/// The world's random events (raids): the known ones and the one running.
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    private RandomEvent m_randomEvent;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time >= m_randomEvent.m_duration)
        {
            Stubs.Host.Game($"event {m_randomEvent.m_name} ended");
            m_randomEvent = null;
        }
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public bool HaveEvent(string name) => m_events.Any(e => e != null && e.m_name == name);

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent known = m_events.FirstOrDefault(e => e != null && e.m_name == name);
        if (known == null) return;
        m_randomEvent = known.Clone();
        m_randomEvent.m_time = 0f;
        m_randomEvent.m_pos = pos;
        Stubs.Host.Game($"event {name} started at {Mathf.RoundToInt(pos.x)} {Mathf.RoundToInt(pos.z)}");
    }

    /// Starts one of the enabled events, picked at random, near the local player.
    public void StartRandomEvent()
    {
        var enabled = m_events.Where(e => e != null && e.m_enabled).ToList();
        if (enabled.Count == 0) return;
        Vector3 at = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        SetRandomEventByName(enabled[UnityEngine.Random.Range(0, enabled.Count)].m_name, at);
    }

    public void ResetRandomEvent()
    {
        if (m_randomEvent != null) Stubs.Host.Game($"event {m_randomEvent.m_name} stopped");
        m_randomEvent = null;
    }
}

/// Spawns the world's creatures; `nospawn` switches it off.
public class SpawnSystem : MonoBehaviour
{
    public static bool m_nospawn;
}
