/* Stand-in for the B-Updater updater program (not available here): appends its arguments, separated by '|', as one line to the file
   that BUPDATER_LOG names, waits BUPDATER_SLEEP seconds and ends with the exit code BUPDATER_EXIT (default 0). */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    const char *log = getenv("BUPDATER_LOG"), *s = getenv("BUPDATER_SLEEP"), *e = getenv("BUPDATER_EXIT");
    FILE *f = log ? fopen(log, "a") : NULL;
    for (int i = 1; f && i < argc; i++)
        fprintf(f, "%s%s", i > 1 ? "|" : "", argv[i]);
    if (f) { fputc('\n', f); fclose(f); }
    if (s) sleep(atoi(s));
    return e ? atoi(e) : 0;
}
