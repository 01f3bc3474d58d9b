// Stand-in for the world's part in Heimdall's aett: a blow landing on a character (what wards, bark and need-fire answer).
namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddHeimdallCommands()
        {
            AddCommand("hit", a =>
            {
                global::Character target = FindCharacter(a[1]);
                target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = F(a[2]) }, m_point = target.GetCenterPoint() });
                Tick(1);
            });
        }
    }
}
