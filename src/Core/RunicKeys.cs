namespace CalneVio.Core
{
    // The default cast key labels: Alt+1..4 for spells (Alt because plain digits are the vanilla
    // hotbar) and Alt+B for the library.
    public static class RunicKeys
    {
        public static readonly string[] SlotLabels = { "Alt+1", "Alt+2", "Alt+3", "Alt+4" };

        // Index-safe lookup: out-of-range indices give an empty label.
        public static string Slot(int index)
        {
            // A negative or too-large index gives "" rather than throwing.
            if (index < 0 || index >= SlotLabels.Length) return "";
            return SlotLabels[index];
        }

        public static string BookLabel = "Alt+B";
    }
}
