/* Stand-in for Windows' user32.dll: the one function Desktop.cs calls. Linux has no per-process DPI mode to set. */
int SetProcessDPIAware(void) { return 1; }
