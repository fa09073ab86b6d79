using System;
using System.Windows.Forms;
using System.Data;
using System.Drawing;

namespace braroria.Paint
{
	/// <summary>
	/// Wraps an existing DataGrid: forces it read-only, installs a style that pins selection to the
	/// first column, paints alternating row colours and raises an event when a row is activated.
	/// </summary>
	public class CGridPainter : Control
	{
		//
		// PUBLIC
		public CGridPainter(DataGrid aDataGrid)
            : base(aDataGrid, "GridPainter")
		{
            mDataGrid = aDataGrid;
			mTableStyle=new DataGridTableStyle();
			mTableStyle.RowHeadersVisible=false;

			// turn for ReadOnly mode
            mDataGrid.ReadOnly = true;

			// Copies the grid's current look into the new style so adding it does not change line
			// colour, column width or row height.
			mTableStyle.GridLineColor = mDataGrid.GridLineColor;
			mTableStyle.PreferredColumnWidth = mDataGrid.PreferredColumnWidth;
			mTableStyle.PreferredRowHeight = mDataGrid.PreferredRowHeight;

            //
            // bind with datasourse
            //
            if (mDataGrid.DataSource is DataTable)
            {
                // create style for TABLE
                mTableStyle.MappingName = mDataGrid.DataSource.ToString();

                // add columns
                DataTable lTable = (DataTable)(mDataGrid.DataSource);
                // A read-only grid offers no row for new entries.
                lTable.DefaultView.AllowNew = false;
                // Only columns with a non-empty caption get a style, so columns with an empty
                // caption are not shown by this style.
                for (int i = 0; i < lTable.Columns.Count; i++)
                {
                    DataColumn lColumn = lTable.Columns[i];
                    if (lColumn.Caption.Length > 0)
                    {
                        CColStyle lColStyle = new CColStyle(this);
                        lColStyle.MappingName = lColumn.ColumnName;
                        lColStyle.HeaderText = lColumn.Caption;
                        mTableStyle.GridColumnStyles.Add(lColStyle);
                    };
                };

                // add designed style
                mDataGrid.TableStyles.Add(mTableStyle);
            }
            else
            {
                // Our mDataGrid SHOW column values, not refs to columns; 
                // so, we turn BACK to not using special column styles; a grid with no data source yet
                // gets an empty mapping name
                mTableStyle.MappingName = mDataGrid.DataSource == null ? "" : mDataGrid.DataSource.GetType().Name;
            };

            //
            // connect events
            mDataGrid.CurrentCellChanged += new EventHandler(dataGrid_CurrentCellChanged);
            // Double-click and Enter both map onto EventHandler_ExecuteCurrentRow.
            mDataGrid.DoubleClick += new EventHandler(dataGrid_OnDoubleClick);
            mDataGrid.KeyPress += new KeyPressEventHandler(dataGrid_OnKeyPress);
		}

        /// <summary>
        ///  Автоматическое сохранение настроек в ини-файл. Конкретное размещение указывается параметрами.
        /// </summary>
        public void Register(string aInstanceName, CControlSaver aSaver)
        {
            mSaver = aSaver;
            // The saver calls RestoreIni and SaveIni with an ini section for this grid; mSaver is
            // kept so Dispose can deregister.
            mSaver.Register(aInstanceName, mDataGrid, new CControlSaver.THandler(RestoreIni), new CControlSaver.THandler(SaveIni));
        }

        public void Register(CControlSaver aSaver)
        {
            // An empty instance name is passed on to the saver as is.
            Register("", aSaver);
        }


        /// <summary>
        /// Обработчик события, порождаемого при нажатии <Enter> на разделе с данными 
        /// или при дабл-клике на такой ключ.
        /// </summary>
        public delegate void TEventHandler_ExecuteCurrentRow(Object sender, EventArgs e);
        /// <summary>
        /// A public delegate field rather than an event, so any holder can replace or clear it;
        /// null means no handler.
        /// </summary>
        public TEventHandler_ExecuteCurrentRow EventHandler_ExecuteCurrentRow;


