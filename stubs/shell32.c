/* Stand-in for the Windows shell's shell32.dll under Mono: the one call the launcher makes. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { return 0; }
