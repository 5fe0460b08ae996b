// Stand-in for Valheim's status effects: the StatusEffect assets ObjectDB lists (copied onto a
// character by SEMan) and the kinds the plug-in tells apart by type name. The time an effect has
// run advances with the frames; an effect with a time to live ends by itself.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    /// Seconds it lasts; 0 lasts until removed.
    public float m_ttl;

    /// Seconds it has run on its character.
    internal float Time;

    internal int NameHash => name.GetStableHashCode();

    public float GetRemaningTime() => m_ttl - Time;

    public void ResetTime() => Time = 0f;

    /// The copy a character carries, named like the asset.
    internal StatusEffect Copy()
    {
        var copy = (StatusEffect)System.Activator.CreateInstance(GetType());
        copy.name = name;
        copy.m_name = m_name;
        copy.m_tooltip = m_tooltip;
        copy.m_icon = m_icon;
        copy.m_ttl = m_ttl;
        return copy;
    }
}

public class SE_Poison : StatusEffect
{
}

public class SE_Burning : StatusEffect
{
}

public class SE_Puke : StatusEffect
{
}
