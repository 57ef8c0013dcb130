// Stand-in for DevExpress WinForms (XtraEditors tiles, XtraTab), a commercial library that cannot be had here.
// Only the members Unit Master calls: a tile control that paints its groups' items and reports clicks, and a tab control.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public enum TileItemSize { Medium }

    public enum TileItemContentAlignment { TopCenter, MiddleCenter }

    public class TileItemEventArgs : EventArgs
    {
        public TileItem Item { get; set; }
    }

    // A collection that tells its owner of each change, so that the control repaints.
    public class TileCollection<T> : Collection<T>
    {
        private readonly Action<T> attach;
        private readonly Action changed;

        public TileCollection(Action<T> attach, Action changed)
        {
            this.attach = attach;
            this.changed = changed;
        }

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); attach(item); changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); changed(); }
        protected override void ClearItems() { base.ClearItems(); changed(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); attach(item); changed(); }
    }

    public class TileItemElement
    {
        private string text = "";
        internal TileItem Owner;

        public string Text { get => text; set { text = value ?? ""; Owner?.Changed(); } }
        public TileItemContentAlignment TextAlignment { get; set; }

        public string GetXml() => text;
    }

    public class AppearanceObject
    {
        public Font Font { get; set; }
        public Color BackColor { get; set; } = Color.SteelBlue;
    }

    public class TileItemAppearances
    {
        public AppearanceObject Normal { get; } = new AppearanceObject();
    }

    public class TileItem
    {
        private bool isChecked;
        internal TileGroup Group;

        public TileItem()
        {
            Elements = new TileCollection<TileItemElement>(e => e.Owner = this, Changed);
        }

        public TileCollection<TileItemElement> Elements { get; }
        public TileItemSize ItemSize { get; set; }
        public TileItemAppearances AppearanceItem { get; } = new TileItemAppearances();
        public bool Checked { get => isChecked; set { isChecked = value; Changed(); } }
        public object Tag { get; set; }

        internal void Changed() => Group?.Control?.Invalidate();
    }

    public class TileGroup
    {
        internal TileControl Control;

        public TileGroup()
        {
            Items = new TileCollection<TileItem>(i => i.Group = this, () => Control?.Invalidate());
        }

        public TileCollection<TileItem> Items { get; }
    }

    public class TileControl : Control
    {
        private const int TileWidth = 150, TileHeight = 100, Gap = 8;

        public TileControl()
        {
            Groups = new TileCollection<TileGroup>(g => g.Control = this, Invalidate);
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        public TileCollection<TileGroup> Groups { get; }

        public event EventHandler<TileItemEventArgs> ItemClick;

        private void VisitTiles(Func<TileItem, Rectangle, bool> visit)
        {
            int columns = Math.Max(1, (Width - Gap) / (TileWidth + Gap)), index = 0;
            foreach (TileGroup group in Groups)
            {
                foreach (TileItem item in group.Items)
                {
                    var bounds = new Rectangle(Gap + index % columns * (TileWidth + Gap), Gap + index / columns * (TileHeight + Gap), TileWidth, TileHeight);
                    index++;
                    if (visit(item, bounds))
                    {
                        return;
                    }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            VisitTiles((item, bounds) =>
            {
                using (var brush = new SolidBrush(item.AppearanceItem.Normal.BackColor))
                {
                    e.Graphics.FillRectangle(brush, bounds);
                }
                Font font = item.AppearanceItem.Normal.Font ?? Font;
                foreach (TileItemElement element in item.Elements)
                {
                    var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = element.TextAlignment == TileItemContentAlignment.TopCenter ? StringAlignment.Near : StringAlignment.Center };
                    e.Graphics.DrawString(element.Text, font, Brushes.White, Rectangle.Inflate(bounds, -4, -6), format);
                }
                return false;
            });
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            TileItem clicked = null;
            VisitTiles((item, bounds) => (clicked = bounds.Contains(e.Location) ? item : null) != null);
            if (clicked != null)
            {
                ItemClick?.Invoke(this, new TileItemEventArgs { Item = clicked });
            }
        }
    }
}

namespace DevExpress.XtraTab
{
    public class XtraTabPage : TabPage
    {
    }

    public class XtraTabControl : TabControl
    {
        public XtraTabPage SelectedTabPage { get => SelectedTab as XtraTabPage; set => SelectedTab = value; }
    }
}
