/*
 * Holds a set of public mutable settings values with no logic or defaults, so strings and OnlyIds
 * stay null until assigned.
 */
using System.Collections.Generic;

namespace WindowsPrivacy
{
    public class GuiOptions
    {
        public string SelectionFile;
        public string TargetSid;
        public string Lang;
        public string ShotPath;
        public string ShotItem;
        public int ShotWidth;
        public int ShotHeight;
        public bool OnlyProblems;
        public string SimpleAction;
        public List<string> OnlyIds;
    }
}
