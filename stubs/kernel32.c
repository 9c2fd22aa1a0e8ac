/* Stand-in for the one Windows Kernel32 function the library calls: CloseHandle. Built as
   libKernel32.so beside the assemblies, so Mono finds it. As Windows answers, an invalid
   handle (as IntPtr.Zero, which the library passes) gives FALSE; nothing is held to close. */
int CloseHandle(void *handle)
{
    (void)handle;
    return 0;
}
