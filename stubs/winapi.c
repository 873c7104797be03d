/* Stand-in: the two Windows API calls the app P/Invokes that Mono can't reach on Linux
   (user32 GetKeyState, shlwapi StrCmpLogicalW). Built into libnvmwinapi.so and mapped by dllmap. */
#include <stdint.h>

/* user32 GetKeyState: no keyboard state is available here, so no key is ever held or toggled. */
short GetKeyState(int vk) { (void)vk; return 0; }

/* Simple case fold for UTF-16 code units: ASCII, Latin-1, Greek and Cyrillic capitals. */
static unsigned fold(unsigned c)
{
    if ((c >= 'A' && c <= 'Z') || (c >= 0xC0 && c <= 0xDE && c != 0xD7)) return c + 0x20;
    if ((c >= 0x391 && c <= 0x3AB && c != 0x3A2) || (c >= 0x410 && c <= 0x42F)) return c + 0x20;
    if (c >= 0x400 && c <= 0x40F) return c + 0x50;
    return c;
}
static int isdig(unsigned c) { return c >= '0' && c <= '9'; }

/* shlwapi StrCmpLogicalW: UTF-16 strings (CharSet.Unicode); runs of digits compare by value,
   other characters ignoring case. Returns -1, 0 or 1. */
int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    if (!a || !b) return a == b ? 0 : (a ? 1 : -1);
    while (*a && *b) {
        if (isdig(*a) && isdig(*b)) {
            const uint16_t *ea, *eb;
            while (*a == '0') a++;                 /* value: skip leading zeros */
            while (*b == '0') b++;
            for (ea = a; isdig(*ea); ea++) ;
            for (eb = b; isdig(*eb); eb++) ;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;   /* more digits, larger */
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        unsigned x = fold(*a), y = fold(*b);
        if (x != y) return x < y ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : (*b ? -1 : 0);
}
