// Stand-in for Resco's AdvancedList, with the members Main calls: rows loaded from the SQL of its
// DbConnector or from a DataTable, ValidateData raised for each row as it is inserted, each row
// drawn with the text cells of its row template (its selected template for the active row), a tap
// selects a row and raises RowSelect, and the list scrolls to keep the active row in view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Drawing;
using System.Windows.Forms;

namespace Resco.Controls.AdvancedList
{
    public delegate void ValidateDataEventHandler(object sender, ValidateDataArgs e);
    public delegate void RowEventHandler(object sender, RowEventArgs e);

    public class CellSource
    {
        public string ColumnName = string.Empty;
    }

    public class TextCell
    {
        /// <summary>Extra height of each wrapped line after the first, in pixels.</summary>
        public const int LineHeight = 13;

        public Rectangle Bounds;
        public bool AutoHeight;
        public Font TextFont = new Font("Tahoma", 8F, FontStyle.Regular);
        public Color ForeColor = Color.Empty;
        public readonly CellSource CellSource = new CellSource();

        internal string Text(Row row)
        {
            return CellSource.ColumnName == string.Empty ? string.Empty : Convert.ToString(row[CellSource.ColumnName]);
        }

        /// <summary>
        /// The height the cell needs for the row's text wrapped to the cell's width: its own height
        /// for one line and LineHeight more for each further line, so 15, 28, 41 for a 15 pixel
        /// cell. An empty text needs no height.
        /// </summary>
        public int GetAutoHeight(Row row, int index)
        {
            string text = Text(row);
            if (text == string.Empty || Bounds.Width <= 0)
            {
                return 0;
            }
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                float line = g.MeasureString("Ag", TextFont).Height;
                float all = g.MeasureString(text, TextFont, Bounds.Width).Height;
                int lines = Math.Max(1, (int)Math.Round(all / line));
                return Math.Max(Bounds.Height, LineHeight + 2) + (lines - 1) * LineHeight;
            }
        }

