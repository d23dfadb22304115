/*
 * Stand-in for Windows' Kernel32 FormatMessage, as RpcClient.cs imports it (UTF-16 buffer): the
 * system text of the codes that the VantageRpcClient.dll stand-in returns, ending in a line break
 * as Windows' does; 0 for any other code.
 */
#include <stdint.h>
#include <string.h>

int FormatMessage(int flags, const void *source, int messageId, int languageId, uint16_t *buffer,
                  int size, void *arguments)
{
    const char *text = messageId == 1722 ? "The RPC server is unavailable.\r\n"
                     : messageId == 1726 ? "The remote procedure call failed.\r\n" : NULL;
    int length = text ? (int)strlen(text) : 0;
    if (!text || length >= size)
        return 0;
    for (int i = 0; i <= length; i++)
        buffer[i] = text[i];
    return length;
}
