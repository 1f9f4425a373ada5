/*
 * Lets a separate collider stand in for a gnome: each IDamageable member forwards to the linked
 * GnomeVitals, which GnomeVitals.CreateHurtbox sets right after adding this component.
 */
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    // Caixa de acerto de tiro e magia. Repassa ao dono (GnomeVitals).
    internal class GnomeHurtbox : MonoBehaviour, IDamageable
    {
        public GnomeVitals Vitals;

        public IDamageable Owner { get { return Vitals; } }
        public NetworkIdentity NetworkIdentity { get { return Vitals == null ? null : Vitals.NetworkIdentity; } }
        public DamageableType Type { get { return DamageableType.Player; } }

        /// <summary>
        /// With Vitals unset, damage is refused, health reads 0 and the identity is null.
        /// </summary>
        public bool CanTakeDamage(DamageType _Type) { return Vitals != null && Vitals.CanTakeDamage(_Type); }
        public float GetHealthPercentage() { return Vitals == null ? 0f : Vitals.GetHealthPercentage(); }
        public void ServerApplyDamage(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker)
        {
            if (Vitals != null) Vitals.ServerApplyDamage(_Damage, _WeaponType, _Attacker);
        }
    }
}
