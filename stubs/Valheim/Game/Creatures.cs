// Stand-in for Valheim's creatures: the AI (which does nothing of its own here but can be stopped),
// taming, the loot a creature drops when it dies, ragdolls, breeding and growing up.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private ZNetView m_nview;
    internal bool Moving;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// The owner runs the AI each physics step.
    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    /// One step of thinking; true when it ran. Here a creature only keeps moving about.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        Moving = true;
        return true;
    }

    public void StopMoving() => Moving = false;
}

public class Tameable : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tame()
    {
        var character = GetComponent<Character>();
        if (!character || character.Tamed) return;
        character.Tamed = true;
        Host.Game($"{character.DisplayName} is tamed");
    }

    internal void TameNow() => Tame();
}

/// What a creature drops when it dies.
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();

    internal void DropLoot()
    {
        int level = GetComponent<Character>() ? GetComponent<Character>().Level : 1;
        foreach (var drop in m_drops)
        {
            if (drop == null || !drop.m_prefab || Random.Range(0f, 1f) > drop.m_chance) continue;
            var item = drop.m_prefab.GetComponent<ItemDrop>();
            if (!item) continue;
            int amount = Mathf.Max(drop.m_amountMin, Mathf.Min(drop.m_amountMax, drop.m_amountMin + (int)Random.Range(0f, drop.m_amountMax - drop.m_amountMin + 1)));
            if (drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount) amount *= level;
            if (amount <= 0) continue;
            var data = item.m_itemData.Clone();
            data.m_dropPrefab = drop.m_prefab;
            ItemDrop.DropItem(data, amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public class Ragdoll : MonoBehaviour
{
}

/// A tamed creature's offspring: born m_pregnancyDuration seconds after it became pregnant.
public class Procreation : MonoBehaviour
{
    public float m_pregnancyDuration = 60f;
    internal GameObject Offspring;

    private double m_pregnantSince = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_pregnantSince = -1;

    internal void MakePregnant() => m_pregnantSince = Clock.Now;

    private void Update()
    {
        if (m_pregnantSince < 0 || Clock.Now - m_pregnantSince < m_pregnancyDuration) return;
        m_pregnantSince = -1;
        Instantiate(Offspring, transform.position + new Vector3(1f, 0f, 0f), Quaternion.identity);
        Host.Game($"{Clock.Where(this)} gave birth to {Offspring.name}");
    }
}

/// Young: grows into GrownPrefab m_growTime seconds after birth.
public class Growup : MonoBehaviour
{
    public float m_growTime = 3000f;
    internal GameObject GrownPrefab;

    private double m_born;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_born = Clock.Now;

    private void Update()
    {
        if (Clock.Now - m_born < m_growTime) return;
        Host.Game($"{Clock.Where(this)} grew up into {GrownPrefab.name}");
        Instantiate(GrownPrefab, transform.position, transform.rotation);
        ZNetScene.Remove(gameObject);
        enabled = false;
    }
}
