/* Stand-in for the game client Conquer.exe, a host program that is not rebuilt here. It is built as
   a native program so that the launcher finds it running under the name Conquer, as it finds the
   real client. It records how it was started, its arguments and working folder, as one line of
   conquer-started.txt in that folder, then stays open as a running game does until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char folder[4096];
    FILE *log = fopen("conquer-started.txt", "a");
    if (!log || !getcwd(folder, sizeof folder)) return 1;
    for (int i = 1; i < argc; i++) fprintf(log, "%s ", argv[i]);
    fprintf(log, "| %s\n", folder);
    fclose(log);
    for (;;) pause();
}
