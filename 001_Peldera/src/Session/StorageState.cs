/*
 * Describes one storage area: its type, three flag booleans, priority, start page and page count,
 * first used page, used page count, record size and interval.
 */
namespace Peldera.Session {
public class StorageState {
    public byte type;
    public bool isDataSeries;
    public bool flushOnIdle;
    public bool upload;
    public byte priority;
    public ushort startPage;
    public ushort pageCount;
    public ushort firstUsedPage;
    public ushort usedPageCount;
    public byte recordSize;
    public double interval;
}
}
