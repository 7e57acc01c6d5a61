/*
 * A Windows Forms control that edits a list of dorlatoCalcLine objects as an adding-machine tape.
 * In calc pad mode, blocks of number lines with operators are summed into a divider line and a
 * total line written below them. Keyboard, mouse and clipboard input change lines through
 * InsertTextAt, SelText and the line list methods, then call Calculate or ReCalc to refresh the
 * totals affected. MoveCaret also recalculates an edited number line once the caret has left it.
 * Painting draws the visible lines into an off-screen bitmap using one measured character width,
 * and the two child scroll bars hold the first visible line and column. The vertical scroll bar's
 * Maximum is reset to the last line index when lines are added or removed, and the sorted
 * selection points are only filled in by SelDraw.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

namespace dorlato.Controls {
    public partial class dorlatoEdit : Control {
        /// <summary>
        /// Milliseconds, measured against Environment.TickCount, during which OnKeyPress drops
        /// typed characters after an "=" that produced a total.
        /// </summary>
        private const int IGNORE_AFTER_EQUAL_CHAR = 1000;
        // Columns the horizontal scroll bar reaches.
        private const int MAX_LINE_LENGTH = 1000;

        /// <summary>
        /// Written between lines by SelText and by Enter over a selection; InsertTextAt splits on
        /// its '\n' and drops the '\r'.
        /// </summary>
        private char[] NEW_LINE = new char[] {'\r', '\n'};

        /// <summary>
        /// Its Value is TopLine, the first visible line, and its Maximum is kept at the last line
        /// index.
        /// </summary>
        private ScrollBar scrVert;
        /// <summary>
        /// Its Value is LeftChar, the first visible column.
        /// </summary>
        private ScrollBar scrHoriz;
        /// <summary>
        /// The document, one dorlatoCalcLine per line in order; the constructor, Clear and a failed
        /// load each leave at least one line in it.
        /// </summary>
        private ArrayList lstLine;
        /// <summary>
        /// Recreated by SetFontStyle at the current line height, and created or destroyed as focus
        /// and scrolling show or hide the caret line.
        /// </summary>
        private dorlatoCaret Caret;
        /// <summary>
        /// Buffer the size of the client area that OnPaint draws into before copying to the screen;
        /// OnResize replaces it.
        /// </summary>
        private Bitmap imgContent;
        /// <summary>
        /// True between OnMouseDown and OnMouseUp; OnMouseMove only extends the selection while it
        /// is set.
        /// </summary>
        private bool gyMouseDown;
        /// <summary>
        /// When false, Calculate and ReCalc do nothing and typed operators are inserted as plain
        /// text.
        /// </summary>
        private bool gyCalcPadMode;
        /// <summary>
        /// Backing field for Modified.
        /// </summary>
        private bool gyModified;
        private bool gyShowPercentValues;
        /// <summary>
        /// Taken from dorlatoUtil.HiResFactor; used as the border thickness and as the offset that
        /// moves text inside the border.
        /// </summary>
        private int gnHiResFactor;
        /// <summary>
        /// Together with gnDecimals, sets how many dashes GenerateDivider writes.
        /// </summary>
        private int gnFeed;
        /// <summary>
        /// Number of decimal places used to build gsFormat.
        /// </summary>
        private int gnDecimals;
        /// <summary>
        /// Pixel height of one line, the measured font height plus 2; y coordinates are divided by
        /// it to find line indexes.
        /// </summary>
        private int gnLineHeight;
        /// <summary>
        /// Client width minus the vertical scroll bar, the width painted for each line.
        /// </summary>
        private int gnLineWidth;
        /// <summary>
        /// Number of whole lines that fit above the horizontal scroll bar.
        /// </summary>
        private int gnLinesPerPage;
        /// <summary>
        /// Width of one character in pixels, used for every conversion between columns and pixels.
        /// </summary>
        private float gfCharWidth;
        /// <summary>
        /// Number of whole columns that fit in gnLineWidth.
        /// </summary>
        private int gnCharsPerLine;
        /// <summary>
        /// Line on which MoveCaret last placed the caret; the next MoveCaret checks whether that
        /// line needs recalculating.
        /// </summary>
        private int gnLastLine;
        private bool gyBorder;
        private bool gyReadOnly;
        /// <summary>
        /// Cleared by MoveCaret around one Calculate so ReCalc leaves the caret line's text
        /// unformatted.
        /// </summary>
        private bool gyFormatCurrentLine;
        /// <summary>
        /// Cleared by Backspace on the line under a divider, so the next MoveCaret skips its
        /// recalculation once.
        /// </summary>
        private bool gyReCalcOnMoveCaret;
        /// <summary>
        /// Composite format string built by GenerateFormatString from Decimals.
        /// </summary>
        private string gsFormat;
        /// <summary>
        /// Many handlers set these two directly and call MoveCaret afterwards, while the CaretCol
        /// and CaretLine setters call MoveCaret themselves.
        /// </summary>
        private int gnCaretCol;
        private int gnCaretLine;
        /// <summary>
        /// TickCount at the last "=" that produced a total.
        /// </summary>
        private int gnEqualCharPressTime;
        /// <summary>
        /// Anchor and moving end of the selection as (column, line); an X below 0 means there is no
        /// selection.
        /// </summary>
        private Point gptSelStart;
        private Point gptSelEnd;
        /// <summary>
        /// The two selection ends in text order, filled by SelDraw; SelText and DrawLine read these
        /// rather than the raw points.
        /// </summary>
        private Point gptSelStartSorted;
        private Point gptSelEndSorted;
        /// <summary>
        /// Graphics from CreateGraphics, kept for measuring the font in SetFontStyle and released
        /// in the finalizer.
        /// </summary>
        private Graphics gfxTextMeasure;
        /// <summary>
        /// Brushes for text colours, the gray corner, the background and the selection; the
        /// finalizer disposes all six.
        /// </summary>
        private Brush gxBrushTextBlack;
        private Brush gxBrushTextRed;
        private Brush gxBrushTextGreen;
        private Brush gxBrushGray;
        private Brush gxBrushBackground;
        private Brush gxBrushSelBackground;

        /// <summary>
        /// Raised by the Modified setter when the value actually changes.
        /// </summary>
        public event EventHandler ModifiedChanged;
        /// <summary>
        /// Raised by the CalcPadMode setter after the mode changes.
        /// </summary>
        public event EventHandler CalcPadModeChanged;

        // --- Constructor & Destructor ---

        public dorlatoEdit() : this(10, false, 2, 10, true) {
        }

        /// <summary>
        /// An empty tape in calc mode. The control starts at its default size, because resizing
        /// needs the font metrics and the font metrics need room for the scroll bars.
        /// </summary>
        public dorlatoEdit(int nFontSize, bool yFontBold, int nDecimals, int nFeed, bool yShowPercentValues) {
            // The order of the steps below matters: the scroll bars must exist before LineAdd sets
            // scrVert.Maximum, and the measuring Graphics must exist before SetFontStyle uses it.
            gnHiResFactor = dorlatoUtil.HiResFactor;

            // Each scroll bar's ValueChanged handler repaints and repositions the caret, so
            // setting TopLine or LeftChar scrolls the view.
            scrVert = new VScrollBar();
            scrVert.ValueChanged += new EventHandler(scrVert_ValueChanged);
            scrHoriz = new HScrollBar();
            scrHoriz.Maximum = MAX_LINE_LENGTH;
            scrHoriz.ValueChanged += new EventHandler(scrHoriz_ValueChanged);
            Controls.Add(scrVert);
            Controls.Add(scrHoriz);

            lstLine = new ArrayList();
            LineAdd();

            gxBrushTextBlack = new SolidBrush(Color.Black);
            gxBrushTextRed = new SolidBrush(Color.Red);
            gxBrushTextGreen = new SolidBrush(Color.Green);
            gxBrushGray = new SolidBrush(Color.LightGray);
            gxBrushBackground = new SolidBrush(Color.White);
            gxBrushSelBackground = new SolidBrush(Color.LightSkyBlue);
            gfxTextMeasure = CreateGraphics();

            gyCalcPadMode = true;
            gyReCalcOnMoveCaret = true;
            gyFormatCurrentLine = true;
            // Sets all selection points to -1 without repainting, since nothing has been drawn
            // yet.
            SelClear(false);
            // No "=" was handled yet, so no character is dropped.
            gnEqualCharPressTime = Environment.TickCount - IGNORE_AFTER_EQUAL_CHAR;

            // A Feed outside 1 to 19 leaves gnFeed at its default of 0 here.
            Feed = nFeed;
            Decimals = nDecimals;
            ShowPercentValues = yShowPercentValues;
            // SetFontStyle measures the font, creates the caret and calls RefreshScrollBarValues
            // and MoveCaret, so the line list and scroll bars must already be set up.
            SetFontStyle(nFontSize, yFontBold);
            // The first buffer, sized to the client area; OnResize disposes it and creates a new
            // one.
            imgContent = new Bitmap(ClientSize.Width, ClientSize.Height);
        }

        protected override Size DefaultSize {
            get {
                // The control keeps 240 by 240 pixels until a resize.
                return new Size(240, 240);
            }
        }

        ~dorlatoEdit() {
            // Releases the Graphics obtained from CreateGraphics and the six brushes.
            gfxTextMeasure.Dispose();

            gxBrushTextBlack.Dispose();
            gxBrushTextRed.Dispose();
            gxBrushTextGreen.Dispose();
            gxBrushGray.Dispose();
            gxBrushBackground.Dispose();
            gxBrushSelBackground.Dispose();
        }

        // --- Public Properties ---

        public dorlatoCalcLine this[int index] {
            get {
                // Casts the stored ArrayList entry; an index outside 0 to LineCount - 1 throws
                // ArgumentOutOfRangeException.
                return (dorlatoCalcLine)lstLine[index];
            }
        }

        public dorlatoCalcLine LineCurrent {
            get {
                // The line the caret is on.
                return this[CaretLine];
            }
        }

        public int LinesPerPage {
            get {
                return gnLinesPerPage;
            }
        }

        public int TopLine {
            get {
                // Setting it assigns scrVert.Value, which throws if the value is outside the
                // scroll bar's Minimum to Maximum, and fires scrVert_ValueChanged on a change.
                return scrVert.Value;
            }
            set {
                scrVert.Value = value;
            }
        }

        public int CharsPerLine {
            get {
                return gnCharsPerLine;
            }
        }

        public int LeftChar {
            get {
                // Ranges from 0 to MAX_LINE_LENGTH, the horizontal scroll bar's Maximum; setting
                // it fires scrHoriz_ValueChanged on a change.
                return scrHoriz.Value;
            }
            set {
                scrHoriz.Value = value; 
            }
        }

        public int Feed {
            get {
                return gnFeed;
            }
            set {
                // Values outside 1 to 19 are ignored and the old Feed is kept.
                if (value > 0 && value < 20) {
                    gnFeed = value;
                }
            }
        }

        public int Decimals {
            get {
                return gnDecimals;
            }
            set {
                // Values of 10 or more are ignored, but the format string is rebuilt either way.
                if (value < 10) {
                    gnDecimals = value;
                }
                GenerateFormatString();
            }
        }

        public bool ShowPercentValues {
            get {
                return gyShowPercentValues;
            }
            set {
                gyShowPercentValues = value;
            }
        }

        public string Format {
            get {
                // Rebuilt by GenerateFormatString each time Decimals is set.
                return gsFormat;
            }
        }

        private void GenerateFormatString() {
            // Builds a composite format such as "{0:0.00}" for Decimals 2, or "{0:0}" for 0.
            StringBuilder oSB = new StringBuilder("{0:0");
            // The decimal point is added only before the first zero, so Decimals 3 gives
            // "{0:0.000}".
            for (int i = 0; i < Decimals; i++) {
                if (i == 0) {
                    oSB.Append('.');
                }
                oSB.Append('0');
            }
            oSB.Append("}");
            gsFormat = oSB.ToString();
        }

        // --- Public Zeilen-Methoden ---

        public int LineAdd() {
            // Every add, insert or remove resets scrVert.Maximum to the last line index so the
            // scroll bar can reach each line; ArrayList.Add returns the index of the new line.
            int lRet = lstLine.Add(new dorlatoCalcLine(this));
            scrVert.Maximum = lstLine.Count - 1;
            return lRet;
        }

        public int LineAdd(dorlatoCalcLine xLine) {
            // Stores the given line object at the end.
            int lRet = lstLine.Add(xLine);
            scrVert.Maximum = lstLine.Count - 1;
            return lRet;
        }

        public int LineAdd(string sLine) {
            int lRet = lstLine.Add(new dorlatoCalcLine(this, sLine));
            scrVert.Maximum = lstLine.Count - 1;
            return lRet;
        }

        public void LineInsert(int nBeforeLineIndex, dorlatoCalcLine xLine) {
            // Inserts before the given index; an index equal to LineCount appends, which ReCalc
            // uses to add a divider or total at the end.
            lstLine.Insert(nBeforeLineIndex, xLine);
            scrVert.Maximum = lstLine.Count - 1;
        }

        public void LineInsert(int i, string sLine) {
            lstLine.Insert(i, new dorlatoCalcLine(this, sLine));
            scrVert.Maximum = lstLine.Count - 1;
        }

        public void LineRemove(int i) {
            // The caret and selection are not adjusted here; callers move them.
            lstLine.RemoveAt(i);
            scrVert.Maximum = lstLine.Count - 1;
        }

        public string GenerateDivider() {
            StringBuilder oSB = new StringBuilder(" ");
            // The dash count is Feed + Decimals + 3 after a leading space, e.g. 10 + 2 + 3 = 15
            // dashes.
            for (int i = 0; i < this.Feed + this.Decimals + 3; i++) {
                oSB.Append("-");
            }
            return oSB.ToString();
        }

        public int LineCount {
            get {
                return lstLine.Count;
            }
        }

        // --- Methoden für die Selektion ---

        public void SelClear() {
            // Repaints only when a selection existed, so clearing an empty selection causes no
            // repaint.
            SelClear(SelAvail);
        }

        public void SelClear(bool yRedraw) {
            // Every point goes to -1, the value SelAvail tests for.
            gptSelStart.X = -1; gptSelStart.Y = -1;
            gptSelEnd.X = -1; gptSelEnd.Y = -1;
            gptSelStartSorted.X = -1; gptSelStartSorted.Y = -1;
            gptSelEndSorted.X = -1; gptSelEndSorted.Y = -1;
            if (yRedraw) {
                Invalidate();
            }
        }

        public bool SelAvail {
            get {
                // A selection exists when the start column is 0 or more; SelClear sets every point
                // to -1.
                return (gptSelStart.X >= 0);
            }
        }

        public void SelDraw() {
            SelDraw(CaretLine);
        }

        /// <summary>
        /// Puts the selection ends in text order into the Sorted points, which painting and SelText
        /// use.
        /// </summary>
        public void SelDraw(int nLine) {
            // Lines are compared first, and columns only when both ends are on one line; start (5,
            // 3) and end (2, 1) give sorted start (2, 1) and sorted end (5, 3).
            if (gptSelStart.Y > gptSelEnd.Y) {
                gptSelStartSorted.X = gptSelEnd.X; gptSelStartSorted.Y = gptSelEnd.Y;
                gptSelEndSorted.X = gptSelStart.X; gptSelEndSorted.Y = gptSelStart.Y;
            } else if (gptSelStart.Y < gptSelEnd.Y) {
                gptSelStartSorted.X = gptSelStart.X; gptSelStartSorted.Y = gptSelStart.Y;
                gptSelEndSorted.X = gptSelEnd.X; gptSelEndSorted.Y = gptSelEnd.Y;
            } else {
                gptSelStartSorted.Y = gptSelStart.Y;
                gptSelEndSorted.Y = gptSelEnd.Y;
                if (gptSelStart.X > gptSelEnd.X) {
                    gptSelStartSorted.X = gptSelEnd.X;
                    gptSelEndSorted.X = gptSelStart.X;
                } else {
                    gptSelStartSorted.X = gptSelStart.X;
                    gptSelEndSorted.X = gptSelEnd.X;
                }
            }

            // The whole control is invalidated, since a change of selection can affect any visible
            // line.
            Invalidate();
        }

        public int SelStartCol {
            get {
                return gptSelStartSorted.X;
            }
        }

        public int SelStartLine {
            get {
                return gptSelStartSorted.Y;
            }
        }

        public int SelEndCol {
            get {
                return gptSelEndSorted.X;
            }
        }

        public int SelEndLine {
            get {
                return gptSelEndSorted.Y;
            }
        }

        public void SelectAll() {
            // A document of a single empty line has nothing to select, so nothing happens.
            if (LineCount > 1 || this[0].Length > 0) {
                gptSelStart.Y = 0; gptSelStart.X = 0;
                // The end goes to the end of the last line, so SelText then returns the whole text
                // with "\r\n" between lines.
                gptSelEnd.Y = LineCount - 1; gptSelEnd.X = this[gptSelEnd.Y].Length;
                SelDraw();
            }
        }

        public string SelText {
            get {
                if (!SelAvail) {
                    return "";
                } else {
                    StringBuilder oSB = new StringBuilder(64);
                    dorlatoCalcLine xLine;
                    for (int lY = gptSelStartSorted.Y; lY <= gptSelEndSorted.Y; lY++) {
                        xLine = this[lY];
                        // Only the first line starts at the start column and only the last line
                        // stops at the end column; start (2, 0) and end (3, 1) over "abcde" and
                        // "fghij" give "cde\r\nfgh".
                        int nF = (lY == gptSelStartSorted.Y) ? gptSelStartSorted.X : 0;
                        int nT = (lY == gptSelEndSorted.Y) ? gptSelEndSorted.X : xLine.Length;
                        // An empty stretch adds no text, but the line break below is still
                        // written, so empty lines are kept in the copy.
                        if (nT > nF) {
                            oSB.Append(xLine.ToString().Substring(nF, nT - nF));
                        }
                        if (lY<gptSelEndSorted.Y) {
                            oSB.Append(NEW_LINE);
                        }
                    }
                    return oSB.ToString();
                }
            }
            set {
                if (!SelAvail) {
                    return;
                }
                dorlatoCalcLine xLine = this[gptSelEndSorted.Y];
                string sAfterEnd = "";
                // On a multi-line selection, the text after the end column is saved and joined
                // back on once the lines in between are removed.
                if (gptSelStartSorted.Y < gptSelEndSorted.Y) {
                    sAfterEnd = xLine.ToString().Substring(gptSelEndSorted.X, xLine.Length-gptSelEndSorted.X);
                }
                // Goes from the bottom up so RemoveAt does not shift the indexes still to be
                // visited.
                for (int lY = gptSelEndSorted.Y; lY >= gptSelStartSorted.Y; lY--) {
                    // The last line of a multi-line selection is removed whole, since its tail is
                    // already saved in sAfterEnd; lines strictly between start and end are removed
                    // too.
                    if (lY == gptSelEndSorted.Y && gptSelStartSorted.Y < gptSelEndSorted.Y) {
                        lstLine.RemoveAt(lY);
                    } else if (lY > gptSelStartSorted.Y && lY < gptSelEndSorted.Y) {
                        lstLine.RemoveAt(lY);
                    } else {
                        // Only the start line stays, losing the part from its start column to its
                        // end, or up to the end column when the selection is on one line.
                        xLine = this[lY];
                        int lF = (lY == gptSelStartSorted.Y) ? gptSelStartSorted.X : 0;
                        int lT = (lY == gptSelEndSorted.Y) ? gptSelEndSorted.X : xLine.Length;
                        if (lT > lF) {
                            xLine.Remove(lF, lT - lF);
                        }
                    }
                }
                // InsertTextAt sets the caret to the end of the inserted text, which is where the
                // saved tail is joined.
                InsertTextAt(gptSelStartSorted.Y, gptSelStartSorted.X, value);
                if (sAfterEnd.Length > 0) {
                    // Appending at the caret line leaves the caret between the inserted text and
                    // the old tail.
                    LineCurrent.Append(sAfterEnd);
                }
                // SelClear repaints because the selection points are still set at this point;
                // MoveCaret then scrolls to the new caret.
                SelClear();
                MoveCaret();
            }
        }

        private void InsertTextAt(int nLine, int nCol, string sText) {
            // Splits on '\n' and strips '\r' from each part, so both "\r\n" and "\n" line breaks
            // work.
            string[] aText = sText.Split(new char[] {'\n'});
            dorlatoCalcLine xLine;
            string sLeft;
            // Text without a line break is inserted in place and the caret moves past it; "12" at
            // column 3 leaves the caret at column 5.
            if (aText.Length == 1) {
                this[nLine].Insert(nCol, aText[0]);
                gnCaretLine = nLine + (aText.Length - 1);
                gnCaretCol = nCol + aText[0].Length;
            } else if (aText.Length > 1) {
                xLine = this[nLine];
                sLeft = "";
                // The part right of nCol is cut and kept in sLeft, and the first part of the text
                // takes its place.
                if (nCol < xLine.Length) {
                    sLeft = xLine.ToString().Substring(nCol, xLine.Length - nCol);
                    xLine.Remove(nCol, xLine.Length - nCol);
                    xLine.Insert(nCol, aText[0].Replace("\r", ""));
                } else {
                    xLine.Append(aText[0].Replace("\r", ""));
                }
                // Each further part becomes a new line inserted right after the previous one.
                for (int i = 1; i < aText.Length; i++) {
                    lstLine.Insert(nLine + i, new dorlatoCalcLine(this, aText[i].Replace("\r", ""))); 
                }
                // Text that was right of the caret is joined onto the end of the last inserted
                // line, and the caret goes where the pasted text ends.
                if (sLeft.Length > 0) {
                    int nLastPart = aText.Length - 1;
                    if (aText[nLastPart].Length > 0 && aText[nLastPart][aText[nLastPart].Length-1] == '\n') {
                        gnCaretLine = nLine + aText.Length;
                        gnCaretCol = 0;
                        lstLine.Insert(gnCaretLine, new dorlatoCalcLine(this, sLeft));
                    } else {
                        gnCaretLine = nLine + (aText.Length - 1);
                        gnCaretCol = this[gnCaretLine].Length;
                        this[gnCaretLine].Append(sLeft);
                    }
                } else {
                    gnCaretLine = nLine + (aText.Length - 1);
                    gnCaretCol = aText[aText.Length - 1].Length;
                }
            }
            // Set once here because the loop above inserts through lstLine directly, not through
            // LineInsert.
            scrVert.Maximum = lstLine.Count - 1;
        }

        public void Insert(string text) {
            // With a selection, the text replaces it through SelText, which also moves the caret.
            if (SelAvail) {
                SelText = text;
                return;
            }
            InsertTextAt(CaretLine, CaretCol, text);
            MoveCaret();
            Invalidate();
        }

        public void Clear() {
            // Leaves one empty line with the caret at its start; the calc mode and the Modified
            // flag are not changed.
            lstLine.Clear();
            gnCaretCol = 0;
            gnCaretLine = 0;
            SelClear();
            LineAdd();
            Invalidate();
            MoveCaret();
        }

        public void ClearLine()
        {
            // Empties the caret line; any selection is dropped without its own repaint, since
            // Invalidate below repaints everything.
            if(LineCurrent.Length>0)
            {
                LineCurrent.Remove(0, LineCurrent.Length);
                if (SelAvail)
                {
                    SelClear(false);
                }
            }
            // Assigned through the setter, so MoveCaret runs.
            CaretCol = 0;
            // Recalculates from the line below, if there is one, since the emptied line may have
            // been part of that line's number block.
            if (CaretLine < lstLine.Count - 1)
            {
                Calculate(CaretLine + 1);
            }
            Invalidate();
        }

        public bool LoadFromFile(string sFileName) {
            bool yRet = false;
            // The mode follows the ".cpd" extension; it is set while the old lines still stand,
            // because switching calc mode on works on the caret line.
            CalcPadMode =(dorlatoUtil.ExtractFileExt(sFileName) == ".cpd");
            lstLine.Clear();
            gnCaretCol = 0;
            gnCaretLine = 0;
            SelClear();
            try {
                using (System.IO.StreamReader oRead = new System.IO.StreamReader(sFileName)) {
                    string sLine;
                    while ((sLine = oRead.ReadLine()) != null) {
                        // Each file line becomes one line object, with each tab replaced by four
                        // spaces so that every character takes one column.
                        lstLine.Add(new dorlatoCalcLine(this, sLine.Replace("\t", "    ")));
                    }
                }
                // Only .cpd files are calculated, and ReCalcAll writes a divider and total after
                // each run of two or more number lines.
                if (CalcPadMode) {
                    ReCalcAll();
                }
                yRet = true;
            } catch (Exception) {
                // Keeps at least one line after a failed read, since the caret and painting index
                // line 0.
                if (lstLine.Count == 0) {
                    LineAdd();
                }
            }
            // Set here because the lines above were added through lstLine directly.
            scrVert.Maximum = lstLine.Count - 1;
            Invalidate();
            MoveCaret();
            // A freshly loaded file counts as unmodified even when ReCalcAll changed lines in it.
            Modified = false;
            return yRet;
        }

        public bool SaveToFile(string sFileName) {
            try {
                using (System.IO.StreamWriter oSWrite = new System.IO.StreamWriter(sFileName)) {
                    for (int i = 0; i < lstLine.Count; i++) {
                        // Each line is written with its current text, including the dividers and
                        // totals written by calculation.
                        oSWrite.WriteLine(this[i].ToString());
                    }
                }
                Modified = false;
                // The mode is switched only after a successful write, so saving under another
                // extension turns calculation on or off without changing what was written.
                CalcPadMode = (dorlatoUtil.ExtractFileExt(sFileName) == ".cpd");
                return true;
            } catch (Exception) {
                return false;
            }
        }

        public bool Modified {
            get {
                return gyModified;
            }
            set {
                // ModifiedChanged fires only when the value actually changes.
                if (value != gyModified) {
                    gyModified = value;
                    if (ModifiedChanged != null) {
                        ModifiedChanged(this, new EventArgs());
                    }
                }
            }
        }


        // --- Public Zwischenablageoperationen ---

        public void ClipCopy() {
            // With no selection the clipboard is left as it was.
            if (SelAvail) {
                Clipboard.Text = this.SelText;
            }
        }

        public void ClipPaste() {
            // Replaces any selection, then recalculates around the caret line, which is now the
            // last line of the pasted text.
            Insert(Clipboard.Text);
            Calculate();
        }

        public void ClipCut() {
            if (SelAvail) {
                Clipboard.Text = this.SelText;
                SelText = "";
                // Tries the line that now follows the cut first, and the caret line only if that
                // starts no calculation.
                if (CaretLine < lstLine.Count-1 && !Calculate(CaretLine + 1)) {
                    Calculate();
                }
            }
        }

        public void ClipDelete() {
            if (SelAvail) {
                SelText = "";
                // Recalculates from the line below the caret, if there is one, because removing
                // the selection can join or split number blocks.
                if (CaretLine < lstLine.Count - 1) {
                    Calculate(CaretLine + 1);
                }
            }
        }

        // --- Mausereignisse ---

        protected override void OnMouseDown(MouseEventArgs e) {
            // Set even in a read-only control, though only an editable one moves the caret and
            // clears the selection.
            gyMouseDown = true;
            if (!ReadOnly) {
                this.Focus();
                SelClear();
                Caret.Create();
                Caret.Visible = true;
                MoveCaretToCoord(e.X, e.Y);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            if (gyMouseDown && !ReadOnly) {
                // The anchor is the caret position at the first move of a drag, which is where
                // OnMouseDown placed it.
                if (gptSelStart.X < 0) {
                    gptSelStart.X = CaretCol; 
                    gptSelStart.Y = CaretLine;
                }
                Point pTo = CoordToLineCol(e.X, e.Y);
                // Moving back onto the anchor removes the selection; a later move takes the caret
                // position as a new anchor.
                if (pTo.X == gptSelStart.X && pTo.Y == gptSelStart.Y) {
                    SelClear(true);
                } else {
                    // Repaints and moves the caret only when the end point changed, so moves
                    // within one character do nothing.
                    if (pTo.X != gptSelEnd.X || pTo.Y != gptSelEnd.Y) {
                        gptSelEnd = pTo;
                        SelDraw();
                        gnCaretCol = gptSelEnd.X;
                        gnCaretLine = gptSelEnd.Y;
                        MoveCaret();
                    }
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            gyMouseDown = false;
        }

        // --- Tastaturereignisse ---

        public void AddKeyToKeyDownQueue(Keys xKeyCode) {
            // Runs the key through OnKeyDown at once; modifier flags such as Shift come only from
            // the key code given.
            OnKeyDown(new KeyEventArgs(xKeyCode));
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // The caret line before the key, passed to SelDraw.
            int nLastLine = gnCaretLine;
            switch (e.KeyCode) {
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                case Keys.Home:
                case Keys.End:
                    // With Shift the selection anchor is set before the caret moves; the second
                    // switch sets the end after.
                    if (e.Shift && !SelAvail) {
                        gptSelStart.Y = CaretLine; 
                        gptSelStart.X = CaretCol;
                    }
                    break;
                case Keys.Back:
                case Keys.Delete:
                case Keys.Enter:
                    // A read-only control takes no editing keys.
                    if (ReadOnly) {
                        return;
                    }
                    break;
            }
            switch (e.KeyCode) {
                case Keys.Back:
                    // With a selection, Backspace removes it and recalculates from the line below.
                    if (SelAvail) {
                        SelText = "";
                        if (CaretLine < lstLine.Count - 1) {
                            Calculate(CaretLine + 1);
                        }
                        return;
                    } else {
                        // Backspace at column 0 joins this line onto the end of the line above and
                        // puts the caret at the join.
                        if (CaretCol == 0) {
                            if (CaretLine > 0) {
                                dorlatoCalcLine oLineBefore = this[CaretLine - 1];
                                gnCaretCol = oLineBefore.Length;
                                oLineBefore.Append(this.LineCurrent.ToString());
                                this.LineRemove(CaretLine);
                                gnCaretLine--;
                                // Recalculates only when the joined line belongs to a block that
                                // ends at a divider or sits under one.
                                if (IsCompleteCalculation(gnCaretLine)) {
                                    Calculate();
                                }
                                Invalidate();
                            }
                        } else {
                            tLineType eTypeBefore = LineCurrent.Type;
                            gnCaretCol--;
                            LineCurrent.Remove(gnCaretCol, 1);
                            // After editing the line below a divider (a total), the next caret
                            // move skips recalculation, so the edited total is not overwritten
                            // right away.
                            if (gnCaretLine-1 >= 0 && this[gnCaretLine - 1].Type==tLineType.ltDivider) {
                                gyReCalcOnMoveCaret = false;
                            } else if ((eTypeBefore == tLineType.ltNumber) && (LineCurrent.Type != tLineType.ltNumber) && this.IsCompleteCalculation(gnCaretLine + 1)) {
                                Calculate(gnCaretLine + 1);
                            }
                            // Redraws only the caret line, straight to the screen.
                            DrawLine();
                        }
                    }
                    break;
                case Keys.Delete:
                    if (SelAvail) {
                        SelText = "";
                        if (CaretLine < lstLine.Count - 1) {
                            Calculate(CaretLine + 1);
                        }
                        return;
                    } else {
                        // Delete at the end of a line pulls the next line up onto this one.
                        if (CaretCol == LineCurrent.Length) {
                            if (CaretLine < LineCount - 1) {
                                dorlatoCalcLine oLineNext = this[CaretLine + 1];
                                LineCurrent.Append(oLineNext.ToString());
                                this.LineRemove(CaretLine + 1);
                                Calculate();
                                Invalidate();
                            }
                        } else {
                            LineCurrent.Remove(CaretCol, 1);
                            DrawLine();
                        }
                    }
                    break;
                case Keys.Enter:
                    if (SelAvail) {
                        // Enter over a selection replaces it with a line break.
                        SelText = new string(NEW_LINE);
                        if (CaretLine < lstLine.Count - 1) {
                            Calculate(CaretLine + 1);
                        }
                        return;
                    } else {
                        // HandleCalculateRequest first tries to total the block; when it does not,
                        // Enter splits the line at the caret.
                        if (!HandleCalculateRequest()) {
                            string sLine = LineCurrent.ToString();
                            // The text from the caret onward moves to a new line inserted below,
                            // and the caret goes to the start of that line.
                            dorlatoCalcLine xLineNew = CaretCol < sLine.Length 
                                ? new dorlatoCalcLine(this, sLine.Substring(CaretCol))
                                : new dorlatoCalcLine(this);
                            if (CaretCol < sLine.Length) {
                                LineCurrent.Remove(CaretCol, sLine.Length - CaretCol);
                            }
                            gnCaretCol = 0;
                            gnCaretLine++;
                            LineInsert(CaretLine, xLineNew);
                            // Recalculates from the new line, or from the line after it when the
                            // new line starts nothing.
                            if (!Calculate() && CaretLine < LineCount - 1) {
                                Calculate(CaretLine + 1);
                            }
                            Invalidate();
                        }
                    }
                    break;
                case Keys.Left:
                    if (e.Control) {
                        JumpToPrevWord();
                    } else {
                        // The column may drop below 0 here; it is clamped after the switch.
                        this.gnCaretCol--;
                    }
                    break;
                case Keys.Right:
                    if (e.Control) {
                        JumpToNextWord();
                    } else {
                        // A column past the line end is clamped later by MoveCaret.
                        this.gnCaretCol++;
                    }
                    break;
                case Keys.Up:
                    // Ctrl+Up scrolls one line without moving the caret and returns before the
                    // caret is placed.
                    if (e.Control) {
                        if (TopLine > 0) {
                            TopLine--;
                            return;
                        }
                    } else {
                        gnCaretLine--;
                    }
                    break;
                case Keys.Down:
                    if (e.Control) {
                        // Ctrl+Down stops once the last line is at the bottom of the page.
                        if (TopLine < (LineCount - LinesPerPage)) {
                            TopLine++;
                            return;
                        }
                    } else {
                        gnCaretLine++;
                    }
                    break;
                case Keys.Home:
                    gnCaretCol = 0;
                    if (e.Control) {
                        gnCaretLine = 0;
                    }
                    break;
                case Keys.End:
                    if (e.Control) {
                        gnCaretLine = LineCount - 1;
                    }
                    gnCaretCol = LineCurrent.Length;
                    break;
            }
            // The line is kept within 0 to LineCount - 1 for every key; the column's upper bound
            // is left to MoveCaret.
            if (gnCaretCol < 0) { 
                gnCaretCol = 0; 
            }
            if (gnCaretLine < 0) {
                gnCaretLine = 0;
            } else if (gnCaretLine >= LineCount) {
                gnCaretLine = LineCount-1;
            }
            switch (e.KeyCode) {
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                case Keys.Home:
                case Keys.End:
                    if (e.Shift) {
                        gptSelEnd.Y = CaretLine; 
                        // MoveCaret clamps the caret to the line's end only below, so the end of
                        // the selection is clamped here (Shift+Down into a shorter line).
                        gptSelEnd.X = System.Math.Min(CaretCol, LineCurrent.Length);
                        SelDraw(nLastLine);
                    } else {
                        // Moving without Shift drops any selection.
                        if (SelAvail) {
                            SelClear();
                        }
                    }
                    break;
            }
            // MoveCaret also recalculates the line the caret left, if it was an edited number
            // line.
            MoveCaret();
        }

        public void AddCharToKeyPressQueue(char cValue) {
            // Runs the character through OnKeyPress at once.
            OnKeyPress(new KeyPressEventArgs(cValue));
        }

        protected override void OnKeyPress(KeyPressEventArgs e) {
            // Characters below 32, which include Backspace and Enter, are handled in OnKeyDown
            // instead.
            ushort lChar = Convert.ToUInt16(e.KeyChar);
            if (lChar < 32 || ReadOnly) {
                return;
            }
            // Characters within IGNORE_AFTER_EQUAL_CHAR milliseconds of a handled "=" are dropped,
            // so a repeated key press does not land on the new empty line.
            if (Environment.TickCount - gnEqualCharPressTime < IGNORE_AFTER_EQUAL_CHAR) {
                e.Handled = true;
                return;
            }
            // A typed character replaces the selection.
            if (SelAvail) {
                SelText = e.KeyChar.ToString();
                return;
            }
            bool yReCalc = false, yHandled = false;
            // Operators and "=" are special only on a number line in calc mode; otherwise the
            // character is inserted as text.
            if (CalcPadMode && (LineCurrent.Type == tLineType.ltNumber)) {
                if (dorlatoCalcLine.KeyIsOperator(e.KeyChar)) {
                    // An operator typed after the number starts a new operand line " op " below;
                    // an operator typed before it edits the line and recalculates the block.
                    if (LineCurrent.NumberPos < CaretCol) {
                        // Typing "+" after "12" formats that line, adds a line " + " below it and
                        // puts the caret after the operator.
                        LineCurrent.FormatLine();
                        gnCaretLine++;
                        LineInsert(CaretLine, " " + e.KeyChar + " ");
                        CaretCol = LineCurrent.Length;
                        Invalidate();
                        yHandled = true;
                    } else {
                        // The operator is inserted as ordinary text below, and the whole block is
                        // then recalculated.
                        yReCalc = true; 
                    }
                } else if (e.KeyChar == '=' && HandleCalculateRequest()) {
                    yHandled = true;
                    MoveCaret();
                    // Starts the IGNORE_AFTER_EQUAL_CHAR window only when "=" produced a total.
                    gnEqualCharPressTime = Environment.TickCount;
                }
            }
            if (!yHandled) {
                // The character goes in at the caret and only this line is redrawn; CaretCol++
                // then runs MoveCaret.
                LineCurrent.Insert(CaretCol, e.KeyChar.ToString());
                DrawLine();
                CaretCol++;
            }
            if (yReCalc) {
                ReCalc();
                Invalidate();
            }
        }

        // --- Tastaturzeugsuff ---

        protected override void OnKeyUp(KeyEventArgs e) {
            base.OnKeyUp(e);
        }

        public int CaretCol {
            get {
                return gnCaretCol;
            }
            // Setting it calls MoveCaret, which scrolls, clamps the column to the line length and
            // may recalculate the line just left.
            set {
                gnCaretCol = value;
                MoveCaret();
            }
        }

        public int CaretLine {
            get {
                return gnCaretLine;
            }
            set {
                gnCaretLine = value;
                MoveCaret();
            }
        }

        protected void MoveCaret() {
            // Recalculates the line the caret has just left if it is an edited number line;
            // gyReCalcOnMoveCaret false skips one such pass and is then set again.
            if (gnLastLine < lstLine.Count && this[gnLastLine].Type == tLineType.ltNumber && this[gnLastLine].Modified) {
                if (gyReCalcOnMoveCaret) {
                    if (IsCompleteCalculation(gnLastLine)) {
                        // When the caret is still on that line, its text is left unformatted
                        // during this calculation.
                        if (gnLastLine == gnCaretLine) {
                            gyFormatCurrentLine = false;
                        }
                        Calculate(gnLastLine);
                        gyFormatCurrentLine = true;
                    }
                } else {
                    gyReCalcOnMoveCaret = true;
                }
            }
            // Each scroll branch returns early; the scroll bar's ValueChanged handler calls
            // MoveCaret again to place the caret.
            if (CaretLine < TopLine) {
                TopLine = CaretLine;
                return;
            } else if (CaretLine >= TopLine + LinesPerPage) {
                // With LinesPerPage 10 and CaretLine 25, TopLine becomes 16 and the caret ends up
                // on the bottom row.
                TopLine = CaretLine - LinesPerPage + 1;
                return;
            }

            if (CaretCol < LeftChar) {
                LeftChar = CaretCol;
                return;
            } else if (CaretCol >= LeftChar + CharsPerLine) {
                // With CharsPerLine 30 and CaretCol 40, LeftChar becomes 11 and the caret ends up
                // in the last visible column.
                LeftChar = CaretCol - CharsPerLine + 1;
                return;
            }

            // The column is clamped to the line length only after scrolling, so Up and Down into a
            // shorter line end at its end.
            if (CaretCol >= this[CaretLine].Length) {
                 gnCaretCol = this[CaretLine].Length;
            }

            // Position within the visible area: the column offset times the character width and
            // the row offset times the line height, so column 5 at LeftChar 0 and width 8.0 gives
            // x 40.
            Caret.SetPos((int)((CaretCol - LeftChar)*(double)gfCharWidth), (CaretLine - TopLine)*gnLineHeight);
            // Recorded only once the caret is placed, so after an early return for scrolling the
            // previous line is still checked on the next call.
            gnLastLine = CaretLine;
        }

        public void MoveCaretToCoord(int x, int y) {
            // Used by mouse clicks; the position is clamped to an existing line and column.
            Point p = CoordToLineCol(x, y);
            gnCaretCol = p.X;
            gnCaretLine = p.Y;
            MoveCaret();
        }

        public Point CoordToLineCol(int x, int y) {
            Point p = new Point();
            p.Y = this.TopLine + y / gnLineHeight;
            if (p.Y > LineCount - 1) {
                p.Y = LineCount - 1;
            } else if (p.Y < 0) {
                p.Y = 0;
            }
            // Truncation picks the character under x, so a click on the right half of a character
            // still lands before it; an x beyond the text goes to the line end.
            p.X = this.LeftChar + (int)(x / gfCharWidth);
            if (p.X > this[p.Y].Length) {
                p.X = this[p.Y].Length;
            } else if (p.X < 0) {
                p.X = 0;
            }
            return p;
        }

        // --- Anzeige ---

        private void RefreshScrollBarValues() {
            gnLineWidth = this.ClientRectangle.Width - scrVert.Width;
            // Client height 240, a scroll bar 17 high and line height 20 give (240 - 17) / 20 = 11
            // lines.
            gnLinesPerPage = (this.ClientRectangle.Height - scrHoriz.Height)/gnLineHeight;
            // A monospaced font is assumed: the width measured from ten digits is used for every
            // character.
            gnCharsPerLine = (int) (gnLineWidth/gfCharWidth);

            scrVert.Top = 0;
            scrVert.Left = this.ClientRectangle.Width - scrVert.Width;
            scrVert.Height = this.ClientRectangle.Height - scrHoriz.Height;
            // A click on the track scrolls by one visible page; the horizontal bar below does the
            // same with columns.
            scrVert.LargeChange = gnLinesPerPage;

            scrHoriz.Left = 0;
            scrHoriz.Width = this.ClientRectangle.Width - scrVert.Width;
            scrHoriz.Top = this.ClientRectangle.Height - scrHoriz.Height;
            scrHoriz.LargeChange = this.CharsPerLine;
        }

        protected override void OnResize(EventArgs e) {
            RefreshScrollBarValues();
            // The old buffer is disposed before a new one of the client size replaces it.
            if (imgContent != null) {
                imgContent.Dispose();
            }
            imgContent = new Bitmap(ClientSize.Width, ClientSize.Height);
            // Keeps the caret inside the view after the page size changed.
            MoveCaret();
            Invalidate();
        }

        protected void JumpToPrevWord() {
            // At column 0 it wraps to the end of the previous line.
            if (gnCaretCol == 0) {
                if (this.gnCaretLine>0) {
                    this.gnCaretLine--;
                    this.gnCaretCol = this.LineCurrent.Length;
                }
            } else {
                string sLine = LineCurrent.ToString();
                // Skips back over characters that are not letters or digits, then back over the
                // word to its first character; on "ab cd" from column 5 it stops at 3.
                while (this.gnCaretCol > 0) {
                    this.gnCaretCol--;
                    if (Char.IsLetterOrDigit(sLine[this.gnCaretCol]) == true) {
                        break;
                    }
                }
                while (this.gnCaretCol>0) {
                    if (Char.IsLetterOrDigit(sLine[this.gnCaretCol])) {
                        this.gnCaretCol--;
                    } else {
                        this.gnCaretCol++;
                        break;
                    }
                }
            }
        }

        protected void JumpToNextWord() {
            // At the end of the line it wraps to the start of the next line.
            if (gnCaretCol == LineCurrent.Length) {
                if (gnCaretLine < LineCount - 1) {
                    gnCaretLine ++;
                    gnCaretCol = 0;
                }
            } else {
                string sLine = LineCurrent.ToString();
                // Skips the rest of the current word, then any white space; on "ab  cd" from
                // column 0 it stops at 4.
                while (this.gnCaretCol < sLine.Length) {
                    if (Char.IsLetterOrDigit(sLine[this.gnCaretCol]) == false) {
                        break;
                    }
                    this.gnCaretCol++;
                }
                while (this.gnCaretCol < sLine.Length) {
                    if (Char.IsWhiteSpace(sLine[this.gnCaretCol])) {
                        this.gnCaretCol++;
                    } else {
                        break;
                    }
                }
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
        }

        public bool ReadOnly {
            get {
                return gyReadOnly;
            }
            set {
                // Read by the mouse, key, scroll and focus handlers; setting it does not itself
                // create or destroy the caret.
                gyReadOnly = value;
            }
        }

        public bool Border {
            get {
                return gyBorder;
            }
            set {
                // Repaints because the border moves all text by gnHiResFactor.
                gyBorder = value;
                Invalidate();
            }
        }

        public void SetFontStyle(int nSize, bool yBold) {
            if (yBold) {
                // The width computations assume a monospaced font, so the face is fixed and only
                // the size and weight vary.
                this.Font = new Font("Courier New", nSize, FontStyle.Bold);
            } else {
                this.Font = new Font("Courier New", nSize, FontStyle.Regular);
            }
            // The sample has tall and descending characters so the measured height covers a full
            // line; 2 pixels of spacing are added.
            this.gnLineHeight = (int)(gfxTextMeasure.MeasureString("Alfqg!|°", this.Font).Height) + 2;
            bool yCaretVisible = false;
            // The caret is rebuilt at the new height and shown again only if it was visible and
            // the control has focus.
            if (this.Caret != null) {
                yCaretVisible = this.Caret.Visible;
                this.Caret.Destroy();
            }
            this.Caret = new dorlatoCaret(this.gnLineHeight);
            if (this.Focused && yCaretVisible) {
                this.Caret.Create();
                this.Caret.Visible = true;
            }
            string sTest = "1234567890";
            // The average over ten digits: 80 pixels for the sample gives 8.0 per character.
            this.gfCharWidth = gfxTextMeasure.MeasureString(sTest, this.Font).Width/sTest.Length;
            // The page size and columns depend on the new metrics, so they are recomputed before
            // the caret is placed.
            RefreshScrollBarValues();
            MoveCaret();
            Invalidate();
        }

        // --- Malen ---

        protected override void OnPaint(PaintEventArgs e) {
            // The caret is hidden during painting and shown again at the end.
            Caret.Visible = false;
            // Draws into the off-screen bitmap and then copies it in one step, and
            // OnPaintBackground is empty, to avoid flicker.
            Graphics gfx = Graphics.FromImage(imgContent);

            // Draws at most one page of lines, fewer when the document ends sooner.
            int nLines = LineCount - TopLine > LinesPerPage
                ? LinesPerPage : LineCount - TopLine;
            for (int i = 0; i < nLines; i++) {
                DrawLine(TopLine + i, gfx);
            }

            // The area below the last drawn line is filled with the background.
            if (nLines < this.LinesPerPage) {
                int nY = nLines * gnLineHeight;
                Rectangle oRect = new Rectangle(0, nY, gnLineWidth, base.Height - nY);
                gfx.FillRectangle(gxBrushBackground, oRect);
            }
            // Also fills the partial row left below the last whole line.
            int lLeft = this.ClientRectangle.Height - (this.LinesPerPage * gnLineHeight);
            if (lLeft > 0) {
                Rectangle oRect2 = new Rectangle(0, this.LinesPerPage * gnLineHeight, gnLineWidth, lLeft);
                gfx.FillRectangle(gxBrushBackground, oRect2);
            }
            // The square between the two scroll bars is painted gray.
            gfx.FillRectangle(gxBrushGray, scrHoriz.Bounds.Right, scrVert.Bounds.Bottom, this.ClientSize.Width - scrHoriz.Bounds.Right - 1, this.ClientSize.Height - scrVert.Bounds.Bottom - 1);
            if (gyBorder) {
                // The border is a left and a top line, each gnHiResFactor pixels thick.
                gfx.FillRectangle(gxBrushTextBlack, 0, 0, gnHiResFactor, base.Bounds.Bottom);
                gfx.FillRectangle(gxBrushTextBlack, 0, 0, base.Bounds.Right, gnHiResFactor);
            }
            e.Graphics.DrawImage(imgContent, 0, 0);
            gfx.Dispose();
            Caret.Visible = true;
        }

        private void DrawLine() {
            DrawLine(CaretLine);
        }

        private void DrawLine(int i) {
            Caret.Visible = false;
            // Draws one line straight to the screen, without the buffer, for quick updates while
            // typing.
            Graphics gfx = this.CreateGraphics();
            DrawLine(i, gfx);
            gfx.Dispose();
            Caret.Visible = true;
        }

        protected void DrawLine(int i, Graphics gfx) {
            dorlatoCalcLine xLine = this[i];
            // Lines are placed relative to TopLine and shifted left by LeftChar columns, then
            // moved in by the border width when a border is shown.
            int y = (i-TopLine)*gnLineHeight;
            int x = -(int)(LeftChar*gfCharWidth);
            if (gyBorder) {
                y += gnHiResFactor;
                x += gnHiResFactor;
            }
            if (this.SelAvail && SelStartLine <= i && SelEndLine >= i) {
                // A line strictly inside a multi-line selection is filled whole.
                if (SelStartLine < i && SelEndLine > i) {
                    gfx.FillRectangle(this.gxBrushSelBackground, 0, y, gnLineWidth, gnLineHeight);
                } else {
                    if (SelStartLine == SelEndLine) {
                        // A one-line selection splits the row into unselected, selected and
                        // unselected parts; columns 2 to 5 at width 8 with LeftChar 0 give x 16
                        // and width 24.
                        int nLeftBefore = (int)((SelStartCol - LeftChar)*gfCharWidth);
                        int nSelWidth = (int)((SelEndCol - LeftChar - (SelStartCol - LeftChar))*gfCharWidth);
                        gfx.FillRectangle(this.gxBrushBackground, 0, y, nLeftBefore, gnLineHeight);
                        gfx.FillRectangle(this.gxBrushSelBackground, nLeftBefore, y, nSelWidth, gnLineHeight);
                        gfx.FillRectangle(this.gxBrushBackground, nLeftBefore + nSelWidth, y, gnLineWidth - (nLeftBefore + nSelWidth), gnLineHeight);
                    } else if (i == SelStartLine) {
                        // The first line of a multi-line selection is selected from the start
                        // column to the right edge.
                        int nLeftBefore = (int)((SelStartCol - LeftChar)*gfCharWidth);
                        gfx.FillRectangle(this.gxBrushBackground, 0, y, nLeftBefore, gnLineHeight);
                        gfx.FillRectangle(this.gxBrushSelBackground, nLeftBefore, y, gnLineWidth - nLeftBefore, gnLineHeight);
                    } else {
                        // The last line of a multi-line selection is selected from the left edge
                        // to the end column.
                        int nSelWidth = (int)((SelEndCol - LeftChar)*gfCharWidth);
                        gfx.FillRectangle(this.gxBrushSelBackground, 0, y, nSelWidth, gnLineHeight);
                        gfx.FillRectangle(this.gxBrushBackground, nSelWidth, y, gnLineWidth - nSelWidth, gnLineHeight);
                    }
                }
            } else {
                gfx.FillRectangle(this.gxBrushBackground, 0, y, gnLineWidth, gnLineHeight);
            }
            if (xLine.Type == tLineType.ltNumber) {
                // Negative values and "-" lines are drawn in red, other number lines in black.
                if (xLine.Value >= 0 && xLine.Operator != '-') {
                    gfx.DrawString(xLine.ValueString, this.Font, this.gxBrushTextBlack, x, y);
                } else {
                    gfx.DrawString(xLine.ValueString, this.Font, this.gxBrushTextRed, x, y);
                }
                // The comment is drawn in green right after the value text.
                if (xLine.CommentPos > 0) {
                    gfx.DrawString(xLine.Comment, this.Font, this.gxBrushTextGreen, x + (int)(xLine.ValueString.Length * gfCharWidth), y);
                }
            } else {
                // Dividers and other lines are drawn in black.
                gfx.DrawString(xLine.ValueString, this.Font, this.gxBrushTextBlack, x, y);
            }
        }

        private void scrVert_ValueChanged(object sender, EventArgs e) {
            // Repaints for the new TopLine even in a read-only control.
            this.Invalidate();
            if (!ReadOnly) {
                if (!this.Focused) {
                    // Takes focus so the keyboard keeps working after a scroll bar click.
                    this.Focus();
                }
                // The caret exists only while its line is on screen; MoveCaret then places it for
                // the new TopLine.
                if (this.CaretLine >= this.TopLine && this.CaretLine < this.TopLine + this.LinesPerPage) {
                    Caret.Create();
                    MoveCaret();
                } else {
                    Caret.Destroy();
                }
            }
        }

        private void scrHoriz_ValueChanged(object sender, EventArgs e) {
            this.Invalidate();
            if (!ReadOnly) {
                // The caret exists only while its column is on screen.
                if (CaretCol >= LeftChar && CaretCol < LeftChar + CharsPerLine) {
                    Caret.Create();
                    MoveCaret();
                } else {
                    Caret.Destroy();
                }
            }
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            // An editable control shows the caret whenever it gains focus.
            if (!ReadOnly) {
                Caret.Create();
                Caret.Visible = true;
            }
        }

        protected override void OnLostFocus(EventArgs e) {
            // The caret is released on leaving focus and created again by OnGotFocus.
            Caret.Destroy();
            base.OnLostFocus(e);
        }


        // --- Kalkulator ---

        public bool CalcPadMode {
            get {
                return gyCalcPadMode;
            }
            set {
                // Only a real change does work: switching on reparses and recalculates every line,
                // switching off leaves the lines as they are.
                if (gyCalcPadMode != value) {
                    gyCalcPadMode = value;
                    if (gyCalcPadMode) {
                        // The caret's distance from the line end is kept because parsing and
                        // formatting can change the line length.
                        int nLineOffset = LineCurrent.Length - CaretCol;
                        // Parses before and after the calculation, since ReCalcAll needs the line
                        // types and adds divider and total lines that need parsing too.
                        this.ReParseAll();
                        this.ReCalcAll();
                        this.ReParseAll();
                        this.Invalidate();
                        // The setter calls MoveCaret, so the caret stays the same distance from
                        // the line end.
                        this.CaretCol = LineCurrent.Length - nLineOffset;
                    }
                    if (CalcPadModeChanged != null) {
                        CalcPadModeChanged(this, new EventArgs());
                    }
                }
            }
        }

        protected void ReParseAll() {
            // Calls Parse on each line from first to last.
            for (int i = 0; i < LineCount; i++) {
                this[i].Parse();
            }
        }

        public void ReCalcAll() {
            if (!CalcPadMode) {
                return;
            }
            int i = 0;
            // Only runs of two or more number lines are calculated; ReCalc returns the index after
            // the total it wrote. The count is read on each pass, since ReCalc inserts lines.
            while (i < LineCount - 1) {
                if ((this[i].Type == tLineType.ltNumber) && (this[i + 1].Type == tLineType.ltNumber)) {
                    i = ReCalc(i);
                } else {
                    i++;
                }
            }
        }

        protected int ReCalc() {
            return ReCalc(CaretLine);
        }

        /// <summary>
        /// Sums the contiguous block of number lines containing nLineIndex, then writes or
        /// replaces the divider and total line below it; returns the index after the total, or
        /// LineCount - 1 when not in CalcPadMode.
        /// </summary>
        protected int ReCalc(int nLineIndex) {
            if (!CalcPadMode) {
                return LineCount - 1;
            }
            // Walks back to the first line of the number block; the block starts at the first
            // number line above any non-number line.
            while (nLineIndex > 0 && this[nLineIndex].Type == tLineType.ltNumber) {
                nLineIndex--;
            }
            if ((this[nLineIndex].Type != tLineType.ltNumber) && (nLineIndex < LineCount - 1)) {
                nLineIndex++;
            }
            // fSum collects the finished "+" and "-" terms and fResult holds the running term that
            // "*", "/" and percents apply to, so 2 + 3 * 4 gives fSum = 2, fResult = 12, total 14.
            double fSum = 0.0;
            double fResult = 0.0;
            dorlatoCalcLine xL = this[nLineIndex];
            while (xL.Type == tLineType.ltNumber) {
                // A line whose Operator is none of these four leaves both sums unchanged but is
                // still formatted below.
                switch (xL.Operator) {
                    case '*':
                        // A "*" percent multiplies by the value over 100, so 200 with "* 10%"
                        // gives fResult 20.
                        if (xL.IsPercent) {
                            xL.PercentValue = xL.Value/100;
                            fResult *= xL.PercentValue;
                        } else {
                            fResult *= xL.Value;
                        }
                        break;
                    case '/':
                        // Division by zero makes the running term 0 instead of producing infinity.
                        if (xL.Value == 0) {
                            fResult = 0;
                        } else if (xL.IsPercent) {
                            // A "/" percent divides by the value over 100, so 20 with "/ 50%"
                            // gives fResult 40.
                            xL.PercentValue = xL.Value/100;
                            fResult /= xL.PercentValue;
                        } else {
                            fResult /= xL.Value;
                        }
                        break;
                    case '-':
                        if (xL.IsPercent) {
                            // A "-" percent takes that share off the running term: fResult 200
                            // with "- 10%" gives PercentValue 20 and fResult 180.
                            xL.PercentValue = fResult*(1.0 + xL.Value/100.0) - fResult;
                            fResult -= xL.PercentValue;
                        } else {
                            // A plain "-" closes the running term into fSum and starts a new
                            // negative term.
                            fSum += fResult;
                            // A "-" line directly under a divider is a negative total that starts
                            // the next block: its value is negative when just calculated, and its
                            // magnitude once the line is parsed again.
                            if (nLineIndex-1 > 0 && this[nLineIndex - 1].Type == tLineType.ltDivider) {
                                fResult = -System.Math.Abs(xL.Value);
                            } else {
                                fResult = -xL.Value;
                            }
                        }
                        break;
                    case '+':
                        if (xL.IsPercent) {
                            // PercentValue first holds the old term so the increase can be stored
                            // afterwards: 200 with "+ 10%" gives fResult 220 and PercentValue 20.
                            xL.PercentValue = fResult;
                            fResult *= 1.0 + xL.Value/100.0;
                            xL.PercentValue = fResult - xL.PercentValue;
                        } else {
                            // A plain "+" closes the running term into fSum and starts a new one,
                            // so fResult 5 followed by "+ 3" gives fSum 5 and fResult 3.
                            fSum += fResult;
                            fResult = xL.Value;
                        }
                        break;
                }
                // With gyFormatCurrentLine false, the caret line is left unformatted so the text
                // being typed is not rewritten under the caret.
                if (gyFormatCurrentLine) {
                    xL.FormatLine();
                } else {
                    if (nLineIndex != CaretLine) {
                        xL.FormatLine();
                    }
                }
                // The unformatted caret line stays Modified so MoveCaret recalculates it once the
                // caret leaves it.
                if (!gyFormatCurrentLine && nLineIndex == CaretLine) {
                    xL.Modified = true;
                } else {
                    xL.Modified = false;
                }
                // Stops at the end of the list without reading past it, leaving nLineIndex equal
                // to LineCount so a divider is appended.
                if (nLineIndex + 1 == LineCount) {
                    nLineIndex++;
                    break;
                }
                nLineIndex++;
                xL = this[nLineIndex];
            }
            // An existing divider is replaced so its length follows the current Feed and Decimals.
            if (nLineIndex == LineCount || this[nLineIndex].Type != tLineType.ltDivider) {
                // Inserted right after the block, which may be at position LineCount.
                this.LineInsert(nLineIndex, GenerateDivider());
            } else if (this[nLineIndex].Type == tLineType.ltDivider) {
                this.LineRemove(nLineIndex);
                this.LineInsert(nLineIndex, GenerateDivider());
            }
            nLineIndex++;
            // The line after the divider gets the total: an existing number line is reused,
            // otherwise a new one is inserted.
            if (nLineIndex == LineCount || this[nLineIndex].Type != tLineType.ltNumber) {
                dorlatoCalcLine xLine = new dorlatoCalcLine(this);
                xLine.Value = (fSum + fResult);
                this.LineInsert(nLineIndex, xLine);
            } else if (this[nLineIndex].Type == tLineType.ltNumber) {
                this[nLineIndex].Value = fSum + fResult;
            }
            // The operator follows the total's sign, which DrawLine uses to paint negative totals
            // red.
            if (this[nLineIndex].Value >= 0) {
                this[nLineIndex].Operator = '+';
            } else {
                this[nLineIndex].Operator = '-';
            }
            this[nLineIndex].FormatLine();
            this[nLineIndex].Modified = false;
            nLineIndex++;
            // A number block right after the total is calculated too, so chained blocks update in
            // one call.
            if (nLineIndex < LineCount && this[nLineIndex].Type == tLineType.ltNumber) {
                return ReCalc(nLineIndex);
            }
            // The index just past the total, where ReCalcAll resumes.
            return nLineIndex;
        }

        /// <summary>
        /// True when line i is directly below a divider (only when i is at least 2), or when the
        /// number lines from i onward end at a divider.
        /// </summary>
        protected bool IsCompleteCalculation(int i) {
            while (i-1 > 0 && this[i - 1].Type == tLineType.ltDivider) {
                return true;
            }
            // With number lines at 4 and 5 and a divider at 6, i = 4 gives true.
            while (i < LineCount && this[i].Type == tLineType.ltNumber) {
                i++;
            }
            return (i<LineCount && this[i].Type==tLineType.ltDivider);
        }

        /// <summary>
        /// Handles "=" or Enter on a number line: calculates the block and moves the caret below
        /// the new total; returns false when nothing left of the caret or the line above is a
        /// divider.
        /// </summary>
        private bool HandleCalculateRequest() {
            // Only text left of the caret counts, so "=" at column 0 or after spaces alone does
            // nothing.
            string sLineLeft = LineCurrent.ToString().Substring(0, CaretCol).Trim();
            if (sLineLeft.Length == 0) {
                return false;
            }
            int lPrev = CaretLine - 1, lNext = CaretLine + 1;
            // With no line above, or a divider above, there is nothing to total.
            if (lPrev >= 0 && this[lPrev].Type != tLineType.ltDivider) {
                // An empty line is inserted first so the number lines below are not pulled into
                // this block.
                if (lNext < LineCount && this[lNext].Type==tLineType.ltNumber) {
                    this.LineInsert(lNext, new dorlatoCalcLine(this));
                }
                if (Calculate()) {
                    // Skips the current line, the divider and the total, which ReCalc places
                    // directly below.
                    gnCaretLine += 3;
                    // Adds an empty line when the caret would pass the end, so it has a line to
                    // land on.
                    if (gnCaretLine >= LineCount) {
                        this.LineInsert(gnCaretLine, "");
                    }
                    // The caret starts the next entry at column 0.
                    gnCaretCol = 0;
                    return true;
                }
            }
            return false;
        }

        protected bool Calculate() {
            return Calculate(CaretLine);
        }

        /// <summary>
        /// Starts a recalculation only when line is a number line with a number line next to it;
        /// returns whether it did.
        /// </summary>
        protected bool Calculate(int line) {
            if (!CalcPadMode) {
                return false;
            }
            if (line >= 0 && LineCount > 1) {
                // A number line under a divider is treated as the total, so the line two up, the
                // last one of the block above, is used instead.
                if (line > 2 && this[line].Type == tLineType.ltNumber && this[line - 1].Type == tLineType.ltDivider) {
                    line -= 2;
                }
                if (this[line].Type == tLineType.ltNumber) {
                    bool yTryRecalc = false;
                    int nNeighbourLine = line - 1;
                    // A block needs at least two number lines: the neighbour above is tried first,
                    // then the one below.
                    if (nNeighbourLine >= 0 && this[nNeighbourLine].Type == tLineType.ltNumber) {
                        yTryRecalc = true;
                    } else {
                        nNeighbourLine = line + 1;
                        if (nNeighbourLine < LineCount && this[nNeighbourLine].Type == tLineType.ltNumber) {
                            yTryRecalc = true;
                        }
                    }
                    if (yTryRecalc) {
                        // ReCalc walks back to the start of the block itself, so any line of the
                        // block can be passed.
                        this.ReCalc(line);
                        this.Invalidate();
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
