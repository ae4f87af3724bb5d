/* STAND-IN: not Windows' kernel32. Gives Mono the one kernel32 entry point that the Win32 OS
 * module calls, SetErrorMode, where the OS is not Windows. It keeps the mode and hands back the
 * previous one, as the real call does; there are no error dialogs to suppress here.
 * Built by 007's project into kernel32.dll.so beside the assemblies. */
static int current_mode = 0;

int SetErrorMode(int mode)
{
    int previous = current_mode;
    current_mode = mode;
    return previous;
}
