namespace NxReader.Core.Services;

/// <summary>
/// Reads the packed easy-read mode of <c>PendingEasyReadMode</c>: the low 4 bits hold the reading mode
/// (0 none, 2 sentence, 3 parallel) and bit 4 (value 16) turns on assisted reading (the word overlay).
/// </summary>
public static class ReaderModeState
{
    private const int ReadingModeMask = 0xF;
    private const int AssistedReadingFlag = 16;

    public static int GetReadingMode(int pendingEasyReadMode) => pendingEasyReadMode & ReadingModeMask;

    public static bool IsAssistedReadingEnabled(int pendingEasyReadMode) => (pendingEasyReadMode & AssistedReadingFlag) != 0;
}
