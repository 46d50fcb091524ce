/* Stand-in for the Palworld dedicated server executable, PalServer.exe. The SteamCMD stand-in
   builds it into the server folder with -DSERVER naming palserver.py. It is native so that the
   manager finds it by process name and by the real path of its executable, as it finds the real
   server; it runs palserver.py as its child with the server folder and its own arguments, and
   exits with the child's status. The child is stopped with it if it is killed. */
#include <libgen.h>
#include <limits.h>
#include <signal.h>
#include <stdlib.h>
#include <sys/prctl.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char self[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n < 0) return 1;
    self[n] = 0;
    char **args = calloc(argc + 3, sizeof *args);
    args[0] = "python3"; args[1] = SERVER; args[2] = dirname(self);
    for (int i = 1; i < argc; i++) args[i + 2] = argv[i];
    pid_t child = fork();
    if (child == 0) { prctl(PR_SET_PDEATHSIG, SIGTERM); execvp("python3", args); _exit(127); }
    int status;
    if (child < 0 || waitpid(child, &status, 0) < 0) return 1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
