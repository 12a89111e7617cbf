/* Stand-in for user32.dll's MessageBeep (Windows), which Mono lacks.
 * Built by 005_APIs/APIs.csproj into libquser32.so; Quaneren.IO.PostScript.dll.config maps
 * user32.dll onto it. It sounds the terminal bell (BEL on standard error) for any beep type. */
#include <unistd.h>

int MessageBeep(unsigned int uType)
{
	(void)uType;
	return write(2, "\a", 1) == 1;
}
