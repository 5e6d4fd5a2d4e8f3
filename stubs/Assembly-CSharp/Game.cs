// Stand-in for the game's own classes (Assembly-CSharp): the methods that the mod patches, each
// doing the plain thing its name says. Parameter damageInfo keeps its name: Harmony binds the
// mod's prefix argument by it.
using System;
using Il2CppKeepsake;
using UnityEngine;

namespace Il2Cpp
{
    public class HealthComponent_Base : Component
    {
        public float Health = 100f;

        public void SetHealth(float health) { Health = health; }

        public void NetSetHealthServer(float health) { Health = health; }

        public void DealDamage(float damageToDeal) { Health -= damageToDeal; }

        public void DoHealthModificationOnOthers(float healthModification) { Health += healthModification; }
    }

    public class DamageComponent : Component
    {
        public bool TakeDamage(DamageInfo damageInfo)
        {
            GetComponentInParent<HealthComponent_Base>().DealDamage(damageInfo.m_Damage);
            return true;
        }
    }

    public enum DamageType
    {
        Generic,
        Fall,
        Fire,
        Electric
    }

    public class DamageInfo
    {
        public float m_Damage;
        public DamageType m_DamageType;
        public Component m_DamageSender;
    }

    public class HurtTrigger : Component
    {
        public float m_Damage;
        public DamageType m_DamageType;
        public bool m_DefeatPlayerOnKill;

        public void TriggerOnOnPlayerEntered(PlayerController player)
        {
            player.gameObject.GetComponent<DamageComponent>().TakeDamage(
                new DamageInfo { m_Damage = m_Damage, m_DamageType = m_DamageType, m_DamageSender = this });
        }
    }
}

namespace Il2CppKeepsake
{
    public class PlayerController : Component
    {
        public float m_DistanceFromShip;

        public void KillLocalPlayer() { gameObject.GetComponent<Il2Cpp.HealthComponent_Base>().Health = 0f; }
    }

    public class KillTrigger : Component
    {
        public void TriggerOnOnPlayerEntered(PlayerController player) { player.KillLocalPlayer(); }
    }

    public class PlayerRespawnTrigger : Component
    {
        public void Handle_PlayerEntered(PlayerController player) { player.m_DistanceFromShip = 0f; }
    }
}

namespace Il2CppKeepsake.PlayerTurnBackBounds
{
    public class PlayerTurnBackBoundsController : Component
    {
        public PlayerController m_Player;
        public float m_MaxDistance;

        public void SafeUpdate()
        {
            if (m_Player.m_DistanceFromShip <= m_MaxDistance) return;
            ShowAnnouncement();
            TeleportPlayerBackToShip();
        }

        public void ShowAnnouncement() { Console.WriteLine("Too far from the ship: turn back"); }

        public void TeleportPlayerBackToShip() { m_Player.m_DistanceFromShip = 0f; }
    }
}
