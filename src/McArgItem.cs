using System.Collections.Generic;

namespace McRoomLauncher
{
    /// <summary>
    /// One entry of arguments.game / arguments.jvm: its values, used when the rules allow.
    /// </summary>
    public class McArgItem
    {
        public List<string> Values = new List<string>();
        public List<McRule> Rules = new List<McRule>();
    }
}