        /// <summary>
        /// Восстановить настройки отображения из ини-файла.
        /// </summary>
        private void RestoreIni(CIniFile.CSection aSection)
        {
            // The cast assumes every column style is a CColStyle, which holds for styles added by
            // the constructor.
            for (int i = 0; i<mTableStyle.GridColumnStyles.Count; i++)
            {
                CColStyle curCol = 
                    (CColStyle)mTableStyle.GridColumnStyles[i];
                // A missing key falls back to the current width; a non-numeric stored value makes
                // Convert.ToInt32 throw.
                curCol.Width = 
                    Convert.ToInt32(aSection.GetVar(curCol.MappingName, curCol.Width.ToString()));
            };
        }

        /// <summary>
        /// Сохранить настройки отображения в ини-файл.
        /// </summary>
        private void SaveIni(CIniFile.CSection aSection)
        {
            for (int i = 0; i < mTableStyle.GridColumnStyles.Count; i++)
            {
                CColStyle curCol =
                    (CColStyle)mTableStyle.GridColumnStyles[i];
                // Widths are keyed by column MappingName, so renaming a column loses its saved
                // width.
                aSection.SetVar(curCol.MappingName, curCol.Width.ToString());
            };
        }


		// Current 
		private void dataGrid_CurrentCellChanged(object sender, EventArgs e)
		{
            // Keeps the current cell in column 0 so a whole row acts as one selection; the
            // reassignment raises the event again, but then the column is 0 and it stops.
            if (mDataGrid.CurrentCell.ColumnNumber != 0)
            {
                mDataGrid.CurrentCell = new DataGridCell(mDataGrid.CurrentRowIndex, 0);
            };
		}

        // Вызывает обработчик EventHandler_ExecuteCurrentRow при двойном клике на значение
        // в какоё либо строке в таблице.
        void dataGrid_OnDoubleClick(Object sender, EventArgs e)
        {
            if (EventHandler_ExecuteCurrentRow != null)
            {
                EventHandler_ExecuteCurrentRow(sender, e);
            };
        }

