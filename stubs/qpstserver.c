/*
 * Stand-in for the QPST server (QPSTServer.exe), which QCPhone starts before a calibration-file
 * or filesystem-image backup and ends afterwards by its name. It is not the real server: the
 * QMSL stand-in does the work itself, so this program only waits until it is ended.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
