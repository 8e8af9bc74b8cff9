/*
 * Connection states of a profiler session; Running shares Capturing's value, so the two compare
 * equal.
 */
namespace AldaNo.Core.Models;

public enum ProfilerState
{
    Disconnected,
    Connecting,
    Connected,
    Capturing,
    Running = Capturing
}
