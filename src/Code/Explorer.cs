/*
 * Shows the active Excel cell's formula as a tree of parsed elements above the formula text, and
 * keeps three things in step: the tree selection, the underlined part of the text and the selected
 * worksheet range. The constructor first restores the window geometry from the registry. It then
 * cascades a child window from the last visible explorer, parses the cell and binds the parser as
 * the tree model. Tree selection moves the range selection through the selector and highlights the
 * formula, and caret moves in the text box select a tree node in return. The _handleEvents and
 * _insideTextBoxChange flags stop these two handlers from re-entering each other. Double-click or
 * the explore shortcut asks the manager for a child explorer, and closing the window removes it
 * from the manager's visible list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Microsoft.Win32;
using System.Reflection;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using log4net;
using CaldaRen.Code.WindowsAPI;



namespace CaldaRen.Code
{
    internal partial class Explorer : Form
    {
        // ==================== Constants ====================

        private const int WindowStep = 18;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Parser _parser;
        private Manager _manager;
        private Selector _selector;
        /// <summary>
        /// Stays false until the constructor has bound the model, and is cleared briefly during
        /// highlighting and the checkbox resync, so changes made by code are not handled as user
        /// actions.
        /// </summary>
        private bool _handleEvents;
        /// <summary>
        /// Set while the text box handler picks a tree node, so the tree handler highlights even
        /// the root element and puts the user's caret back instead of moving it.
        /// </summary>
        private bool _insideTextBoxChange;
        /// <summary>
        /// Null for a top-level explorer, which resets the precise setting and adds to history; on
        /// close the parent is activated instead of Excel.
        /// </summary>
        private Explorer _parent;

        // Columns in original order
        private Collection<TreeColumn> _columns = new Collection<TreeColumn>();
        /// <summary>
        /// Cleared when other explorers were already visible at construction, so only the first
        /// window saves its geometry on close.
        /// </summary>
        private bool _firstVisibleExplorer = true;

        public Manager Manager
        {
            get { return _manager; }
        }

        public Excel.Range SelectedRange
        {
            get { return _selector.Range; }
        }

        // ==================== Constructors ====================

        public Explorer(Manager manager, Explorer parent)
        {
            InitializeComponent();
            Text = GL.ApplicationName;
            _manager = manager;
            _parent = parent;

            // Keeps the designer order, because ReadSettings may clear and reorder
            // _treeView.Columns while widths and saved order are indexed by this fixed list.
            foreach (TreeColumn c in _treeView.Columns)
                _columns.Add(c);

            // Set the Excel window parent of the explorer window for minimization
            WinAPI.SetWindowLong(Handle, WinAPI.GWLParameter.GWL_HWNDPARENT, new IntPtr(_manager.ExcelApplication.Hwnd));
            // Runs before the cascade below, so a child window keeps the saved size but gets its
            // position from the previous window.
            ReadSettings();

            Excel.Range selectedCell = _manager.ExcelApplication.ActiveCell;

            log.InfoFormat("Exploring formula: {0}", selectedCell.Formula);

            // Parent explorer windows use the default precise evaliation setting
            if (_parent == null)
                Settings.PreciseEvaluation = Settings.DefaultPreciseEvaluation;


            Explorer previousWindow;
            if (_manager.VisibleExplorers.Count > 0)
            {
                log.Info("This is a child explorer window");
                previousWindow = _manager.VisibleExplorers[_manager.VisibleExplorers.Count - 1];
                int x = previousWindow.DesktopLocation.X;
                Rectangle excelWindow = WinAPI.GetWindowRectangle(new IntPtr(_manager.ExcelApplication.Hwnd));
                // Cascades left when the previous explorer lies left of Excel's left edge,
                // otherwise right; e.g. a previous window at (100, 200) stepping right puts this
                // one at (118, 218).
                int direction = x < excelWindow.X ? -1 : 1;
                // Step to the left or right from the previous explorer so the explorer window don't crawl too far away
                if ((x + WindowStep + Width > SystemInformation.VirtualScreen.Right && direction > 0)
                    || (x - WindowStep < SystemInformation.VirtualScreen.Left && direction < 0))
                {
                    direction = -direction;
                }
                DesktopLocation = Point.Add(previousWindow.DesktopLocation, new Size(WindowStep * direction, WindowStep));
                _firstVisibleExplorer = false;
            }

            if (parent == null) {
                // Only top-level explorers record the explored cell in the history.
                _manager.History.AddRange(selectedCell);
            }
            _textBox.Text = selectedCell.Formula;
            _selector = new Selector(_manager);
            _parser = new Parser(selectedCell, this);
            _parser.Process();
            // Set before _handleEvents is enabled, so this assignment does not trigger a second
            // Process in the checkbox handler.
            _preciseBox.Checked = Settings.PreciseEvaluation;
            _handleEvents = true;
            _treeView.Model = _parser;
            _treeView.SelectedNode = _treeView.FindNodeByTag(_parser.RootElement);
            _treeView.SelectedNode.Expand();
        }

        // ==================== Button Events ====================

        private void _buttonOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        // ==================== Treeview and Text Box Events ====================

        private void _treeView_SelectionChanged(object sender, EventArgs e)
        {
            if (_handleEvents && _treeView.SelectedNode != null)
            {
                Element element = _treeView.SelectedNode.Tag as Element;
                // An element without a range falls back to reselecting the active cell.
                if (element.Range != null)
                    _selector.Select(element.Range, true);
                else
                    _selector.Select(_manager.ExcelApplication.ActiveCell, false);

                element = element.ExplicitElement;
                // The root element (no parent) is highlighted with zero length when chosen in the
                // tree, so the whole formula is not underlined; a text box caret move highlights
                // it fully.
                int highlightLength = element.Parent != null || _insideTextBoxChange ? element.LengthInRoot : 0;
                HighlighFormula(element.PositionInRoot, highlightLength, _insideTextBoxChange);
            }
        }

        // Select tree node and element when cursor position changes
        private void _textBox_SelectionChanged(object sender, EventArgs e)
        {
            if (_handleEvents)
            {
                int selStart = _textBox.SelectionStart;
                int selLength = _textBox.SelectionLength;
                Element bestElement = null;

                // Caret at the very start picks the first element of DeepList, and a caret at the
                // very end picks the last.
                if (selLength == 0 && selStart == 0) // The cursor is before the first character
                {
                    bestElement = _parser.DeepList[0];
                }
                else if (selStart == _textBox.Text.Length) // The cursor is after the last character
                {
                    bestElement = _parser.DeepList[_parser.DeepList.Count - 1];
                }
                else
                {
                    // Find the smallest element which is completely selected (this is the simplest approach)
                    foreach (Element element in _parser.DeepList)
                    {
                        // Only explicit elements qualify; e.g. PositionInRoot 5 and LengthInRoot 3
                        // match a selection that starts at index 4 or later and ends at 7 or
                        // earlier.
                        if (element == element.ExplicitElement
                                && element.PositionInRoot - 1 <= selStart
                                && element.PositionInRoot + element.LengthInRoot - 1 >= selStart + selLength)
                        {
                            // The strict comparison keeps the earlier element in DeepList when two
                            // have the same length.
                            if (bestElement == null || bestElement.LengthInRoot > element.LengthInRoot)
                                bestElement = element;
                        }
                    }
                }

                // When no element encloses the selection, the tree selection is left as it was.
                if (bestElement != null)
                {
                    // Try to select the parent node of a zero length element that has no parent. The zero length
                    // element may be the argument of an implicit intersection of a range expression but not for 
                    // a defined name or function.
                    while (bestElement.Parent != null && selLength == 0
                            && bestElement.Parent.ParseFlags.HasFlag(ParseFlags.RangeExpressionRange)
                            && !bestElement.Parent.Children.Any(c => c.ParseFlags.HasFlag(ParseFlags.Function) 
                                                                  || c.ParseFlags.HasFlag(ParseFlags.DefinedName)))
                    {
                        bestElement = bestElement.Parent;
                    }
                    // The tree handler fires from the SelectedNode assignment, so the flag must be
                    // set first and is reset in finally even when FindNodeByTag throws.
                    _insideTextBoxChange = true;
                    try
                    {
                        _treeView.SelectedNode = _treeView.FindNodeByTag(bestElement);
                    }
                    catch
                    {
                        log.Warn("Cannot find element");
                    }
                    finally
                    {
                        _insideTextBoxChange = false;
                    }
                }
            }
        }

        // Highlight the selected element in the formula string
        private void HighlighFormula(int start, int length, bool restoreSelection)
        {
            // Saved first, because the formatting below moves the selection and would lose the
            // user's caret.
            int prevStart = _textBox.SelectionStart;
            int prevLength = _textBox.SelectionLength;
            // Turned off so the selection changes made here don't re-enter
            // _textBox_SelectionChanged.
            _handleEvents = false;
            try
            {
                // Suppresses repaint while the text is reformatted; the lock is released in
                // finally with IntPtr.Zero.
                WinAPI.LockWindowUpdate(_textBox.Handle);
                Font f = _textBox.Font;
                // Clears earlier highlighting by resetting all text to black regular before
                // underlining the new range in blue.
                _textBox.SelectionStart = 0;
                _textBox.SelectionLength = _textBox.Text.Length;
                _textBox.SelectionColor = Color.Black;
                _textBox.SelectionFont = new Font(f.FontFamily, f.Size, FontStyle.Regular);
                _textBox.SelectionStart = start;
                _textBox.SelectionLength = length;
                _textBox.SelectionColor = Color.Blue;
                _textBox.SelectionFont = new Font(f.FontFamily, f.Size, FontStyle.Underline);
                if (restoreSelection)
                {
                    _textBox.SelectionStart = prevStart;
                    _textBox.SelectionLength = prevLength;
                }
                else
                {
                    // Collapses to a caret at the start of the highlighted element.
                    _textBox.SelectionLength = 0;
                }
            }
            catch (Exception ex)
            {
                log.Warn("Exception while formatting formula string", ex);
            }
            finally
            {
                _handleEvents = true;
                WinAPI.LockWindowUpdate(IntPtr.Zero);
            }
        }

        // ==================== Form Events ====================

        private void ExplorerForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            _manager.VisibleExplorers.Remove(this);
            _selector.Deselect();
            // A child that cascaded from an earlier explorer does not save, so its cascaded
            // position does not replace the user's layout.
            if (_firstVisibleExplorer) // Saving the settings of the child explorers overwrites user changes
                SaveSettings();
            if (_parent != null)
            {
                _parent.Activate();
            }
            else
            {
                WinAPI.SetForegroundWindow(new IntPtr(_manager.ExcelApplication.Hwnd));
            }
        }


        private void Explorer_Load(object sender, EventArgs e)
        {
            // Registered on Load, not in the constructor, so a new explorer's cascade counts only
            // windows already shown.
            _manager.VisibleExplorers.Add(this);
            ActiveControl = _treeView;
        }

        // Saves the explorer window settings to the registry
        private void SaveSettings()
        {
            Rectangle excelWindow = WinAPI.GetWindowRectangle(new IntPtr(_manager.ExcelApplication.Hwnd));
            using (RegistryKey key = GL.RegistryKeySettings)
            {
                // X is stored relative to Excel's right edge and Y to its top; e.g. Excel right
                // 1200 and explorer X 1000 store -200.
                key.SetValue("X", DesktopLocation.X - excelWindow.Right); // Offset is saved
                key.SetValue("Y", DesktopLocation.Y - excelWindow.Top); // Offset is saved
                key.SetValue("Width", Width);
                key.SetValue("Height", Height);
                key.SetValue("Splitter", _split.SplitterDistance);
                string[] columnOrder = new string[_columns.Count];
                for (int i = 0; i < _columns.Count; i++)
                {
                    // Widths are keyed by original index, independent of the current display
                    // order.
                    key.SetValue("Column" + i.ToString(), _columns[i].Width);
                    columnOrder[i] = _columns.IndexOf(_treeView.Columns[i]).ToString();
                }
                key.SetValue("ColumnOrder", string.Join(".", columnOrder));
            }
        }

        // Reads the explorer window settings from the registry
        private void ReadSettings()
        {
            Rectangle excelWindow = WinAPI.GetWindowRectangle(new IntPtr(_manager.ExcelApplication.Hwnd));
            using (RegistryKey key = GL.RegistryKeySettings)
            {
                // Defaults are the current designer values, so a first run keeps the designer
                // layout.
                int width = (int)key.GetValue("Width", Width);
                int height = (int)key.GetValue("Height", Height);
                // With no saved offset, the window opens at Excel's right edge, 10 pixels below
                // its top.
                int x = (int)key.GetValue("X", 0);
                int y = (int)key.GetValue("Y", 10);
                x += excelWindow.Right; // Offset is added
                y += excelWindow.Top; // Offset is added
                // Adjust the window location if it's not fully visible
                x = x - Math.Min(x - SystemInformation.VirtualScreen.Left, 0);
                x = x - Math.Max(x + width - SystemInformation.VirtualScreen.Right, 0);
                y = y - Math.Min(y - SystemInformation.VirtualScreen.Top, 0);
                y = y - Math.Max(y + height - SystemInformation.VirtualScreen.Bottom, 0);

                SetDesktopLocation(x, y);
                Size = new Size(width, height);
                _split.SplitterDistance = (int)key.GetValue("Splitter", _split.SplitterDistance);

                // A missing value splits into one empty entry, which doesn't match the column
                // count, so the designer order is kept.
                string[] columnOrder = (key.GetValue("ColumnOrder", "") as string).Split('.');
                bool setOrder = columnOrder.Length == _columns.Count;
                if (setOrder)
                    _treeView.Columns.Clear();
                for (int i = 0; i < _columns.Count; i++)
                {
                    _columns[i].Width = (int)key.GetValue("Column" + i.ToString(), _columns[i].Width);
                    if (setOrder)
                        _treeView.Columns.Add(_columns[Convert.ToInt32(columnOrder[i])]);
                }
            }
        }

        // Precise evaluation setting affects the values on the treeview
        private void _preciseBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_handleEvents)
            {
                // The new setting is stored before Process runs again.
                Settings.PreciseEvaluation = _preciseBox.Checked;
                _treeView.SelectedNode = _treeView.FindNodeByTag(_parser.RootElement);
                _parser.Process();

                // This helps to deal with the chceckbox not behaving expectedly.
                // No idea what the problem is exactly.
                if (Settings.PreciseEvaluation != _preciseBox.Checked)
                {
                    // Resyncs with events off so setting Checked does not run this handler again.
                    _handleEvents = false;
                    _preciseBox.Checked = Settings.PreciseEvaluation;
                    _handleEvents = true;
                }
            }
        }

        // Treeview and text box events

        // Open child explorer form for the selected sub expression
        private void _treeView_KeyDown(object sender, KeyEventArgs e)
        {
            // Only key combinations with a modifier are checked; the designer also attaches this
            // handler to the text box.
            if (e.Modifiers != Keys.None && KeyMatchesShortcut(e, Settings.ShortcutExplore))
            {
                OpenChildForm();
            }
        }

        // Open child explorer form for the selected sub expression
        private void OpenChildForm()
        {
            if (_treeView.SelectedNode != null)
            {
                Element element = _treeView.SelectedNode.Tag as Element;
                // The root element and elements without a range open no child explorer.
                if (element.Parent != null && element.Range != null)
                {
                    _manager.ExecuteCommand(Command.Explore, this);
                }
            }
        }

        // Determines if the shortcut key combination was pressed
        private bool KeyMatchesShortcut(KeyEventArgs e, string shortcut)
        {
            // Modifications to handle non English keyboards
            string mainKey = shortcut.Substring(shortcut.Length - 1);
            // The last character of the shortcut is the main key; a leading '^' means Control and
            // a leading '%' or "^%" means Alt.
            bool isMainKeyLetter = Regex.IsMatch(mainKey, @"^[A-Z]$");
            bool isMainKeyUpper = mainKey.ToUpper() == mainKey;
            bool controlIsUsed = shortcut[0] == '^';
            bool altIsUsed = shortcut[0] == '%' || shortcut.Substring(0, 2) == "^%";
            // MapVirtualKey with type 2 turns the key code into its character, which is compared
            // with the upper-cased main key. E.g. "^%E" needs Control, Alt and Shift plus the key
            // mapping to 'E'.
            char pressedKey = Convert.ToChar(WinAPI.MapVirtualKey(((int)e.KeyCode), 2));
            // An upper-case letter as the main key requires Shift.
            if (isMainKeyLetter && isMainKeyUpper && !e.Shift)
                return false;
            if (altIsUsed && !e.Alt)
                return false;
            if (controlIsUsed && !e.Control)
                return false;
            return pressedKey.ToString() == mainKey.ToUpper();
        }

        // Open child explorer form for the selected sub expression
        private void _treeView_DoubleClick(object sender, EventArgs e)
        {
            OpenChildForm();
        }

        // Display some elements as bold
        private void _treeView_DrawControl(object sender, DrawEventArgs e)
        {
            Element element = e.Node.Tag as Element;
            if (element.DisplayBold)
            {
                // Draws elements flagged DisplayBold in a bold version of the cell's font.
                e.Font = new Font(e.Font, FontStyle.Bold);
            }
        }
    }
}
