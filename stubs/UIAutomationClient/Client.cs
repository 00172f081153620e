// Stand-in for Windows' UIAutomationClient assembly, for Mono on Linux: only what the app's
// DesktopIcons uses. Any window handle stands for the desktop's icon list, whose items are the
// entries of the desktop folder, placed column by column from the top left of the primary
// screen's working area, so icons follow the files a user puts there.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Windows.Automation
{
    public abstract class Condition
    {
    }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; }
        public object Value { get; }
    }

    public class AutomationElementCollection
    {
        readonly AutomationElement[] items;

        internal AutomationElementCollection(AutomationElement[] items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");

        // A desktop icon with its label, as Windows lays them out at 100 %.
        const int IconWidth = 64, IconHeight = 70, CellWidth = 80, CellHeight = 82;

        readonly ControlType type;
        readonly Rect bounds;

        AutomationElement(ControlType type, Rect bounds)
        {
            this.type = type;
            this.bounds = bounds;
        }

        public AutomationElementInformation Current
        {
            get { return new AutomationElementInformation(bounds); }
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                throw new ArgumentException("hwnd");
            return new AutomationElement(ControlType.List, Rect.Empty);
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            if (type == ControlType.List && (scope & TreeScope.Children) != 0)
            {
                var work = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                var rows = Math.Max(1, work.Height / CellHeight);
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var entries = Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToArray() : new string[0];
                for (var i = 0; i < entries.Length; i++)
                    found.Add(new AutomationElement(ControlType.ListItem, new Rect(
                        work.Left + i / rows * CellWidth + (CellWidth - IconWidth) / 2,
                        work.Top + i % rows * CellHeight + (CellHeight - IconHeight) / 2, IconWidth, IconHeight)));
            }
            var property = condition as PropertyCondition;
            return new AutomationElementCollection(found.Where(e => property == null || property.Property != ControlTypeProperty || property.Value == e.type).ToArray());
        }

        public struct AutomationElementInformation
        {
            internal AutomationElementInformation(Rect bounds)
            {
                BoundingRectangle = bounds;
            }

            public Rect BoundingRectangle { get; }
        }
    }
}
