/* Device stand-in for user32.dll's GetSystemMetrics (Windows): one 1920x1080 monitor at 0,0.
   An environment variable SYSTEM_METRIC_<index> overrides a metric, so another monitor layout
   can be tried. */
#include <stdio.h>
#include <stdlib.h>

int GetSystemMetrics(int index)
{
    char name[32];
    snprintf(name, sizeof name, "SYSTEM_METRIC_%d", index);
    const char *value = getenv(name);
    if (value != NULL)
    {
        return atoi(value);
    }
    switch (index)
    {
    case 0:  /* primary screen width */
    case 78: /* virtual screen width */
        return 1920;
    case 1:  /* primary screen height */
    case 79: /* virtual screen height */
        return 1080;
    default: /* virtual screen left and top (76, 77), and every other metric */
        return 0;
    }
}
