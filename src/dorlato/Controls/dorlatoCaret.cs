using System;

using System.Runtime.InteropServices;
using System.Drawing;

namespace dorlato.Controls
{
    /// <summary>
    /// simple class to interface windows caret functions
    /// </summary>
    public class dorlatoCaret
    {
        // --- Member Variables

        private bool gyCreated;
        private bool gyVisible;
        private int gnHeight;
        private int gnBlinkTime;
        private Point gptPos;
        private IntPtr ghWnd;

        // --- DLL Import

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int CreateCaret(IntPtr hWnd, IntPtr hBitmap, int nWidth, int nHeight);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int SetCaretPos(int X, int Y);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int ShowCaret(IntPtr hWnd);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int HideCaret(IntPtr hWnd);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int DestroyCaret();

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int GetCaretPos(ref Point lpPoint);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int GetCaretBlinkTime();

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern int SetCaretBlinkTime(int uMSeconds);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetFocus();

        // --- Constructor

        /// <summary>
        /// A caret nHeight pixels high that blinks at the system's rate; Create makes it.
        /// </summary>
        public dorlatoCaret(int nHeight)
        {
            gnHeight = nHeight;
            gnBlinkTime = GetCaretBlinkTime();
        }

        // --- Destructor

        ~dorlatoCaret()
        {
            // Releases the system caret if the object is collected while it still holds one.
            Destroy();
        }

        // --- Properties

        /// <summary>
        /// caret blink time in msecs
        /// </summary>
        private int BlinkTime { get { return gnBlinkTime; } set { gnBlinkTime = value; } }

        /// <summary>
        /// Gets/sets the visibility of the carret
        /// </summary>
        public bool Visible 
        { 
            get { return gyVisible; } 
            set 
            { 
                // Before Create, and when the value is unchanged, this does nothing, so the flag
                // matches the last ShowCaret or HideCaret call.
                if ((gyCreated) && (gyVisible != value))
                {
                    gyVisible = value;
                    if (gyVisible)
                        ShowCaret(ghWnd);
                    else
                        HideCaret(ghWnd);
                }
            } 
        }

        /// <summary>
        /// Creates the windows caret for the window
        /// that currently has the focus
        /// </summary>
        public void Create()
        {
            if (!gyCreated)
            {
                // The caret belongs to whichever window has focus at this moment, and later show
                // and hide calls go to that window.
                ghWnd = GetFocus();
                // A null bitmap gives a solid caret two pixels wide and gnHeight high.
                CreateCaret(ghWnd, IntPtr.Zero, 2, gnHeight);
                SetCaretPos(gptPos.X, gptPos.Y);
                SetCaretBlinkTime(gnBlinkTime);
                // Further Create calls are ignored until Destroy, so moving the caret to another
                // window needs Destroy then Create.
                gyCreated = true;
            }
        }

        /// <summary>
        /// Hides and destroys the windows caret
        /// </summary>
        public void Destroy()
        {
            if (gyCreated)
            {
                // Must run before gyCreated is cleared, because the Visible setter ignores changes
                // once the caret is not created.
                Visible = false;
                DestroyCaret();
                gyCreated = false;
            }
        }

        /// <summary>
        /// get/set the horizontal position (lefthand side)
        /// </summary>
        public int PosX { get { return gptPos.X; } set { gptPos.X = value; SetCaretPos(gptPos.X, gptPos.Y); } }

        /// <summary>
        /// ge/set the vertical position (topmost)
        /// </summary>
        public int PosY { get { return gptPos.Y; } set { gptPos.Y = value; SetCaretPos(gptPos.X, gptPos.Y); } }

        /// <summary>
        /// get/set the caret position using a System.Drawing.Point
        /// </summary>
        public Point Pos { get { return gptPos; } set { gptPos = value; SetCaretPos(gptPos.X, gptPos.Y); } }

        /// <summary>
        /// Modifies the position of the caret
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void SetPos(int x, int y)
        {
            // Before Create the coordinates are dropped, unlike PosX, PosY and Pos, which store
            // them for Create to use.
            if (!gyCreated)
                return;

            // Moving the caret also shows it.
            if (!Visible)
                Visible = true;
            gptPos.X = x;
            gptPos.Y = y;
            SetCaretPos(gptPos.X, gptPos.Y);
        }
    }
}
