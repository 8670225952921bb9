/*
 * Receives every progress and error message that Compiler reports.
 */
namespace almedor.SkinBuilder
{
    public interface ILogger
    {
        void Log(string message);
    }
}
