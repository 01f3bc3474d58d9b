// Stand-in for the world's part in Freyr's jobs: another player's machine puts on an item or sends the server a Runic
// message.
using System.Globalization;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddFreyrCommands()
        {
            // !wear NAME ITEM: that player puts the item on (what the others see on their character).
            AddCommand("wear", a =>
            {
                var other = (Humanoid)FindCharacter(a[1]);
                if (other.EquipItem(ObjectDB.instance.GetItemPrefab(a[2]).GetComponent<ItemDrop>().m_itemData.Clone())) HostLog.Print("[inv] " + other.GetHoverName() + " wears " + a[2]);
                Tick(1);
            });
            // !send NAME MESSAGE ARG...: a number goes as an int, @NAME as that character's id, anything else as a string.
            AddCommand("send", a =>
            {
                var pkg = new ZPackage();
                for (int i = 3; i < a.Length; i++)
                {
                    if (a[i].StartsWith("@")) pkg.Write(FindCharacter(a[i].Substring(1)).GetZDOID());
                    else if (int.TryParse(a[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) pkg.Write(n);
                    else pkg.Write(a[i]);
                }
                _peers[a[1]].m_rpc.m_remote.Invoke(a[2], pkg);
                Tick(2);
            });
        }
    }
}
