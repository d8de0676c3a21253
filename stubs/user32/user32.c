/* Stand-in for the Windows user32 calls of src/Doc/Native.cs and src/UI/Icons.cs, built into a
   shared object named user32.dll beside each program that loads the plug-in. It holds the cursor,
   the key and button states and the window rectangles; the stand-in host sets them through the
   StandIn* functions. */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

#define MAX_WINDOWS 32
static struct { intptr_t hwnd, parent; RECT rect; } windows[MAX_WINDOWS];
static int window_count;
static POINT cursor;
static unsigned char keys[256];

static int find(intptr_t hwnd)
{
    for (int i = 0; i < window_count; i++)
        if (windows[i].hwnd == hwnd) return i;
    return -1;
}

void StandInSetWindow(intptr_t hwnd, intptr_t parent, int32_t left, int32_t top, int32_t right, int32_t bottom)
{
    int i = find(hwnd);
    if (i < 0) {
        if (window_count == MAX_WINDOWS) return;
        i = window_count++;
    }
    windows[i].hwnd = hwnd;
    windows[i].parent = parent;
    windows[i].rect = (RECT){ left, top, right, bottom };
}

void StandInSetCursor(int32_t x, int32_t y) { cursor.x = x; cursor.y = y; }
void StandInSetKey(int32_t vk, int32_t down) { keys[vk & 0xFF] = down != 0; }

int32_t GetCursorPos(POINT *p) { *p = cursor; return 1; }

intptr_t GetAncestor(intptr_t hwnd, uint32_t flags)
{
    int i = find(hwnd);
    return i < 0 ? 0 : windows[i].parent;
}

/* The deepest window that contains the point. */
intptr_t WindowFromPoint(POINT p)
{
    intptr_t best = 0;
    int best_depth = -1;
    for (int i = 0; i < window_count; i++) {
        RECT r = windows[i].rect;
        if (p.x < r.left || p.x >= r.right || p.y < r.top || p.y >= r.bottom) continue;
        int depth = 0;
        for (intptr_t h = windows[i].parent; h != 0; h = GetAncestor(h, 1)) depth++;
        if (depth > best_depth) { best = windows[i].hwnd; best_depth = depth; }
    }
    return best;
}

int32_t ScreenToClient(intptr_t hwnd, POINT *p)
{
    int i = find(hwnd);
    if (i < 0) return 0;
    p->x -= windows[i].rect.left;
    p->y -= windows[i].rect.top;
    return 1;
}

int32_t GetWindowRect(intptr_t hwnd, RECT *r)
{
    int i = find(hwnd);
    if (i < 0) return 0;
    *r = windows[i].rect;
    return 1;
}

/* High bit set while the key is down. */
int16_t GetAsyncKeyState(int32_t vk) { return keys[vk & 0xFF] ? (int16_t)0x8000 : 0; }

/* Here an HICON comes from libgdiplus, not from user32: there is nothing of ours to destroy. */
int32_t DestroyIcon(intptr_t hicon) { return 1; }
