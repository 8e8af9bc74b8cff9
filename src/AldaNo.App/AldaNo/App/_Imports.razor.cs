/*
 * Empty class whose protected Execute method does nothing when called.
 */
namespace AldaNo.App;

public class _Imports
{
    protected void Execute()
    {
    }
}
