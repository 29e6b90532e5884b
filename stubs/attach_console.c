/* Stand-in for kernel32's AttachConsole, which Program.cs calls and Mono on Linux lacks.
   Loaded with LD_PRELOAD; Mono finds kernel32 names among the process's own symbols.
   A Linux process already writes to its parent's terminal, so it only reports success. */
int AttachConsole(int process_id)
{
    (void)process_id;
    return 1;
}
