/* Stand-in for the Windows user32.dll window lookups that the app makes, for Linux under Mono
   (mapped with dllmap). The stand-in desktop has one chain of windows: Progman holds
   SHELLDLL_DefView, which holds the icon list SysListView32. */
#include <stdint.h>

static const char *classes[] = { "Progman", "SHELLDLL_DefView", "SysListView32" };

static int equals(const uint16_t *text, const char *name)
{
    while (*name && *text == (uint16_t)*name) { text++; name++; }
    return *name == 0 && *text == 0;
}

/* A handle is the window's place in the chain plus one; its parent is the handle before it. */
intptr_t FindWindowExW(intptr_t parent, intptr_t after, const uint16_t *type, const uint16_t *title)
{
    if (after != 0 || type == 0) return 0;
    for (int i = 0; i < 3; i++)
        if (equals(type, classes[i]) && parent == i) return i + 1;
    return 0;
}

intptr_t FindWindowW(const uint16_t *type, const uint16_t *title)
{
    return FindWindowExW(0, 0, type, title);
}
