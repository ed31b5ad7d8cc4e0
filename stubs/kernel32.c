/*
 * Stand-in for kernel32.dll's FormatMessage, which Mono doesn't have. The build makes
 * libkernel32stub.so from this file, and IXVEVO.SMBInstaller.dll.config maps kernel32.dll to it
 * outside Windows. There is no system message text here, so it finds none and returns 0.
 */
int FormatMessage(int flags, void *source, int messageId, int languageId, void *buffer, int size, void *arguments)
{
    return 0;
}
