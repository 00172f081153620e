/*
 * Polls the desktop icon list on a thread-pool timer, first at once and then every two seconds,
 * and publishes each icon's screen rectangle, padded outward, through Current. A busy flag drops a
 * tick that arrives while a scan is still running, and a disposed flag stops publishing after
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Automation;

namespace Zenvitia
{
    internal class DesktopIcons : IDisposable
    {
        readonly Timer timer;
        int busy;
        int disposed;
        Rectangle[] current = new Rectangle[0];
        /// <summary>
        /// Each scan replaces the whole array. It starts empty and keeps its last value when a scan
        /// finds no list or throws.
        /// </summary>
        public Rectangle[] Current { get { return Volatile.Read(ref current); } }

        public DesktopIcons()
        {
            timer = new Timer(Scan, null, 0, 2000);
        }

        void Scan(object state)
        {
            if (Interlocked.Exchange(ref busy, 1) != 0) return;
            try
            {
                var list = Win.FindWindowEx(Win.FindWindowEx(Win.Host(), IntPtr.Zero, "SHELLDLL_DefView", null), IntPtr.Zero, "SysListView32", null);
                if (list == IntPtr.Zero) return;
                var children = AutomationElement.FromHandle(list).FindAll(TreeScope.Children,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
                var bounds = new List<Rectangle>();
                foreach (AutomationElement child in children)
                {
                    var rect = child.Current.BoundingRectangle;
                    if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0) continue;
                    var item = Rectangle.FromLTRB(
                        (int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top),
                        (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom));
                    // Bounds are rounded outward, then grown by 8 at each side and 6 above and
                    // below: left 10.4, top 20.6, right 110.2, bottom 100.1 become 10, 20, 111,
                    // 101, then left 2, top 14, 117 wide and 93 high.
                    item.Inflate(8, 6);
                    bounds.Add(item);
                }
                if (Volatile.Read(ref disposed) == 0) Volatile.Write(ref current, bounds.ToArray());
            }
            catch (Exception) { }
            finally { Volatile.Write(ref busy, 0); }
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref disposed, 1);
            timer.Dispose();
        }
    }
}
