/*
 * Declares numeric IDs for device and consumable errors, GC2010 I/O lines and run states. It also
 * declares two callback signatures, each taking a command string and an object and returning bool.
 */
namespace PelteTor.Modules
{
    public enum CM4DeviceErrorEnum
    {
        CPU = 100,
        MEM = 101,
        DISK = 102
    };

    public enum M6000ErrorID
    {
        ConsumeWarning = 10,
        ConsumeError = 20
    };

    public enum GC2010IOID
    {
        Prepare = 0,
        Running = 1,
        Stop = 2,
        Ready = 3,
        Power = 4,
        Start = 5
    };

    public enum GC2010State
    {
        NotReady = 0,
        Ready = 1,
        Preparing = 2,
        Prepared = 3,
        ToRun = 4,
        Running = 5
    };

    public delegate bool PlotDataFunc(string CMD, object data);

    public delegate bool ProChromDataFunc(string CMD, object data);
}
