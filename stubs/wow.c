/* Stand-in for the game, built as Wow.exe and laid into a WoW folder as _forever_/Wow.exe. It only
   stays running for a minute, so that the starter sees a process named "Wow" (Mono names a process
   after its native executable). */
#include <unistd.h>

int main(void)
{
    sleep(60);
    return 0;
}
