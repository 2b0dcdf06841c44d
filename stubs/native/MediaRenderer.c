/*
 * Stand-in for the maker's native DLNA renderer, built as MediaRenderer1.dll, MediaRenderer2.dll
 * and MediaRenderer3.dll, which cannot be had. It keeps the three callbacks the program hands it;
 * StartUPnp and StopUPnp return at once. It opens no network.
 */
#include <windows.h>

typedef void (__stdcall *PrintFunc)(char *text, int size);
typedef void (__stdcall *RecvUPnpFunc)(char *data, int size);
typedef int (__stdcall *UpnpRequestFunc)(char *request, int size, char **resultBuf);

static PrintFunc printFunc = NULL;
static RecvUPnpFunc recvUPnpFunc = NULL;
static UpnpRequestFunc upnpRequestFunc = NULL;

__declspec(dllexport) int __stdcall StartUPnp(int port, char *nameData, int nameSize, char *uuidData, int uuidSize)
{
	return 1;
}

__declspec(dllexport) int __stdcall StopUPnp(int index)
{
	return 1;
}

__declspec(dllexport) int __stdcall SetCallBackPrint(PrintFunc callback)
{
	printFunc = callback;
	return 1;
}

__declspec(dllexport) int __stdcall SetCallBackRecvUPnp(RecvUPnpFunc callback)
{
	recvUPnpFunc = callback;
	return 1;
}

__declspec(dllexport) int __stdcall SetCallBackUpnpRequest(UpnpRequestFunc callback)
{
	upnpRequestFunc = callback;
	return 1;
}
