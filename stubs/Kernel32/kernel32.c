/* STAND-IN for the one Windows kernel32 call of the console start, SetConsoleCtrlHandler
 * (020/AutomationLauncher.cs). Linux has no console control events: the handler is accepted and
 * never called. mServer.exe.config maps kernel32.dll to this library (Mono <dllmap>); the 020
 * build compiles it into out/server/libkernel32.so. */
int SetConsoleCtrlHandler(void *handler, int add)
{
	(void)handler;
	(void)add;
	return 1;
}
