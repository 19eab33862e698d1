/*
 * Stand-in for the document camera SDK DoccameraDll.dll (a device library that can't be had here),
 * built with gcc into the program's output folder as DoccameraDll.dll.
 * bOCRImage hands the picture to Debian's tesseract and writes the text it reads.
 * LoadLibrary and SetDllDirectory answer the OCR worker's two kernel32 calls
 * (mapped here by the dllmap of the exe's App.config).
 */
#include <dlfcn.h>
#include <fcntl.h>
#include <stdint.h>
#include <sys/wait.h>
#include <unistd.h>

/* Writes the text of the picture to textPath: 1 on success, 0 otherwise. */
int bOCRImage(const char *image, short language, short fileType, const char *textPath)
{
    (void)language;
    (void)fileType;
    int fd = open(textPath, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    if (fd < 0)
        return 0;
    pid_t pid = fork();
    if (pid == 0) {
        dup2(fd, STDOUT_FILENO);
        execlp("tesseract", "tesseract", image, "stdout", (char *)NULL);
        _exit(127);
    }
    close(fd);
    int status = 0;
    if (pid < 0 || waitpid(pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0) {
        unlink(textPath);
        return 0;
    }
    return 1;
}

/* kernel32 LoadLibrary: the handle of the library, or 0. */
void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

/* kernel32 SetDllDirectory (UTF-16 path): libraries here are found by the loader's own search. */
int SetDllDirectory(const uint16_t *pathName)
{
    return pathName != NULL;
}