        // Вызывает обработчик EventHandler_ExecuteCurrentRow при нажатии <Enter> на значении
        // в какоё либо строке в таблице.
        void dataGrid_OnKeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                if (EventHandler_ExecuteCurrentRow != null)
                {
                    // A fresh EventArgs is passed here, whereas double-click forwards the original
                    // arguments.
                    EventHandler_ExecuteCurrentRow(sender, new EventArgs());
                };
            };
        }


        /// <summary>
        /// Класс для представления столбцов с переопределением функций приклейки редактора и отрисовки.
        /// </summary>
        public class CColStyle : DataGridTextBoxColumn
        {
            /// <summary>
            /// Keeps the owning painter so painting can ask it for row brushes.
            /// </summary>
            public CColStyle(CGridPainter aGridPainter) : base()
            {
                mGridPainter = aGridPainter;
            }

            // Prevent any editing
            // (overrode base class virtual function)
            protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
            {
                // Do nothing
            }

            // Do paint cell with special row paintcolors
            // (overrode base class virtual function)
            protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum,
                                          Brush backBrush, Brush foreBrush, bool alignToRight)
            {
                // The current row is taken from the grid's current cell, not from the selection.
                bool lIsCurrentRow = 
                    (rowNum == DataGridTableStyle.DataGrid.CurrentCell.RowNumber);

                // The current row uses CurrentRowBrushSet; other rows alternate, even rows getting
                // NormalRowBrushSet2 and odd rows NormalRowBrushSet, so row 0 is LightGray and row
                // 1 Silver.
                CBrushSet lBrush = lIsCurrentRow ?
                             mGridPainter.CurrentRowBrushSet :
                             (rowNum % 2 == 0 ? mGridPainter.NormalRowBrushSet2 : mGridPainter.NormalRowBrushSet);

                //
                // notify of row coloring
                lBrush=mGridPainter.GetRowPaintColors(rowNum,lIsCurrentRow,this,lBrush);

                //
                // paint this cell
                mGridPainter.PaintCell(this, g, bounds, source, rowNum, lBrush.BackBrush,
                                       lBrush.ForeBrush, alignToRight);
            }

            // повторная функция (проходной вариант) доступа к защищенной виртуальной функции Paint
            // предка из оболочки грида
            public void PaintCell
               (Graphics g, Rectangle bounds, CurrencyManager source, int rowNum,
                Brush backBrush, Brush foreBrush, bool alignToRight)
            {
                // Exposes the protected base Paint so the painter can call the default drawing
                // from outside the column.
                base.Paint(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
            }


            // оболочка cегрида - предок
            CGridPainter mGridPainter;
        }; // end of class CColStyle

        /// <summary>
        /// Возвращает объект стиля таблицы отображения грида.
        /// </summary>
        public DataGridTableStyle GetTableStyle()
        {
            return mTableStyle;
        }

        /// <summary>
        /// Перезадает новый стиль таблицы в грид-контрол.
        /// </summary>
        public void SetTableStyle()
        {
            // Clearing first ensures mTableStyle is the only style, since a grid rejects two
            // styles with the same mapping name.
            mDataGrid.TableStyles.Clear();
            mDataGrid.TableStyles.Add(mTableStyle);
        }


        //
        // PROTECTED
        //
        protected DataGrid mDataGrid;

        // сохраняем оформление на моменты, когда в таблице нет данных
        DataGridTableStyle mTableStyle;

        /// <summary>
        /// Сокранение ииформации в .INI при Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Deregisters from the saver, releases the row brushes and then the control itself.
            if (disposing && mSaver != null)
            {
                mSaver.Deregister(mDataGrid);
            };
            if (disposing)
            {
                foreach (CBrushSet lBrush in new CBrushSet[] { NormalRowBrushSet, NormalRowBrushSet2, CurrentRowBrushSet })
                {
                    lBrush.ForeBrush.Dispose();
                    lBrush.BackBrush.Dispose();
                };
            };
            base.Dispose(disposing);
        }


        //
        // PRIVATE
        //
		private CControlSaver mSaver;

        // Источники когтекстов для закраски строки (в зависимости от того 
        // текущая это строка или нет) 
        public virtual CBrushSet GetRowPaintColors(int aRow, bool aIsCurrentRow,DataGridTextBoxColumn aColumn,CBrushSet aBrush)
        {
            // Default keeps the brush chosen by row position; override to colour rows by content.
            return aBrush;
        }
		/// <summary>
		/// Default row colours; they are public fields, so they can be replaced before the grid is
		/// painted. Disposing the painter disposes the brushes of the sets it holds then.
		/// </summary>
		public CBrushSet NormalRowBrushSet=new CBrushSet(SystemColors.WindowText, Color.Silver);
		public CBrushSet NormalRowBrushSet2=new CBrushSet(SystemColors.WindowText, Color.LightGray);
		public CBrushSet CurrentRowBrushSet = new CBrushSet(SystemColors.ActiveCaptionText, SystemColors.ActiveCaption);

        // Перенесем обычную отрисовку ячеек отсюда в объекты типа CColStyle
        // - для возможности индивидуальной отрисовки
		public virtual void PaintCell(CColStyle aCell, Graphics g, Rectangle bounds, CurrencyManager source, int rowNum,
		                              Brush backBrush, Brush foreBrush, bool alignToRight)
		{
			// Overridable hook for custom drawing; the default falls back to the column's base
			// painting.
			aCell.PaintCell(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
		}
	}; // end of class CGridPainter
}; // end of namespace
