/*
 * Keeps per-player records of which runes and equipment instances already carry inscription
 * visuals, so callers can run the sync on every update and redress only when something differs.
 * Weapon slots go through Sync, which swaps the glow on a change and otherwise only refreshes its
 * charge; SyncBlade then manages the particle blade on hand-held items. Armor slots go through
 * SyncArmor, which compares the current VisEquipment instances with a stored copy. TrackCharges
 * keeps the previous charges so it can detect a drop to zero and start a timed flare, which
 * WeaponFlare and ArmorFlare read back. SyncSparks toggles one lazily created spark system, and
 * OnDestroy removes it.
 */
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Inscriptions
{
    // Per-player inscription cache and dress bookkeeping, kept on a native MonoBehaviour.
    public sealed class InscriptionDressState : MonoBehaviour
    {
        /// <summary>
        /// Weapon arrays hold four entries and armor arrays three, indexed by the caller's slot
        /// number; each entry is what was last dressed and is compared with the next call's
        /// arguments.
        /// </summary>
        private readonly RuneDef[] _runes = new RuneDef[4];
        private readonly GameObject[] _instances = new GameObject[4];
        private readonly RuneGlow[] _glows = new RuneGlow[4];
        /// <summary>
        /// Records whether item glow was on when the slot was dressed, so switching the setting
        /// counts as a change and forces a redress.
        /// </summary>
        private readonly bool[] _surface = new bool[4];
        private readonly bool[] _armorSurface = new bool[3];
        private readonly bool[] _bladed = new bool[4];
        /// <summary>
        /// Set after a blade throws; it blocks further blade attempts for that slot until Sync sees
        /// a new instance or rune and clears it.
        /// </summary>
        private readonly bool[] _broken = new bool[4];
        /// <summary>
        /// Rune and colour last written to the blade material, so RecolourBlade runs again only
        /// when one of them differs.
        /// </summary>
        private readonly RuneDef[] _bladeRune = new RuneDef[4];
        private readonly Color32[] _bladeColour = new Color32[4];
        private readonly RuneDef[] _armorRunes = new RuneDef[3];

        // Instance lists are cloned so the array never aliases the live VisEquipment list.
        private readonly System.Collections.Generic.List<GameObject>[] _armorInstances =
            { new System.Collections.Generic.List<GameObject>(), new System.Collections.Generic.List<GameObject>(),
              new System.Collections.Generic.List<GameObject>() };
        private readonly System.Collections.Generic.List<ArmorGlow>[] _armorGlows =
            { new System.Collections.Generic.List<ArmorGlow>(), new System.Collections.Generic.List<ArmorGlow>(),
              new System.Collections.Generic.List<ArmorGlow>() };
        /// <summary>
        /// Reused by InstancesOf so no list is allocated per call; its contents are valid only
        /// until the next call.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> _scratch =
            new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// -1 means no charge has been seen yet, so the first TrackCharges call can never flare.
        /// </summary>
        private int _lastCharge = -1;
        private int _lastArmorCharge = -1;
        /// <summary>
        /// Starting far in the past makes both flares read 0 until a real flare is recorded.
        /// </summary>
        private float _weaponFlareAt = -100f;
        private float _armorFlareAt = -100f;
        private ParticleSystem _sparks;
        private bool _sparksOn;
        private Player _wearer;
        private bool _wearerKnown;
        private const float FlareSeconds = 0.8f;

        internal Character Wearer
        {
            get
            {
                // The lookup runs once; a missing Player is cached as null too and is never looked
                // up again.
                if (!_wearerKnown)
                {
                    _wearer = GetComponent<Player>();
                    _wearerKnown = true;
                }
                return _wearer;
            }
        }

        internal float WeaponFlare { get { return Flare(_weaponFlareAt); } }
        internal float ArmorFlare { get { return Flare(_armorFlareAt); } }

        private static float Flare(float at)
        {
            // Falls linearly from 1 at the flare moment to 0 after FlareSeconds: 0.4 s after a
            // flare gives 1 - 0.4/0.8 = 0.5, and 0.8 s or more clamps to 0.
            return Mathf.Clamp01(1f - (Time.time - at) / FlareSeconds);
        }

        // Flares when a charge is spent down to zero while the inscription stays in place.
        internal void TrackCharges(int charge, int armorCharge, int packed, int armorPacked, Color colour)
        {
            // A flare needs the previous charge above zero, the new charge at zero and a nonzero
            // packed value; a drop from 3 to 0 with packed 0 stays silent, because the inscription
            // is no longer there.
            if (_lastCharge >= 0 && _lastCharge > 0 && charge == 0 && packed != 0)
            {
                _weaponFlareAt = Time.time;
                GearFx.Spray(WeaponPoint(), colour, FlareSeconds);
            }
            if (_lastArmorCharge >= 0 && _lastArmorCharge > 0 && armorCharge == 0 && armorPacked != 0)
            {
                _armorFlareAt = Time.time;
                GearFx.Spray(transform.position + Vector3.up * 1.1f, colour, 1f);
            }
            // Stored after the checks so the next call compares against this call's values.
            _lastCharge = charge;
            _lastArmorCharge = armorCharge;
        }

        private Vector3 WeaponPoint()
        {
            // Uses the first slot that holds both an instance and a rune; if none does, it falls
            // back to a point 1.1 units above this object.
            for (int i = 0; i < _instances.Length; i++)
            {
                if (_instances[i] != null && _runes[i] != null)
                    return _instances[i].transform.position;
            }
            return transform.position + Vector3.up * 1.1f;
        }

        // Diff-based weapon-rune application. Returns true when a visible change was made.
        internal bool Sync(int slot, RuneDef rune, GameObject instance, bool hand, int quality,
               float fraction, Color colour, float flare)
        {
            // Compares by identity: the same instance and rune with the same glow setting only
            // refresh, while a new instance object redresses even for the same item.
            bool unchanged = _instances[slot] == instance && _runes[slot] == rune
                && _surface[slot] == InscriptionsFeature.ItemGlowOn;
            if (unchanged)
            {
                if (_glows[slot] != null)
                    _glows[slot].SetCharge(fraction, colour, flare, false);
                // An unchanged slot still goes through SyncBlade, which can add or remove the
                // blade when the particle setting or the hand flag changes.
                return SyncBlade(slot, rune, instance, hand, fraction, colour);
            }

            bool changed = false;
            // Old visuals are torn down before the fields are overwritten, while _instances still
            // points at the object the blade was attached to.
            if (_glows[slot] != null)
            {
                _glows[slot].Undress();
                changed = true;
            }
            if (_bladed[slot])
            {
                if (_instances[slot] != null)
                    CalneVio.Core.Vfx.RuneBlade.Remove(_instances[slot]);
                _bladed[slot] = false;
                changed = true;
            }
            _glows[slot] = null;
            // A new dressing gets a fresh blade attempt.
            _broken[slot] = false;
            _instances[slot] = instance;
            _runes[slot] = rune;
            _surface[slot] = InscriptionsFeature.ItemGlowOn;
            if (rune != null && instance != null)
            {
                // Dress can return null; the slot is still recorded, but no glow change is
                // reported.
                _glows[slot] = InscriptionGlow.Dress(instance, rune, hand, quality, fraction, colour);
                if (_glows[slot] != null)
                    changed = true;
            }
            changed |= SyncBlade(slot, rune, instance, hand, fraction, colour);
            return changed;
        }

        // Hand-held inscribed mesh-blade emission. Anything else clears a blade that is showing.
        private bool SyncBlade(int slot, RuneDef rune, GameObject instance, bool hand,
               float fraction, Color colour)
        {
            // Any of these conditions means no blade; a change is reported only when a showing
            // blade had to be removed.
            if (!hand || rune == null || instance == null || !InscriptionsFeature.RuneParticlesOn)
            {
                if (!_bladed[slot])
                    return false;
                if (instance != null)
                    CalneVio.Core.Vfx.RuneBlade.Remove(instance);
                _bladed[slot] = false;
                return true;
            }
            if (_broken[slot])
                return false;

            // True only on the first successful apply; later calls update the blade with the new
            // fraction but return false.
            bool applying = !_bladed[slot];
            try
            {
                if (applying)
                    InscriptionGlow.EnsureMeshProxy(instance);
                CalneVio.Core.Vfx.RuneBlade.Apply(instance, rune.Id, fraction);
                _bladed[slot] = true;

                // Colour is kept up to date only while the blade is showing, and only on a change.
                Color32 key = colour;
                if (applying || _bladeRune[slot] != rune || !_bladeColour[slot].Equals(key))
                {
                    RecolourBlade(instance, colour);
                    _bladeRune[slot] = rune;
                    _bladeColour[slot] = key;
                }
                return applying;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Runic: rune particles on '" + instance.name
                    + "' failed (visuals only): " + ex.Message);
                // The slot is marked broken and any partly built blade is removed, with a second
                // failure ignored; the return is the _bladed flag as it stands.
                _broken[slot] = true;
                try { CalneVio.Core.Vfx.RuneBlade.Remove(instance); } catch { }
                return _bladed[slot];
            }
        }

        private static void RecolourBlade(GameObject instance, Color colour)
        {
            // With no material for this colour, the blade keeps its current material.
            Material mat = CalneVio.Core.Vfx.RuneMaterials.Get(colour);
            if (mat == null)
                return;

            // Searches inactive children too, and touches only renderers on objects named
            // Runic_RuneBlade, so other particle systems on the item are left alone.
            ParticleSystemRenderer[] rends = instance.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] != null && rends[i].gameObject.name == "Runic_RuneBlade")
                    rends[i].sharedMaterial = mat;
            }
        }

        // Armor glow diffing. Instance identity is the change signal.
        private System.Collections.Generic.List<GameObject> InstancesOf(VisEquipment vis, int slot)
        {
            // The helmet adds at most one instance; chest and legs come from lists, with null
            // entries dropped.
            _scratch.Clear();
            if (slot == InscriptionSync.ArmorHelmet)
            {
                if (vis.m_helmetItemInstance != null)
                    _scratch.Add(vis.m_helmetItemInstance);
            }
            else
            {
                var instances = slot == InscriptionSync.ArmorChest ? vis.m_chestItemInstances : vis.m_legItemInstances;
                if (instances != null)
                {
                    foreach (var instance in instances)
                    {
                        if (instance != null)
                            _scratch.Add(instance);
                    }
                }
            }
            return _scratch;
        }

        private static bool SameInstances(System.Collections.Generic.List<GameObject> a,
                                          System.Collections.Generic.List<GameObject> b)
        {
            // Order matters: the same objects in a different order count as different.
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        // An unchanged slot only refreshes its glows and reports no change.
        internal bool SyncArmor(int slot, RuneDef rune, VisEquipment vis,
               Color colour, float level, float flare)
        {
            // This is the shared scratch list; it is copied into _armorInstances below before any
            // later call can reuse it.
            var instances = InstancesOf(vis, slot);
            bool surface = InscriptionsFeature.ItemGlowOn;
            bool unchanged = _armorRunes[slot] == rune && _armorSurface[slot] == surface
                && SameInstances(_armorInstances[slot], instances);
            if (unchanged)
            {
                // An unchanged slot reapplies colour, level and flare to each of its glows.
                foreach (var glow in _armorGlows[slot])
                {
                    if (glow != null)
                        glow.Apply(colour, level, flare, false);
                }
                return false;
            }

            bool changed = false;
            foreach (var glow in _armorGlows[slot])
            {
                if (glow != null)
                {
                    glow.Undress();
                    changed = true;
                }
            }
            _armorGlows[slot].Clear();

            // Rune, setting and instances are stored even when nothing is dressed, so a bare slot
            // with glow off is not redone on every call.
            _armorRunes[slot] = rune;
            _armorSurface[slot] = surface;
            _armorInstances[slot].Clear();
            _armorInstances[slot].AddRange(instances);

            // With glow off or no rune the slot ends with no glows, and it reports a change only
            // if old glows were removed.
            if (rune != null && surface)
            {
                foreach (var instance in instances)
                {
                    var dressed = ArmorGlow.Dress(instance, colour, level, flare);
                    if (dressed != null)
                    {
                        _armorGlows[slot].Add(dressed);
                        changed = true;
                    }
                }
            }
            return changed;
        }

        // Sparks on a fully inscribed, nearly charged class set. Emission is switched off
        // rather than the system destroyed.
        internal void SyncSparks(VisEquipment vis, int armorPacked, int armorCharge,
               int armorNeeded, Color colour)
        {
            bool wanted = false;
            if (InscriptionsFeature.RuneParticlesOn)
            {
                // A missing intensity setting counts as on; only an explicit value of 0 or below
                // blocks sparks.
                if (InscriptionsFeature.GlowIntensity == null
                    || InscriptionsFeature.GlowIntensity.Value > 0f)
                {
                    // Needs at least one charge and no more than one short of full: with
                    // armorNeeded 5, charges 4 and 5 qualify, and with armorNeeded 1 the >= 1 test
                    // still demands a charge. All three armor slots must carry an inscription.
                    if (armorCharge >= 1 && armorCharge >= armorNeeded - 1
                        && InscriptionSync.ArmorSlot(armorPacked, InscriptionSync.ArmorHelmet) != 0
                        && InscriptionSync.ArmorSlot(armorPacked, InscriptionSync.ArmorChest) != 0
                        && InscriptionSync.ArmorSlot(armorPacked, InscriptionSync.ArmorLegs) != 0)
                    {
                        wanted = InscriptionSync.ClassSetOf(vis) != null;
                    }
                }
            }

            if (wanted)
            {
                if (_sparks == null)
                {
                    // If creation fails, the method returns and tries again on the next call that
                    // wants sparks. A newly created system is marked on, so the enable-and-Play
                    // branch below is skipped for it.
                    _sparks = GearFx.Sparks(transform, colour);
                    _sparksOn = _sparks != null;
                    if (_sparks == null)
                        return;
                }
                GearFx.SetSparkColour(_sparks, colour);
                if (!_sparksOn)
                {
                    var em = _sparks.emission;
                    em.enabled = true;
                    _sparks.Play();
                    _sparksOn = true;
                }
            }
            else if (_sparks != null && _sparksOn)
            {
                // Only emission is disabled, so particles already emitted can finish and the same
                // system is reused when sparks are wanted again.
                var em = _sparks.emission;
                em.enabled = false;
                _sparksOn = false;
            }
        }


        private void OnDestroy()
        {
            // The spark system's GameObject is destroyed together with this component.
            if (_sparks != null)
                Object.Destroy(_sparks.gameObject);
        }
    }
}
