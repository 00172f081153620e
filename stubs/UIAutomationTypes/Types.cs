// Stand-in for Windows' UIAutomationTypes assembly, for Mono on Linux: only what the app's
// DesktopIcons uses, with the same names and values.
namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
    }

    public class AutomationProperty
    {
        public AutomationProperty(string name)
        {
            ProgrammaticName = name;
        }

        public string ProgrammaticName { get; }
    }

    public class ControlType
    {
        public static readonly ControlType List = new ControlType("ControlType.List");
        public static readonly ControlType ListItem = new ControlType("ControlType.ListItem");

        ControlType(string name)
        {
            ProgrammaticName = name;
        }

        public string ProgrammaticName { get; }
    }
}
