/*
 * coredll.c - a stand-in for Windows CE's coredll.dll, so calcPad runs
 * under Mono on Linux. Build: gcc -shared -fPIC -o libcoredll.so coredll.c
 *
 * Only the functions calcPad calls are here (dorlato/Clipboard.cs and
 * dorlato/Controls/dorlatoCaret.cs), with the ABI of .NET's default
 * marshalling: bool is a 4-byte BOOL, IntPtr is a pointer.
 *
 * The clipboard is in-process: it keeps what is set, but other programs
 * never see it. The caret functions only keep the caret's state; there is
 * no window system here, so nothing is drawn.
 */

#include <stdlib.h>

typedef int BOOL;
typedef unsigned int UINT;

/* --- Memory */

/* Memory is always fixed and zero-filled, whatever uFlags asks for. */
void *LocalAlloc(UINT uFlags, UINT uBytes)
{
	(void)uFlags;
	return calloc(uBytes ? uBytes : 1, 1);
}

/* Returns NULL once the block is freed, as Win32 does. */
void *LocalFree(void *hMem)
{
	free(hMem);
	return NULL;
}

/* --- Clipboard */

#define MAX_FORMATS 16

/* Stored formats in the order they were set; the blocks belong to us. */
static struct
{
	UINT fmt;
	void *mem;
} gaClip[MAX_FORMATS];
static int gnClipCount;
static BOOL gyClipOpen;

static int FindFormat(UINT fmt)
{
	for (int i = 0; i < gnClipCount; i++)
		if (gaClip[i].fmt == fmt)
			return i;
	return -1;
}

BOOL OpenClipboard(void *hwnd)
{
	(void)hwnd;
	if (gyClipOpen)
		return 0;
	gyClipOpen = 1;
	return 1;
}

BOOL CloseClipboard(void)
{
	if (!gyClipOpen)
		return 0;
	gyClipOpen = 0;
	return 1;
}

BOOL EmptyClipboard(void)
{
	if (!gyClipOpen)
		return 0;
	for (int i = 0; i < gnClipCount; i++)
		free(gaClip[i].mem);
	gnClipCount = 0;
	return 1;
}

/* Like Win32, this works without opening the clipboard. */
BOOL IsClipboardFormatAvailable(UINT fmt)
{
	return FindFormat(fmt) >= 0;
}

void *GetClipboardData(UINT fmt)
{
	int i = FindFormat(fmt);
	if (!gyClipOpen || i < 0)
		return NULL;
	return gaClip[i].mem;
}

/* Takes ownership of hMem on success; on failure the caller keeps it. */
void *SetClipboardData(UINT fmt, void *hMem)
{
	int i = FindFormat(fmt);
	if (!gyClipOpen || fmt == 0 || hMem == NULL)
		return NULL;
	if (i < 0)
	{
		if (gnClipCount == MAX_FORMATS)
			return NULL;
		i = gnClipCount++;
		gaClip[i].fmt = fmt;
	}
	else if (gaClip[i].mem != hMem)
		free(gaClip[i].mem);
	gaClip[i].mem = hMem;
	return hMem;
}

/* --- Caret */

/* One caret per process, as Win32 has one per thread; hide levels add up. */
static struct
{
	BOOL yCreated;
	void *hwnd;
	int nWidth, nHeight;
	int nHide;
} gCaret;
static UINT gnBlinkTime = 530;

/* A new caret replaces any earlier one and starts hidden. */
BOOL CreateCaret(void *hwnd, void *hBitmap, int nWidth, int nHeight)
{
	(void)hBitmap;
	gCaret.yCreated = 1;
	gCaret.hwnd = hwnd;
	gCaret.nWidth = nWidth;
	gCaret.nHeight = nHeight;
	gCaret.nHide = 1;
	return 1;
}

/* As in Win32, a NULL hwnd stands for whichever window owns the caret. */
static BOOL IsCaretOwner(void *hwnd)
{
	return gCaret.yCreated && (hwnd == NULL || hwnd == gCaret.hwnd);
}

BOOL ShowCaret(void *hwnd)
{
	if (!IsCaretOwner(hwnd))
		return 0;
	if (gCaret.nHide > 0)
		gCaret.nHide--;
	return 1;
}

BOOL HideCaret(void *hwnd)
{
	if (!IsCaretOwner(hwnd))
		return 0;
	gCaret.nHide++;
	return 1;
}

BOOL DestroyCaret(void)
{
	if (!gCaret.yCreated)
		return 0;
	gCaret.yCreated = 0;
	gCaret.hwnd = NULL;
	return 1;
}

/* The position is not kept: nothing reads it back. */
BOOL SetCaretPos(int x, int y)
{
	(void)x;
	(void)y;
	return gCaret.yCreated;
}

UINT GetCaretBlinkTime(void)
{
	return gnBlinkTime;
}

BOOL SetCaretBlinkTime(UINT uMSeconds)
{
	gnBlinkTime = uMSeconds;
	return 1;
}

/* The library cannot know which window has the focus, so it says none. */
void *GetFocus(void)
{
	return NULL;
}
