// Stand-in for the world's part in the aett spells: claiming a bed, a blow landing on a character, and a rune's burst
// called as the program calls it.
using CalneVio.Core;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddSpellCommands()
        {
            // !bed X Z: a bed is built there and the player claims it (the spawn point).
            AddCommand("bed", a =>
            {
                GameObject bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), Ground(F(a[1]), F(a[2])), Quaternion.identity);
                bed.GetComponent<Bed>().Interact(Player, false, false);
                Tick(1);
            });
            // !hit NAME|me DAMAGE [ATTACKER|-] [STATUS]: a blunt blow lands on the character (from the attacker, carrying the status effect).
            AddCommand("hit", a =>
            {
                global::Character c = FindCharacter(a[1]);
                var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = -c.transform.forward, m_blockable = true, m_dodgeable = true };
                hit.m_damage.m_blunt = F(a[2]);
                if (a.Length > 3 && a[3] != "-") hit.SetAttacker(FindCharacter(a[3]));
                if (a.Length > 4) hit.m_statusEffectHash = a[4].GetStableHashCode();
                c.Damage(hit);
                Tick(1);
            });
            // !burst RUNE NAME|me POWER [armor]: the rune's burst from an item of that power, on that character.
            AddCommand("burst", a =>
            {
                RuneDef rune = RuneCatalog.Get(a[1]);
                global::Character target = FindCharacter(a[2]);
                SpellRegistry.Get(a[1]).Burst(new BurstContext
                {
                    Owner = Player, Target = target == Player ? null : target, Point = target.GetCenterPoint(), Rune = rune,
                    ItemPower = F(a[3]), SkillFactor = AettSkills.Factor(Player, rune.Aett), FromArmor = a.Length > 4 && a[4] == "armor",
                });
                Tick(1);
            });
        }
    }
}