        internal int Height(Row row)
        {
            return AutoHeight ? GetAutoHeight(row, row.Index) : Bounds.Height;
        }
    }

    public class CellCollection : List<TextCell>
    {
    }

    public class RowTemplate
    {
        public Color BackColor = Color.Empty;
        public Color ForeColor = Color.Empty;
        public readonly CellCollection CellTemplates = new CellCollection();

        /// <summary>Cells keep their designer tops; a cell that grows pushes the row's bottom.</summary>
        internal int Height(Row row)
        {
            int bottom = 0;
            foreach (TextCell cell in CellTemplates)
            {
                bottom = Math.Max(bottom, cell.Bounds.Top + cell.Height(row));
            }
            return bottom;
        }
    }

    public class TemplateCollection : List<RowTemplate>
    {
    }

    public class Row
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal AdvancedList Owner;
        internal int Index;

        public int TemplateIndex;
        public int SelectedTemplateIndex;

        public object this[string column]
        {
            get
            {
                object value;
                return values.TryGetValue(column, out value) ? value : string.Empty;
            }
            set { values[column] = value; }
        }

        public bool Selected
        {
            get { return Owner != null && Owner.ActiveRowIndex == Index; }
        }
    }

    public class RowCollection : List<Row>
    {
    }

    public class DbConnector
    {
        public string CommandText = string.Empty;
        public string ConnectionString = string.Empty;
    }

    public class ValidateDataArgs : EventArgs
    {
        public ValidateDataArgs(Row row, int insertIndex)
        {
            DataRow = row;
            InsertIndex = insertIndex;
        }

        public Row DataRow { get; private set; }

        public int InsertIndex { get; private set; }
    }

    public class RowEventArgs : EventArgs
    {
        public RowEventArgs(Row row)
        {
            DataRow = row;
        }

        public Row DataRow { get; private set; }
    }

    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(Row row, TextCell cell)
        {
            DataRow = row;
            Cell = cell;
        }

        public Row DataRow { get; private set; }

        public TextCell Cell { get; private set; }
    }

    public class AdvancedList : UserControl
    {
        private readonly TemplateCollection templates = new TemplateCollection();
        private readonly RowCollection rows = new RowCollection();
        private readonly DbConnector connector = new DbConnector();
        private int activeRow = -1;
        private int scrollTop;
        private Point lastDown;

        public event ValidateDataEventHandler ValidateData;
        public event RowEventHandler RowSelect;

        public AdvancedList()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public TemplateCollection Templates
        {
            get { return templates; }
        }

        public RowCollection DataRows
        {
            get { return rows; }
        }

        public DbConnector DbConnector
        {
            get { return connector; }
        }

        /// <summary>Loads the rows that DbConnector's query returns.</summary>
        public void LoadData()
        {
            DataTable table = new DataTable();
            using (SqlCeConnection conn = new SqlCeConnection(connector.ConnectionString))
            using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(connector.CommandText, conn))
            {
                adapter.Fill(table);
            }
            Load(table);
        }

        public object DataSource
        {
            set { Load((DataTable)value); }
        }

        private void Load(DataTable table)
        {
            rows.Clear();
            activeRow = -1;
            scrollTop = 0;
            foreach (DataRow source in table.Rows)
            {
                Row row = new Row();
                row.Owner = this;
                row.Index = rows.Count;
                foreach (DataColumn column in table.Columns)
                {
                    row[column.ColumnName] = source[column] == DBNull.Value ? string.Empty : source[column];
                }
                if (ValidateData != null)
                {
                    ValidateData(this, new ValidateDataArgs(row, rows.Count));
                }
                rows.Add(row);
            }
            Invalidate();
        }

        public int ActiveRowIndex
        {
            get { return activeRow; }
            set
            {
                if (value < -1 || value >= rows.Count || value == activeRow) return;
                activeRow = value;
                EnsureVisible();
                Invalidate();
                if (activeRow >= 0 && RowSelect != null)
                {
                    RowSelect(this, new RowEventArgs(rows[activeRow]));
                }
            }
        }

        public Row SelectedRow
        {
            get { return activeRow >= 0 ? rows[activeRow] : null; }
        }

        public void Reload()
        {
            EnsureVisible();
            Invalidate();
        }

        private RowTemplate TemplateOf(Row row)
        {
            int index = row.Selected ? row.SelectedTemplateIndex : row.TemplateIndex;
            return templates[Math.Max(0, Math.Min(index, templates.Count - 1))];
        }

        private int RowTop(int index)
        {
            int top = -scrollTop;
            for (int i = 0; i < index; i++) top += TemplateOf(rows[i]).Height(rows[i]);
            return top;
        }

        private void EnsureVisible()
        {
            if (activeRow < 0) return;
            int top = RowTop(activeRow);
            int bottom = top + TemplateOf(rows[activeRow]).Height(rows[activeRow]);
            if (top < 0) scrollTop += top;
            else if (bottom > ClientSize.Height) scrollTop += bottom - ClientSize.Height;
        }

        public CellEventArgs GetCellAtPoint(Point point)
        {
            int top = -scrollTop;
            foreach (Row row in rows)
            {
                RowTemplate template = TemplateOf(row);
                int height = template.Height(row);
                if (point.Y >= top && point.Y < top + height)
                {
                    foreach (TextCell cell in template.CellTemplates)
                    {
                        Rectangle r = new Rectangle(cell.Bounds.X, top + cell.Bounds.Y, cell.Bounds.Width, cell.Height(row));
                        if (r.Contains(point)) return new CellEventArgs(row, cell);
                    }
                    return new CellEventArgs(row, null);
                }
                top += height;
            }
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            lastDown = e.Location;
            base.OnMouseDown(e);
        }

        /// <summary>Click handlers see the row as it was; the tapped row is selected after them.</summary>
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            CellEventArgs hit = GetCellAtPoint(lastDown);
            if (hit != null) ActiveRowIndex = hit.DataRow.Index;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            scrollTop = Math.Max(0, scrollTop - e.Delta / 4);
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int top = -scrollTop;
            foreach (Row row in rows)
            {
                RowTemplate template = TemplateOf(row);
                int height = template.Height(row);
                if (top + height > 0 && top < ClientSize.Height)
                {
                    if (!template.BackColor.IsEmpty)
                    {
                        using (Brush back = new SolidBrush(template.BackColor))
                            g.FillRectangle(back, 0, top, ClientSize.Width, height);
                    }
                    foreach (TextCell cell in template.CellTemplates)
                    {
                        int cellHeight = cell.Height(row);
                        if (cell.Bounds.Width <= 0 || cellHeight <= 0) continue;
                        Color color = !template.ForeColor.IsEmpty ? template.ForeColor : !cell.ForeColor.IsEmpty ? cell.ForeColor : ForeColor;
                        using (Brush brush = new SolidBrush(color))
                            g.DrawString(cell.Text(row), cell.TextFont, brush,
                                new RectangleF(cell.Bounds.X, top + cell.Bounds.Y, cell.Bounds.Width, cellHeight));
                    }
                }
                top += height;
            }
        }
    }
}
